using System;
using System.IO;
using System.Text;

namespace SolbeLor.Tools.Common.Logging.NLogHelper
{
    /// <summary>
    /// A text writer where all characters disappear - for rebuilding NLog
    /// </summary>
    public sealed class DebugTextWriter : StreamWriter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DebugTextWriter" /> class.
        /// </summary>
        public DebugTextWriter() : base(new DebugOutStream(), Encoding.Unicode, 1024)
        {
            // Each write is flushed straight to the discarding stream, so nothing builds up in the
            // 1024-character buffer.
            AutoFlush = true;
        }

        /// <summary>
        /// A dummy stream that implements <see cref="Stream" /> but does nothing
        /// </summary>
        public sealed class DebugOutStream : Stream
        {
            /// <summary>
            /// Writes the specified buffer.
            /// </summary>
            /// <param name="buffer">The buffer.</param>
            /// <param name="offset">The offset.</param>
            /// <param name="count">The count.</param>
            public override void Write(Byte[] buffer, Int32 offset, Int32 count)
            {

            }

            /// <summary>
            /// Gets a value indicating whether this instance can read.
            /// </summary>
            /// <value>
            /// <c>true</c> if this instance can read; otherwise, <c>false</c>.
            /// </value>
            public override Boolean CanRead => false;

            /// <summary>
            /// Gets a value indicating whether this instance can seek.
            /// </summary>
            /// <value>
            /// <c>true</c> if this instance can seek; otherwise, <c>false</c>.
            /// </value>
            public override Boolean CanSeek => false;

            /// <summary>
            /// Gets a value indicating whether this instance can write.
            /// </summary>
            /// <value>
            /// <c>true</c> if this instance can write; otherwise, <c>false</c>.
            /// </value>
            public override Boolean CanWrite => true;

            /// <summary>
            /// Flushes this instance.
            /// </summary>
            public override void Flush()
            {

            }

            /// <summary>
            /// Gets the length.
            /// </summary>
            /// <value>
            /// The length.
            /// </value>
            public override Int64 Length => throw BadOperationException;

            /// <summary>
            /// Gets the bad operation exception.
            /// </summary>
            /// <value>
            /// The bad operation exception.
            /// </value>
            private static InvalidOperationException BadOperationException => new InvalidOperationException();

            /// <summary>
            /// Reads the specified buffer.
            /// </summary>
            /// <param name="buffer">The buffer.</param>
            /// <param name="offset">The offset.</param>
            /// <param name="count">The count.</param>
            /// <returns>Not implemented thus always throwing the <see cref="InvalidOperationException"/>.</returns>
            /// <exception cref="InvalidOperationException"></exception>
            public override Int32 Read(Byte[] buffer, Int32 offset, Int32 count)
            {
                // CanRead is false, so reading throws. BadOperationException creates a new
                // instance on every access, so each throw gets its own exception.
                throw BadOperationException;
            }

            /// <summary>
            /// Seeks the specified offset.
            /// </summary>
            /// <param name="offset">The offset.</param>
            /// <param name="origin">The origin.</param>
            /// <returns>Not implemented thus always throwing the <see cref="InvalidOperationException"/>.</returns>
            /// <exception cref="InvalidOperationException"></exception>
            public override Int64 Seek(Int64 offset, SeekOrigin origin)
            {
                // CanSeek is false, so Seek, Length and Position all throw instead of reporting a
                // position.
                throw BadOperationException;
            }

            /// <summary>
            /// Sets the length.
            /// </summary>
            /// <param name="value">The value.</param>
            /// <exception cref="InvalidOperationException"></exception>
            public override void SetLength(Int64 value)
            {
                // The stream holds no data, so there is no length to set.
                throw BadOperationException;
            }

            /// <summary>
            /// Gets or sets the position.
            /// </summary>
            /// <value>
            /// The position.
            /// </value>
            /// <exception cref="InvalidOperationException"></exception>
            public override Int64 Position
            {
                // Reading or setting the position always throws. Write ignores its arguments and
                // never uses the position.
                get => throw BadOperationException;
                set => throw BadOperationException;
            }
        }
    }
}
