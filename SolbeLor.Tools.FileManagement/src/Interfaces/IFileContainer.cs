using Nito.AsyncEx;
using System.Collections.ObjectModel;
using System.ComponentModel;
using SolbeLor.Tools.Common.Interfaces;
using SolbeLor.Tools.Common.EventManagement;

namespace SolbeLor.Tools.FileManagement.Interfaces
{
    /// <summary>
    ///     Represents a container in which files or other containers are stored. It is a 
    ///     dictionary in which each path is hashed onto on <see cref="IFileContent"/>.
    /// </summary>
    public interface IFileContainer : IGlobalNotifyPropertyChanged, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Fired after this <see cref="IFileContainer"/> has been saved.
        /// </summary>
        event EventHandler ContainerSaved;

        /// <summary>
        /// Fired just before this resource will be disposed.
        /// </summary>
        event EventHandler ContainerDisposed;

        /// <summary>
        ///     Event that will be fired when a file content container could not be deserialized.
        ///     The corruption firing module will deliver a describtion about the corrupt file in 
        ///     the first parameter. This event gets fired in the second parameter.
        /// </summary>
        GlobalEvent<string> CorruptFileContent { get; }

        /// <summary>
        ///     True if the file container has changed since its last save.
        /// </summary>
        bool HasContentChanged { get; }

        /// <summary>
        ///     An <see cref="AsyncLock"/> on which an await call is mandatory when 
        ///     accessing the container or the file.
        /// </summary>
        AsyncLock SaveLock { get; }

        /// <summary>
        ///     The file path of the file based on this <see cref="IFileContainer"/>.
        /// </summary>
        string Path { get; }

        /// <summary>
        ///     True if the file is read only. If the file is read only it can not be
        ///     saved.
        /// </summary>
        bool IsReadOnly { get; }

        /// <summary>
        /// The current <see cref="FileManager"/>.
        /// </summary>
        FileManager Manager { get; }

        /// <summary>
        /// The parent <see cref="IFileContainer"/>. Can be null...
        /// </summary>
        IFileContainer Parent { get; }

        /// <summary>
        ///     A readonly list of children <see cref="IFileContainer"/>.
        /// </summary>
        ReadOnlyDictionary<string, IFileContainer> Children { get; }

        /// <summary>
        ///     Returns a <see cref="IFileContainer"/> by a path. This will create a new <see cref="IFileContainer"/> if one
        ///     is not found.
        /// </summary>
        /// <param name="path">The path identifying the <see cref="IFileContainer"/>. And relative path will be relative to 
        /// this current <see cref="IFileContainer"/>.</param>
        IFileContainer OpenContainer(string path);

        /// <summary>
        ///     Saves changes of content to the current file.
        /// </summary>
        /// <param name="forceSave">If <see cref="IFileContainer.IsReadOnly"/> is set, it will be override by <paramref name="forceSave"/>.</param>
        Task<bool> SaveChangesAsync(bool forceSave = false, bool resetHasContentChanged = true);

        /// <summary>
        ///     Saves changes and assigns another file path.
        /// </summary>
        /// <param name="path">The new path of the current file.</param>
        Task<bool> SaveChangesAsAsync(string path, bool resetHasContentChanged = true);

        /// <summary>
        ///     Creates a copy of this file container and saves it at a diffrent location.
        /// </summary>
        /// <param name="path">The path to which the container should be stored.</param>
        Task<bool> SaveCopyAsAsync(string path);

        /// <summary>
        ///     Returns all sub-containers in the current container.
        /// </summary>
        IEnumerable<string> GetContainers();

        /// <summary>
        ///     Returns all files in the current container.
        /// </summary>
        IEnumerable<string> GetFiles();

        /// <summary>
        ///     Opens the file at the <paramref name="path"/> and adds it to this current <see cref="IFileContainer"/>. The file will be updated
        ///     if it is already present in this container.
        /// </summary>
        /// <param name="path">The path to the file.</param>
        /// <param name="filename">An optional filename. The name of the current <see cref="IFileContent"/> will be overridden
        ///     by the optional filename.
        /// </param>
        /// <param name="loadIntoMemory">True if the file should be loaded into memory (a copy of the file will be created). True is
        ///     recommended when storing files into an archived zip folder.</param>
        bool AddOrUpdate(string path, string filename = null, bool loadIntoMemory = false);

        /// <summary>
        ///     Copys the <paramref name="source"/> into this current <see cref="IFileContainer"/>. The file will be updated
        ///     if it is already present in this container.
        /// </summary>
        /// <param name="source">The <see cref="System.IO.Stream"/> from which the file should be copied.</param>
        /// <param name="filename">An filename to identifiy the <paramref name="source"/> within the current <see cref="IFileContainer"/>.</param>
        /// <param name="copyInMemory">True if the <see cref="source"/> should be copied into memory.</param>
        bool AddOrUpdate(Stream source, string filename, bool copyInMemory = false);

        /// <summary>
        ///     Adds the <paramref name="content"/> into this current <see cref="IFileContainer"/>. The content will be updated
        ///     if it is already present in this container.
        /// </summary>
        /// <param name="content">An <see cref="IFileContent"/></param>
        bool AddOrUpdate(IFileContent content);

        /// <summary>
        ///     Registers a existing <see cref="IFileContent"/> into this <see cref="IFileContainer"/>. Indicates that the <see cref="IFileContent"/>
        ///     will be saved when the current <see cref="IFileContainer"/> will be saved as well. If this <see cref="IFileContainer"/> was
        ///     already saved, it will not be added.
        /// </summary>
        /// <param name="content">The <see cref="IFileContent"/> to be attached to the current <see cref="IFileContainer"/>.</param>
        /// <param name="forceRemove">Set to true if the content should be attached no matter what.</param>
        void Attach(IFileContent content, bool forceRemove = false);

        /// <summary>
        ///     Returns the file content regardless (!) if that which is loaded
        ///     is a subclass of <see cref="TFileContent"/>.
        /// </summary>
        TFileContent? GetFile<TFileContent>() where TFileContent : class, IFileContent, new();

        /// <summary>
        ///     Returns the file content regardless (!) if that which is loaded
        ///     is a subclass of <see cref="TFileContent"/>.
        /// </summary>
        TFileContent? GetFile<TFileContent>(string filename) where TFileContent : class, IFileContent;

        /// <summary>
        ///     Returns a <see cref="TFileContent"/>. If the file is not found, a new instance of <see cref="TFileContent"/> is created.
        /// </summary>
        TFileContent GetOrCreateFile<TFileContent>() where TFileContent : class, IFileContent, new();

        /// <summary>
        ///     Returns a <see cref="TFileContent"/> identified by <paramref name="filename"/>. If the file is not found, a new instance of <see cref="TFileContent"/> is created.
        /// </summary>
        TFileContent GetOrCreateFile<TFileContent>(string filename) where TFileContent : class, IFileContent, new();

        /// <summary>
        ///     Returns a file from this container as a <see cref="System.IO.Stream"/>.
        /// </summary>
        /// <param name="filename">The path to an <see cref="IFileContent"/> stored in this container.</param>
        Stream? ReadFile(string filename);

        /// <summary>
        ///     Removes an <see cref="IFileContent"/> form this container identified by <paramref name="filename"/>.
        /// </summary>
        bool Remove(string filename);

        /// <summary>
        ///     Resets the property of HasContentChanged to false but makes a distinction
        ///     between the character of <see cref="IFileContent"/> and <see cref="IFileContainer"/>.
        /// </summary>
        void ResetContentChanged();
    }
}
