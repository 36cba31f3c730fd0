/*
 * Content base whose Name can be set, which CreateFile requires when the requested filename
 * differs from the default.
 */
using System;
using System.Xml.Serialization;
using SolbeLor.Tools.FileManagement.Interfaces;

namespace SolbeLor.Tools.FileManagement.FileContent
{
	[Serializable]
	public abstract class RenameableFileContentBase : CommonFileContentBase, IRenameableFileContent
	{
		[XmlIgnore]
		public abstract string Name { get; set; }
	}
}
