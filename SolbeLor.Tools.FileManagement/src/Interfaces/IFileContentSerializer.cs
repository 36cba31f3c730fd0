namespace SolbeLor.Tools.FileManagement.Interfaces
{
    /// <summary>
    ///     The serializer that handles the conversion of a <see cref="TFileContent"/> to a stream and vice versa.
    ///     The class is expected to have an empty constructor to provide simple serialization without DI.
    /// </summary>
    public interface IFileContentSerializer<out TFileContent> where TFileContent : IFileContent
    {
        /// <summary>
        ///     Reads a file from a <see cref="System.IO.Stream"/> and converts it to a <see cref="TFileContent"/>.
        /// </summary>
        /// <exception cref="SolbeLor.Tools.FileManagement.Helper.CorruptContentFileException"></exception>
        TFileContent Read(Stream source);

        /// <summary>
        ///     Writes a <see cref="IFileContent"/> to a stream.
        /// </summary>
        /// <exception cref="SolbeLor.Tools.FileManagement.Helper.CorruptContentFileException"></exception>
        bool Write(IFileContent content, Stream target);
    }
}
