// Stand-in for Blazorise (not to be used: paid licence): a file picked in a FilePicker.
using Microsoft.AspNetCore.Components.Forms;

namespace Blazorise;

public interface IFileEntry
{
    string Name { get; }

    long Size { get; }

    FileEntryStatus Status { get; }

    /// <summary>Streams the file from the browser; throws when it is larger than maxAllowedSize.</summary>
    Stream OpenReadStream(long maxAllowedSize);
}

public record FileUploadEventArgs(IFileEntry File);

public record FilePickerFileContext(IFileEntry File);

/// <summary>Clear empties the list, Upload hands each ready file to the picker's Upload handler.</summary>
public record FilePickerButtonsContext(Func<Task> Clear, Func<Task> Upload);

internal class FileEntry(IBrowserFile file, FilePicker picker) : IFileEntry
{
    public string Name => file.Name;

    public long Size => file.Size;

    public FileEntryStatus Status { get; set; } = file.Size > picker.MaxFileSize ? FileEntryStatus.ExceedsMaximumSize : FileEntryStatus.Ready;

    public Stream OpenReadStream(long maxAllowedSize) => new CountingStream(file.OpenReadStream(maxAllowedSize), picker);

    /// <summary>Passes reads through and tells the picker how many bytes came.</summary>
    private sealed class CountingStream(Stream inner, FilePicker picker) : Stream
    {
        public override bool CanRead => true;

        public override bool CanSeek => false;

        public override bool CanWrite => false;

        public override long Length => inner.Length;

        public override long Position { get => inner.Position; set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count) => Counted(inner.Read(buffer, offset, count));

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
            => Counted(await inner.ReadAsync(buffer, cancellationToken));

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            => Counted(await inner.ReadAsync(buffer.AsMemory(offset, count), cancellationToken));

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                inner.Dispose();
            }

            base.Dispose(disposing);
        }

        private int Counted(int count)
        {
            picker.AddBytesRead(count);
            return count;
        }
    }
}
