/*
 * Contracts for data managers. Each one is set up with a GlobalDataManagerBase, raises plain and
 * priority-aware property-change notifications, and is disposable; the generic form exposes the
 * global manager as its concrete type.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SolbeLor.Tools.Common.Interfaces;

namespace SolbeLor.Tools.Common.DataManagement.Interfaces
{
    public interface IDataManager : IGlobalNotifyPropertyChanged, INotifyPropertyChanged, IDisposable
    {
        void Initialize(GlobalDataManagerBase globalDataManager);

        void OnPropertyChanged([CallerMemberName] string? propertyName = null);
    }

    public interface IDataManager<out TGlobalDataManager>: IDataManager
        where TGlobalDataManager : GlobalDataManagerBase
    {
        TGlobalDataManager GlobalDataManager { get; }
    }
}
