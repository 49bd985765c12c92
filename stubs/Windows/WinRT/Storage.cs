// Stand-in for WinRT storage and the lock screen: Windows.Storage.StorageFile,
// Windows.Storage.Streams, AsStreamForRead, and Windows.System.UserProfile.LockScreen, whose current
// image is the file under LockScreen/ in the stand-in folder.
using global::System;
using global::System.IO;
using global::System.Linq;
using global::System.Threading.Tasks;

namespace Windows.Foundation
{
    /// <summary>
    /// Only the namespace is used; WinRT's asynchronous actions are Tasks here.
    /// </summary>
    public interface IAsyncAction
    {
    }
}

namespace Windows.Storage
{
    public sealed class StorageFile
    {
        private StorageFile(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public static Task<StorageFile> GetFileFromPathAsync(string path)
        {
            // A missing file throws before any task is returned, not when it is awaited. A
            // relative path is resolved against the current directory, where WinRT rejects it.
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("The system cannot find the file specified.", path);
            }
            return Task.FromResult(new StorageFile(global::System.IO.Path.GetFullPath(path)));
        }
    }
}

namespace Windows.Storage.Streams
{
    public interface IInputStream : IDisposable
    {
        internal Stream Stream { get; }
    }

    public interface IRandomAccessStream : IDisposable
    {
        bool CanRead { get; }
        IInputStream GetInputStreamAt(ulong position);
    }

    internal sealed class FileRandomAccessStream : IRandomAccessStream
    {
        private readonly string path;

        public FileRandomAccessStream(string path)
        {
            this.path = path;
        }

        public bool CanRead => path != null && File.Exists(path);

        public IInputStream GetInputStreamAt(ulong position)
        {
            var stream = File.OpenRead(path);
            stream.Position = (long)position;
            return new InputStream(stream);
        }

        public void Dispose()
        {
        }
    }

    internal sealed class InputStream : IInputStream
    {
        public InputStream(Stream stream)
        {
            Stream = stream;
        }

        public Stream Stream { get; }

        public void Dispose() => Stream.Dispose();
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static Stream AsStreamForRead(this global::Windows.Storage.Streams.IInputStream windowsRuntimeStream)
        {
            return windowsRuntimeStream.Stream;
        }
    }
}

namespace Windows.System.UserProfile
{
    public static class LockScreen
    {
        private static string Folder => WindowsStandIn.StandInFolder.Folder("LockScreen");

        /// <summary>
        /// The current lock screen image; a stream that cannot be read when none is set.
        /// </summary>
        public static global::Windows.Storage.Streams.IRandomAccessStream GetImageStream()
        {
            return new global::Windows.Storage.Streams.FileRandomAccessStream(Directory.GetFiles(Folder).FirstOrDefault());
        }

        public static Task SetImageFileAsync(global::Windows.Storage.StorageFile value)
        {
            return WindowsStandIn.StandInFolder.Locked("lockscreen", () =>
            {
                foreach (var file in Directory.GetFiles(Folder))
                {
                    File.Delete(file);
                }
                File.Copy(value.Path, global::System.IO.Path.Combine(Folder, "current" + global::System.IO.Path.GetExtension(value.Path)));
                return Task.CompletedTask;
            });
        }
    }
}
