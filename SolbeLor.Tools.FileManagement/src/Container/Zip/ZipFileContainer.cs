using Ionic.Zip;
using SolbeLor.Tools.FileManagement.Helper;
using SolbeLor.Tools.FileManagement.Interfaces;
using SolbeLor.Tools.Common.Extensions;
using SolbeLor.Tools.ResourceLibrary;

namespace SolbeLor.Tools.FileManagement.Container.Zip
{
    /// <summary>
    /// This class represents a zip FileContainer.
    /// </summary>
    public class ZipFileContainer : ZipFileContainerBase
    {
        /// <summary>
        /// A new instance of the <see cref="ZipFileContainer"/> class.
        /// </summary>
        /// <param name="path">The path to the file.</param>
        /// <param name="manager">The <see cref="FileManager"/>.</param>
        /// <param name="isTemplate">True if this is a template.</param>
        /// <param name="isReadOnly">True if the file should be opened read only.</param>
        public ZipFileContainer(string path, FileManager manager, bool isTemplate = false, bool isReadOnly = false) : base(path, manager, null, isTemplate, isReadOnly, null)
        {
            IsReadOnly = isReadOnly;
            // A template starts as changed so it has to be saved before it is treated as clean.
            HasContentChanged = isTemplate;
        }

        /// <summary>
        ///     Saves changes of content to the current file.
        /// </summary>
        public override async Task<bool> SaveChangesAsync(bool forceSave = false, bool resetHasContentChanged = true)
        {
            // forceSave is the only way past the read-only flag.
            if (IsReadOnly && !forceSave)
            {
                throw new ReadOnlyFileException();
            }

            if (String.IsNullOrWhiteSpace(Path))
            {
                throw new MissingPathException();
            }

            using (await SaveLock.LockAsync().ConfigureAwait(false))
            {
                if (!await base.SaveChangesAsync(forceSave, resetHasContentChanged).ConfigureAwait(false))
                    return false;
            
                if(!SaveFile(Path))
                    return false;
            
                // The archive is read back after writing; a file that fails the check throws
                // instead of returning false.
                if (!ZipFile.CheckZip(Path))
                {
                    throw new InconsistentFileException(Exceptions.SavedFileNotConsistent);
                }
            }
            // The event fires after the lock is released, so handlers can take SaveLock themselves
            // without waiting on this save.
            OnContainerSaved(this, null);
            
            if (resetHasContentChanged)
            {
                HasContentChanged = false;
            }

            return true;
        }
        
        /// <summary>
        ///     Saves changes and assigns another file path.
        /// </summary>
        public override async Task<bool> SaveChangesAsAsync(string path, bool resetHasContentChanged = true)
        {
            var currentPath = Path;

            try
            {
                using(await SaveLock.LockAsync().ConfigureAwait(false))
                {
                    // Path is switched before the base save so the base already works against the
                    // target path.
                    Path = path;

                    if (!await base.SaveChangesAsync(resetHasContentChanged: resetHasContentChanged).ConfigureAwait(false))
                        return false;

                    // The lock check only applies when the target differs from the current path,
                    // because the container's own file is expected to be held open.
                    if (!IsReadOnly && currentPath != path && FileManager.CheckFileIsLocked(path))
                    {
                        throw new ReadOnlyFileException();
                    }

                    if (!SaveFile(path))
                        return false;

                    // Updating currentPath makes the finally block keep the new path once SaveFile
                    // succeeds, even if the zip check after it throws.
                    currentPath = path;
                    // A file saved under a new path is writable, so the read-only flag is dropped.
                    IsReadOnly = false;

                    if (!ZipFile.CheckZip(currentPath))
                    {
                        throw new InconsistentFileException(Exceptions.SavedFileNotConsistent);
                    }
                }
                
                OnContainerSaved(this, null);

                if (resetHasContentChanged)
                {
                    HasContentChanged = false;
                }

                return true;
            }
            finally
            {
                // Path is always restored here, so a failed save-as leaves the container on its
                // old path; only a completed save carries the new path forward.
                Path = currentPath;
            }
        }

        public override async Task<bool> SaveCopyAsAsync(string path)
        {
            using (await SaveLock.LockAsync().ConfigureAwait(false))
            {

                // A copy never resets change tracking, because the container's own file is still
                // unsaved.
                if (!await base.SaveChangesAsync(resetHasContentChanged: false).ConfigureAwait(false))
                    return false;
                
                if(!SaveFile(path))
                    return false;
            
                if (!ZipFile.CheckZip(path))
                {
                    throw new InconsistentFileException(Exceptions.SavedFileNotConsistent);
                }
            }
            return true;
        }

        /// <summary>
        ///     Returns the <see cref="filename"/> as is. Sub folders are not be supported by zip files.
        /// </summary>
        protected override string GetFullFilename(string filename)
        {
            return filename;
        }

        /// <summary>
        ///     Returns all files and folders in this zip file.
        /// </summary>
        protected override IEnumerable<string> FilesAndFolders => ZipFile.EntryFileNames;
    }
}
