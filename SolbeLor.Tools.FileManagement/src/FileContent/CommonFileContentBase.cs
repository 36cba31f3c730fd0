using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using SolbeLor.Tools.Common.Helper;

namespace SolbeLor.Tools.FileManagement.FileContent
{
	/// <summary>
	/// Defines the base class for a file content.
	/// </summary>
	[Serializable]
	public abstract class CommonFileContentBase : NotifyDataErrorInfoBase
	{
		private bool hasContentChanged;

		/// <summary>
		/// Determines whether the content of the File has been changed.
		/// </summary>
		[XmlIgnore]
		public bool HasContentChanged
		{
			get => hasContentChanged;
			set
			{
				if (hasContentChanged == value)
					return;
				hasContentChanged = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="T:SolbeLor.Tools.FileManagement.FileContent.CommonFileContentBase"/> class.
		/// </summary>
		protected CommonFileContentBase() { }

		/// <summary>
		/// Allows to global handle the property changes.
		/// </summary>
		/// <param name="sender">Event registrator.</param>
		/// <param name="propertyName">Name of the property.</param>
		public override void OnPropertyChanged(object sender, [CallerMemberName] string propertyName = null)
		{
			// Resetting the flag to false is never announced. Only the switch to changed reaches
			// listeners, so a reset after saving does not mark a container changed again.
			if (propertyName == nameof(HasContentChanged))
			{
				if (!HasContentChanged)
					return;
			}
			else if (!XmlIgnoredProperties.Contains(propertyName))
			{
				HasContentChanged = true;
			}

			base.OnPropertyChanged(sender ?? this, propertyName);
		}
	}
}
