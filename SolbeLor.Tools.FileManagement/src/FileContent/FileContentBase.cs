using System.Xml.Serialization;
using SolbeLor.Tools.FileManagement.Interfaces;

namespace SolbeLor.Tools.FileManagement.FileContent
{
	/// <summary>
	/// Defines the base class for a file content.
	/// </summary>
	public abstract class FileContentBase : CommonFileContentBase, IFileContent
	{
		/// <summary>
		/// Gets the name of the Content-File.
		/// </summary>
		/// <value>The name.</value>
		[XmlIgnore]
		public abstract string Name { get; }
	}
}
