// Stands in for the Windows Runtime's Windows.Storage.Streams.IOutputStream, and for the
// AsOutputStream extension (System.IO) that turns a .NET Stream into one.
using System.IO;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    /// <summary>
    /// A sequential stream to write bytes to.
    /// </summary>
    public interface IOutputStream
    {
        Task WriteAsync(byte[] buffer, int offset, int count);

        Task FlushAsync();
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static IOutputStream AsOutputStream(this Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));
            if (!stream.CanWrite)
                throw new NotSupportedException("The stream cannot be written to.");

            return new StreamOutputStream(stream);
        }

        private sealed class StreamOutputStream : IOutputStream
        {
            private readonly Stream _stream;

            public StreamOutputStream(Stream stream)
            {
                _stream = stream;
            }

            public Task WriteAsync(byte[] buffer, int offset, int count)
            {
                return _stream.WriteAsync(buffer, offset, count);
            }

            public Task FlushAsync()
            {
                return _stream.FlushAsync();
            }
        }
    }
}
