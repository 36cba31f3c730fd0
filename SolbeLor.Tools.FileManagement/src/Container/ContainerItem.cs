/*
 * Holds one container entry in two possible forms: a raw stream or deserialized content. One
 * shared lock guards both. Assigning content drops the stream, and so does any property change on
 * the attached content. A null StreamContent therefore means the stream must be rebuilt from
 * FileContent before it is read.
 */
using System;
using System.ComponentModel;
using System.IO;
using SolbeLor.Tools.FileManagement.Interfaces;

namespace SolbeLor.Tools.FileManagement.Container
{
	public class ContainerItem : IDisposable
	{
		#region Properties

		private Stream streamContent;
		public Stream StreamContent
		{
			get
			{
				lock (ItemLock)
				{
					return streamContent;
				}
			}
			protected internal set
			{
				lock (ItemLock)
				{
					streamContent = value;
				}
			}
		}

		/// <summary>
		/// The initializer runs before either constructor body, so the locking setters called from
		/// the constructors already have a lock to use.
		/// </summary>
		public object ItemLock { get; } = new object();

		private IFileContent fileContent;
		public IFileContent FileContent
		{
			get
			{
				lock (ItemLock)
				{
					return fileContent;
				}
			}
			protected internal set
			{
				lock (ItemLock)
				{
					if (ReferenceEquals(value, fileContent))
						return;

					// Clearing the content is refused only when no stream is left, so content can
					// be cleared only while a stream still backs the item.
					if (value == null && streamContent == null)
						throw new ArgumentNullException(nameof(value));

					// New content makes any existing stream stale, so the reference is dropped;
					// the old stream object is not disposed here.
					if (value != null)
						streamContent = null;

					if (fileContent != null)
						fileContent.PropertyChanged -= FileContent_PropertyChanged;
					fileContent = value;
					if (fileContent != null)
						fileContent.PropertyChanged += FileContent_PropertyChanged;
				}
			}
		}
		#endregion Properties

		public ContainerItem(Stream streamContent)
		{
			StreamContent = streamContent ?? throw new ArgumentNullException(nameof(streamContent));
		}

		public ContainerItem(IFileContent content)
		{
			FileContent = content ?? throw new ArgumentNullException(nameof(content));
		}

		#region IDisposable Support
		public void Dispose() 
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Only the stream is disposed; the attached content is left as it is.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposing)
				return;

			streamContent?.Dispose();
		}
		#endregion IDisposable Support

		private void FileContent_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			//reset serialized value.
			lock (ItemLock)
			{
				streamContent = null;
			}
		}
	}
}
