using System.ComponentModel;
using SolbeLor.Tools.Common.Interfaces;

namespace SolbeLor.Tools.FileManagement.Interfaces
{
    /// <summary>
    ///     Represents an arbitrary kind of file that shall be stored in a <see cref="IFileContainer"/>.
    /// </summary>
    public interface IFileContent : IGlobalNotifyPropertyChanged, INotifyPropertyChanged
    {
        /// <summary>
        /// True if the <see cref="IFileContent"/> has changed since its last save.
        /// </summary>
        bool HasContentChanged { get; set; }

        /// <summary>
        /// The assigned name of this <see cref="IFileContent"/>.
        /// </summary>
        string Name { get; }
    }
}
