using System.ComponentModel;
using SolbeLor.Tools.Common.EventManagement;

namespace SolbeLor.Tools.Common.Interfaces
{
    /// <summary>
    /// Enhanced INotifyPropertyChanged interface with priority support
    /// </summary>
    public interface IGlobalNotifyPropertyChanged : INotifyPropertyChanged
    {
        /// <summary>
        /// Priority-aware property change event
        /// </summary>
        GlobalPropertyChangedEvent PropertyChangedWithPriority { get; }
    }
}
