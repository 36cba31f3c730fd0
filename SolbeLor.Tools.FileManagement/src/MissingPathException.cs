/*
 * Exception that takes no arguments and uses the MissingFilePath resource as its message.
 */
using SolbeLor.Tools.ResourceLibrary;

namespace SolbeLor.Tools.FileManagement;

public class MissingPathException : Exception
{        
    public MissingPathException() : base(Exceptions.MissingFilePath) {}
}
