namespace SolbeLor.Tools.FileManagement.Interfaces
{
    /// <summary>
    ///     Represents a file content that is named (different from its physical savepath).
    /// </summary>
    public interface IRenameableFileContent : IFileContent
    {
        /// <summary>
        /// The setter lets the display name change without moving the stored file.
        /// </summary>
        new string Name { get; set; }
    }
}
