using Ionic.Zip;
using SolbeLor.Tools.FileManagement.Interfaces;

namespace SolbeLor.Tools.FileManagement.Container.Zip
{
	/// <summary>
	/// Base of a container kept in a zip file: the entries are read from the archive on demand and every item is
	/// written back into it on save. Zip files hold no sub containers.
	/// </summary>
	public abstract class ZipFileContainerBase : FileContainerBase
	{
		/// <summary>
		/// Opens the container of the zip file at <paramref name="path"/>; a missing or empty path gives an empty archive.
		/// </summary>
		/// <param name="zipFile">The archive to use instead of reading the one at <paramref name="path"/>, or null.</param>
		protected ZipFileContainerBase(string path, FileManager manager, IFileContainer parent, bool isTemplate, bool isReadOnly, ZipFile zipFile)
			: base(path, manager, parent)
		{
			IsReadOnly = isReadOnly;
			ZipFile = zipFile ?? (!string.IsNullOrWhiteSpace(path) && File.Exists(path) ? ZipFile.Read(path) : new ZipFile());
		}

		public override event EventHandler ContainerSaved;

		public override event EventHandler ContainerDisposed;

		/// <summary>
		/// The archive of this container.
		/// </summary>
		protected ZipFile ZipFile { get; private set; }

		/// <summary>
		/// The names of all entries of the archive.
		/// </summary>
		protected virtual IEnumerable<string> FilesAndFolders => ZipFile.EntryFileNames;

		/// <summary>
		/// Serialises every content that changed since it was last written, so that the items hold the streams to save.
		/// </summary>
		public override Task<bool> SaveChangesAsync(bool forceSave = false, bool resetHasContentChanged = true)
		{
			foreach (var item in Items.Values)
			{
				if (item.StreamContent == null || item.FileContent?.HasContentChanged == true)
				{
					SerializeFileContent(item);
				}

				if (resetHasContentChanged && item.FileContent != null)
				{
					item.FileContent.HasContentChanged = false;
				}
			}

			return Task.FromResult(true);
		}

		public override IEnumerable<string> GetContainers() =>
			FilesAndFolders.Where(name => name.EndsWith('/')).Select(name => name.TrimEnd('/')).ToList();

		public override IEnumerable<string> GetFiles() =>
			FilesAndFolders.Where(name => !name.EndsWith('/')).Union(Items.Keys).ToList();

		protected override FileContainerBase OpenSubContainer(string path)
		{
			throw new NotSupportedException();
		}

		protected override ContainerItem ReadItem(string filename)
		{
			var entry = ZipFile[GetFullFilename(filename)];
			if (entry == null)
			{
				throw new FileNotFoundException(null, filename);
			}

			var stream = new MemoryStream();
			entry.Extract(stream);
			stream.Seek(0, SeekOrigin.Begin);
			return new ContainerItem(stream);
		}

		protected override bool RemoveItem(string filename)
		{
			var name = GetFullFilename(filename);
			if (ZipFile.ContainsEntry(name))
			{
				ZipFile.RemoveEntry(name);
			}

			return true;
		}

		/// <summary>
		/// Gives the name of the file's entry in the archive.
		/// </summary>
		protected virtual string GetFullFilename(string filename) => filename;

		/// <summary>
		/// Puts every item into the archive and writes the archive to <paramref name="path"/>.
		/// </summary>
		/// <returns>False when the file could not be written.</returns>
		protected bool SaveFile(string path)
		{
			foreach (var (filename, item) in Items)
			{
				var stream = item.StreamContent;
				if (stream == null)
				{
					SerializeFileContent(item);
					stream = item.StreamContent;
				}

				var name = GetFullFilename(filename);
				if (ZipFile.ContainsEntry(name))
				{
					ZipFile.RemoveEntry(name);
				}

				var content = new MemoryStream();
				lock (item.ItemLock)
				{
					stream.Seek(0, SeekOrigin.Begin);
					stream.CopyTo(content);
				}

				ZipFile.AddEntry(name, content.ToArray());
			}

			try
			{
				ZipFile.Save(path);
				return true;
			}
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ZipException)
			{
				Common.Logging.Log.Write(() => exception.Message, "FileManagement", Common.Logging.LogLevel.Error, this, exception);
				return false;
			}
		}

		/// <summary>
		/// Raises <see cref="ContainerSaved"/>.
		/// </summary>
		protected void OnContainerSaved(object sender, EventArgs e)
		{
			ContainerSaved?.Invoke(sender, e ?? EventArgs.Empty);
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			if (!disposing)
			{
				return;
			}

			ZipFile?.Dispose();
			ZipFile = null;
			ContainerDisposed?.Invoke(this, EventArgs.Empty);
		}
	}
}
