/*
 * Base for a tree of file containers that cache files by name as ContainerItem objects and keep
 * nested containers by path. Files load lazily: GetFile and ReadFile fetch a raw stream through
 * the abstract ReadItem. They then convert between stream and object form with
 * SerializeFileContent and DeserializeFileContent, using a serializer registered on FileManager
 * for the type or else a cached XmlSerializer. Each add or update first calls Remove, which drops
 * the cached item and lets the subclass's RemoveItem decide whether to go on. Property changes
 * from content and open children bubble up as prefixed names and set HasContentChanged, and
 * corrupt-file notices from children are raised again here.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using Nito.AsyncEx;
using SolbeLor.Tools.Common.EventManagement;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Interfaces;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.Tools.FileManagement.Interfaces;
using SolbeLor.Tools.ResourceLibrary;

namespace SolbeLor.Tools.FileManagement.Container
{
	public abstract class FileContainerBase : IFileContainer
	{
		#region Static 

		public static XmlReaderSettings XmlReaderSettings { get; } = new XmlReaderSettings
		{
			Async = true,
			IgnoreWhitespace = true
		};

		/// <summary>
		/// Used when content has no registered serializer: the XML is written tab-indented in
		/// UTF-8.
		/// </summary>
		public static XmlWriterSettings XmlWriterSettings { get; } = new XmlWriterSettings
		{
			Async = true,
			Indent = true,
			IndentChars = "\t",
			Encoding = Encoding.UTF8
		};
		
		#endregion Static 

		#region Files

		/// <summary>
		/// Keyed by the path given to OpenContainer; opening the same path twice returns the same
		/// child.
		/// </summary>
		protected ConcurrentDictionary<string, IFileContainer> OpenChildren { get; } = new ConcurrentDictionary<string, IFileContainer>();
		public ReadOnlyDictionary<string, IFileContainer> Children => OpenChildren.AsReadOnly();

		/// <summary>
		/// Keyed by validated filename. After SerializeFileContent an item can hold both a stream
		/// and content at once.
		/// </summary>
		protected ConcurrentDictionary<string, ContainerItem> Items { get; } = new ConcurrentDictionary<string, ContainerItem>();
		#endregion Files

		#region Properties

		public AsyncLock SaveLock { get; }

		#region Events
		public GlobalEvent<string> CorruptFileContent { get; }
		/// <summary>
		/// Built once so the same handler is subscribed to every child; it forwards the child's
		/// sender and file name unchanged.
		/// </summary>
		private readonly GlobalEventHandler<string> subContainerCorruptFileHandler;
		#endregion Events

		#region HasContentChanged

		private bool hasContentChanged;
		/// <inheritdoc />
		public bool HasContentChanged
		{
			get => hasContentChanged;
			set
			{
				if (hasContentChanged == value)
					return;
				hasContentChanged = value;
				// This does not recurse, because OnPropertyChanged skips setting the flag when the
				// name is HasContentChanged.
				OnPropertyChanged();
			}
		}
		#endregion HasContentChanged

		#region Path

		private string path;
		/// <inheritdoc />
		public string Path
		{
			get => path;
			protected set
			{
				if (string.Equals(path, value, StringComparison.Ordinal))
					return;
				path = value;
				OnPropertyChanged();
			}
		}
		#endregion Path

		#region IsReadOnly

		private bool isReadOnly;
		/// <inheritdoc />
		public bool IsReadOnly
		{
			get => isReadOnly;
			protected set
			{
				if (isReadOnly == value)
					return;
				isReadOnly = value;
				OnPropertyChanged();
			}
		}
		#endregion IsReadOnly

		#region Manager
		/// <inheritdoc />
		public FileManager Manager { get; }
		#endregion Manager

		#region Parent

		private IFileContainer parent;
		/// <inheritdoc />
		public IFileContainer Parent
		{
			get => parent;
			private set
			{
				if (Equals(parent, value))
					return;
				parent = value;
				OnPropertyChanged();
			}
		}
		#endregion Parent
		#endregion Properties

		#region Constructors

		protected FileContainerBase(string path, FileManager manager, IFileContainer parent = null)
		{
			SaveLock = new AsyncLock();

			CorruptFileContent = new GlobalEvent<string>(this, nameof(CorruptFileContent));
			subContainerCorruptFileHandler = new GlobalEventHandler<string>(this, (s, f) =>
			{
				CorruptFileContent.Raise(s, f);
			});

			// Must exist before Path and Parent are assigned below, since their setters raise it.
			PropertyChangedWithPriority = new GlobalPropertyChangedEvent(this, nameof(PropertyChangedWithPriority));

			Path = path;
			Manager = manager ?? throw new ArgumentNullException(nameof(manager));
			Parent = parent;
			// Assigning Path and Parent above goes through OnPropertyChanged, which sets the flag,
			// so it is cleared last for a new container.
			HasContentChanged = false;
		}
		#endregion Constructors

		#region Methods

		#region Dispose

		/// <summary>
		/// Passes false, so the protected Dispose returns without touching the items.
		/// </summary>
		~FileContainerBase()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion Dispose

		/// <inheritdoc />
		public virtual IFileContainer OpenContainer(string path)
		{
			if (string.IsNullOrWhiteSpace(path))
				throw new ArgumentNullException(nameof(path));

			if (OpenChildren.ContainsKey(path))
				return OpenChildren[path];

			var container = OpenSubContainer(path);
			// Parent has a private setter; it can be set here because the child is also a
			// FileContainerBase.
			container.Parent = this;
			container.PropertyChanged += SubContainer_PropertyChanged;
			// Child property names reach this container prefixed with the child's path, and
			// corrupt-file notices are raised again with the original sender.
			container.CorruptFileContent.Subscribe(subContainerCorruptFileHandler);
			OpenChildren[path] = container;
			return container;
		}

		protected abstract FileContainerBase OpenSubContainer(string path);

		/// <inheritdoc />
		public abstract event EventHandler ContainerSaved;
		/// <inheritdoc />
		public abstract event EventHandler ContainerDisposed;

		/// <inheritdoc />
		public abstract Task<bool> SaveChangesAsync(bool forceSave = false, bool resetHasContentChanged = true);

		/// <inheritdoc />
		public virtual Task<bool> SaveChangesAsAsync(string path, bool resetHasContentChanged = true)
		{
			// The base always throws, so only subclasses that override this support it.
			throw new NotSupportedException(Exceptions.OnlySupportedOnRootContainer);
		}

		/// <inheritdoc />
		public virtual Task<bool> SaveCopyAsAsync(string path)
		{
			throw new NotSupportedException(Exceptions.OnlySupportedOnRootContainer);
		}

		/// <inheritdoc />
		public virtual bool AddOrUpdate(string path, string filename = null, bool loadIntoMemory = false)
		{
			if (string.IsNullOrWhiteSpace(path))
				throw new ArgumentNullException(nameof(path));
			// Existence is checked before Remove, so a missing source leaves the current entry
			// untouched.
			if (!File.Exists(path))
				throw new FileNotFoundException();

			// Without an explicit name the source's own file name is used, e.g. a/b/notes.xml is
			// stored as notes.xml.
			filename = filename ?? System.IO.Path.GetFileName(path);
			filename.ValidateFilename();

			// Remove drops any cached item and asks the subclass whether the old entry may go;
			// false aborts without adding anything.
			if (!Remove(filename))
				return false;

			// Without loadIntoMemory the file stays open for reading, shared for read and write,
			// until the item is disposed. With it, the whole file is copied into a MemoryStream at
			// once.
			Items[filename] = new ContainerItem(!loadIntoMemory ? File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite) : new MemoryStream(File.ReadAllBytes(path)));
			HasContentChanged = true;

			return true;
		}

		/// <inheritdoc />
		public virtual bool AddOrUpdate(Stream source, string filename, bool copyInMemory = false)
		{
			if (source == null)
				throw new ArgumentNullException(nameof(source));
			filename.ValidateFilename();

			if (!Remove(filename))
				return false;

			Stream memorySource;
			// A seekable source is stored as it is and is disposed with the item. Otherwise the
			// source is copied, from the start if it can seek, into a new MemoryStream whose
			// position is left at the end; ReadFile rewinds it later.
			if (!copyInMemory && source.CanSeek)
			{
				memorySource = source;
			}
			else
			{
				if (source.CanSeek)
					source.Seek(0, SeekOrigin.Begin);
				memorySource = new MemoryStream();
				source.CopyTo(memorySource);
			}

			Items[filename] = new ContainerItem(memorySource);
			HasContentChanged = true;

			return true;
		}

		/// <inheritdoc />
		public virtual bool AddOrUpdate(IFileContent content)
		{
			if (content == null)
				throw new ArgumentNullException(nameof(content));
			var filename = content.Name;
			filename.ValidateFilename();

			if (!Remove(filename))
				return false;

			content.HasContentChanged = true;
			Attach(content);
			HasContentChanged = true;
			return true;
		}

		/// <inheritdoc />
		public void Attach(IFileContent content, bool forceRemove = false)
		{
			// Attach does not mark the container changed. With forceRemove a cached item of the
			// same name is dropped without calling RemoveItem; without it, a duplicate name
			// throws.
			if (Items.ContainsKey(content.Name))
			{
				if (forceRemove)
					RemoveIntern(content.Name);
				else
					throw new ArgumentException(Exceptions.AnItemWithTheSameNameIsAlreadyAttached);
			}

			content.PropertyChanged += FileContent_PropertyChanged;
			Items[content.Name] = new ContainerItem(content);
		}

		/// <inheritdoc />
		public TFileContent GetFile<TFileContent>() where TFileContent : class, IFileContent, new()
		{
			// A throwaway instance is created only to learn the type's default Name.
			return GetFile<TFileContent>(new TFileContent().Name);
		}

		/// <inheritdoc />
		public virtual TFileContent GetFile<TFileContent>(string filename) where TFileContent : class, IFileContent
		{
			filename.ValidateFilename();

			// A missing entry is fetched through ReadItem and cached; GetOrCreateFile treats a
			// FileNotFoundException from here as a signal to create the file.
			if (!Items.ContainsKey(filename))
				Items[filename] = ReadItem(filename);

			ContainerItem item = Items[filename];

			if (item.FileContent is TFileContent requestedFileContent)
				return requestedFileContent;
			// Content already deserialized as another type is an error; it is not read again as
			// the requested type.
			if (item.FileContent != null)
				throw new InvalidDataException();

			// If the stream does not deserialize to TFileContent, FileContent stays null and null
			// is returned.
			DeserializeFileContent<TFileContent>(item);
			return item.FileContent as TFileContent;
		}

		/// <inheritdoc />
		public TFileContent GetOrCreateFile<TFileContent>() where TFileContent : class, IFileContent, new()
		{
			return GetOrCreateFile<TFileContent>(new TFileContent().Name);
		}

		/// <inheritdoc />
		public TFileContent GetOrCreateFile<TFileContent>(string filename) where TFileContent : class, IFileContent, new()
		{
			try
			{
				return GetFile<TFileContent>(filename);
			}
			catch (FileNotFoundException)
			{
				return CreateFile<TFileContent>(filename);
			}
			catch (InvalidOperationException e)
			{
				Log.Write(() => Exceptions.ErrorLoadingFile, "FileManagement", LogLevel.Error, this, e);
				// The name is combined with Path only when Path is non-empty and relative, e.g.
				// Path sub and file a.xml give sub\a.xml. A rooted or empty Path reports just
				// a.xml.
				CorruptFileContent.Raise(this, string.IsNullOrWhiteSpace(Path) || System.IO.Path.IsPathRooted(Path) ? filename : System.IO.Path.Combine(Path, filename));
				return CreateFile<TFileContent>(filename);
			}
		}

		/// <inheritdoc />
		public virtual TFileContent CreateFile<TFileContent>(string filename) where TFileContent : class, IFileContent, new()
		{
			var content = new TFileContent();
			// A type whose default Name differs from the requested name must allow renaming,
			// otherwise creation throws.
			if (content.Name != filename)
			{
				if (content is IRenameableFileContent renameableFileContent)
					renameableFileContent.Name = filename;
				else
					throw new ArgumentException(Exceptions.FileContentMustImplementIRenameableFileContent);
			}

			AddOrUpdate(content);
			return content;
		}

		/// <inheritdoc />
		public virtual Stream ReadFile(string filename)
		{
			filename.ValidateFilename();

			ContainerItem item;
			if (Items.ContainsKey(filename))
			{
				item = Items[filename];
				// A null stream means the content changed after it was last serialized, or was
				// never serialized, so it is serialized again first.
				if (item.StreamContent == null)
					SerializeFileContent(item);
			}
			else
			{
				item = ReadItem(filename);
				Items[filename] = item;
			}

			// The cached stream itself is rewound and returned, so every caller shares one
			// instance and its position.
			if (item.StreamContent.CanSeek)
				item.StreamContent.Seek(0, SeekOrigin.Begin);
			return item.StreamContent;
		}

		/// <inheritdoc />
		public abstract IEnumerable<string> GetContainers();

		/// <inheritdoc />
		public abstract IEnumerable<string> GetFiles();

		/// <inheritdoc />
		public virtual bool Remove(string filename)
		{
			filename.ValidateFilename();

			if (Items.ContainsKey(filename))
				RemoveIntern(filename);
			// RemoveItem runs even when nothing was cached, so entries that exist only in storage
			// are handled too; its result decides whether AddOrUpdate goes on.
			return RemoveItem(filename);
		}

		protected abstract ContainerItem ReadItem(string filename);
		protected abstract bool RemoveItem(string filename);

		/// <inheritdoc />
		public virtual void ResetContentChanged()
		{
			HasContentChanged = false;
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!disposing)
				return;

			// ToList takes a snapshot of the entries before each item's stream is disposed and the
			// dictionary is cleared.
			Items.ToList().ForEach(i => i.Value.Dispose());
			Items.Clear();
			PropertyChanged = null;
		}
		#endregion Methods

		#region INotifyPropertyChanged
		/// <inheritdoc />
		public GlobalPropertyChangedEvent PropertyChangedWithPriority { get; }
		/// <inheritdoc />
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Allows to global handle the property changes.
		/// </summary>
		/// <param name="propertyName">Name of the property.</param>
		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			// Any property other than the flag itself marks the container changed; that assignment
			// comes back here with the flag's name and stops there.
			if (propertyName != nameof(HasContentChanged))
				HasContentChanged = true;

			PropertyChangedWithPriority.Raise(this, propertyName, PropertyChanged);
		}

		protected virtual void SubContainer_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			HasContentChanged = true;
			// A child's flag change only marks this container changed. Other names are forwarded
			// with the child's path, e.g. child sub raising IsReadOnly becomes sub.IsReadOnly.
			if (e.PropertyName == nameof(HasContentChanged))
				return;
			var container = (IFileContainer)sender;
			OnPropertyChanged(container.Path + "." + e.PropertyName);
		}

		protected virtual void FileContent_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Changes to properties excluded from XML serialization are ignored, since they are
			// not part of the saved data.
			if (sender is NotifyDataErrorInfoBase fileContent && fileContent.XmlIgnoredProperties.Contains(e.PropertyName))
				return;

			HasContentChanged = true;
			if (e.PropertyName == nameof(HasContentChanged)) 
				return;
			var container = (IFileContent) sender;
			// E.g. content named settings.xml raising Title is forwarded as settings.xml.Title.
			OnPropertyChanged(container.Name + "." + e.PropertyName);
		}
		#endregion INotifyPropertyChanged

		#region Serialization
		/// <summary>
		/// Needs a non-null FileContent. A serializer registered for the exact runtime type wins;
		/// otherwise one XmlSerializer per type is built and cached on FileManager.
		/// </summary>
		protected virtual void SerializeFileContent(ContainerItem item)
		{
			var fileContentType = item.FileContent.GetType();
			var memoryStream = new MemoryStream();
			if (FileManager.FileContentSerializers.TryGetValue(fileContentType, out var serializer))
			{
				if (!serializer.Write(item.FileContent, memoryStream))
					throw new InvalidDataException();
			}
			else
			{
				if (!FileManager.XmlSerializerCache.TryGetValue(fileContentType, out var xmlSerializer))
				{
					xmlSerializer = new XmlSerializer(fileContentType);
					FileManager.XmlSerializerCache[fileContentType] = xmlSerializer;
				}

				// CloseOutput is not set, so disposing the writer flushes into memoryStream
				// without closing it.
				using (var writer = XmlWriter.Create(memoryStream, XmlWriterSettings))
					xmlSerializer.Serialize(writer, item.FileContent);
			}

			memoryStream.Seek(0, SeekOrigin.Begin);
			// FileContent is kept, so the item holds both forms until the content changes again.
			item.StreamContent = memoryStream;
		}

		protected virtual void DeserializeFileContent<TFileContent>(ContainerItem item) where TFileContent : class, IFileContent
		{
			// The lookup uses the requested type, not the runtime type of whatever was stored.
			var itemType = typeof(TFileContent);
			if (item.StreamContent.CanSeek)
				item.StreamContent.Seek(0, SeekOrigin.Begin);

			if (FileManager.FileContentSerializers.TryGetValue(itemType, out var serializer))
				item.FileContent = serializer.Read(item.StreamContent);
			else
			{
				if (!FileManager.XmlSerializerCache.TryGetValue(itemType, out var xmlSerializer))
				{
					xmlSerializer = new XmlSerializer(itemType);
					FileManager.XmlSerializerCache[itemType] = xmlSerializer;
				}
				
				item.FileContent = xmlSerializer.Deserialize(item.StreamContent) as TFileContent;
			}

			if (item.FileContent is null)
				return;

			// The flag is reset before subscribing, so the reset itself never reaches
			// FileContent_PropertyChanged.
			item.FileContent.HasContentChanged = false;
			item.FileContent.PropertyChanged += FileContent_PropertyChanged;
		}
		#endregion Serialization

		/// <summary>
		/// Unsubscribes before removal so the dropped content stops reporting here; storage is not
		/// touched, RemoveItem handles that.
		/// </summary>
		protected virtual void RemoveIntern(string fileName)
		{
			var item = Items[fileName];
			if (item.FileContent != null)
				item.FileContent.PropertyChanged -= FileContent_PropertyChanged;
			Items.TryRemove(fileName, out _);
			item.Dispose();
		}
	}
}
