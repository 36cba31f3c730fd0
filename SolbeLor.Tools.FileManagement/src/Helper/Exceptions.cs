/*
 * Two IOException subclasses: one carries a message describing an inconsistency, the other carries
 * none.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace SolbeLor.Tools.FileManagement.Helper
{
	[ExcludeFromCodeCoverage]
	public class InconsistentFileException : IOException
	{
		public InconsistentFileException(string message) : base(message) { }
	}

	public class ReadOnlyFileException : IOException
	{
		public ReadOnlyFileException() { }
	}
}
