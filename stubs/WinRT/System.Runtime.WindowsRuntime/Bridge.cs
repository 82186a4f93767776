/*
 * Stand-in for System.Runtime.WindowsRuntime 4.0.0.0, the .NET Framework's bridge to WinRT, for
 * running on Linux under Mono where Windows' own engines don't exist. It holds only what the
 * program and the other stand-ins call: the WinRT async interfaces and AsTask, the stream
 * interfaces with the adapters between them and .NET streams, AsyncInfo.Run, and Size.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

[assembly: AssemblyVersion("4.0.0.0")]
[assembly: AssemblyTitle("Stand-in for System.Runtime.WindowsRuntime (Mono on Linux)")]

namespace Windows.Foundation
{
    public interface IAsyncOperation<TResult> { TResult GetResults(); }

    public interface IAsyncAction { void GetResults(); }

    // A size in device-independent pixels (96 to the inch).
    public struct Size
    {
        public Size(double width, double height) { Width = width; Height = height; }
        public double Width { get; set; }
        public double Height { get; set; }
    }
}

namespace Windows.Storage.Streams
{
    public interface IInputStream : IDisposable { }

    public interface IOutputStream : IDisposable { }

    public interface IRandomAccessStream : IInputStream, IOutputStream
    {
        ulong Size { get; }
        IInputStream GetInputStreamAt(ulong position);
        IOutputStream GetOutputStreamAt(ulong position);
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class AsyncInfo
    {
        public static IAsyncOperation<TResult> Run<TResult>(Func<CancellationToken, Task<TResult>> taskProvider)
        {
            return new Operation<TResult>(taskProvider(CancellationToken.None));
        }

        public static IAsyncAction Run(Func<CancellationToken, Task> taskProvider)
        {
            return new Action(taskProvider(CancellationToken.None));
        }

        internal sealed class Operation<TResult> : IAsyncOperation<TResult>
        {
            public readonly Task<TResult> Task;
            public Operation(Task<TResult> task) { Task = task; }
            public TResult GetResults() { return Task.Result; }
        }

        internal sealed class Action : IAsyncAction
        {
            public readonly Task Task;
            public Action(Task task) { Task = task; }
            public void GetResults() { Task.Wait(); }
        }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source)
        {
            return ((AsyncInfo.Operation<TResult>)source).Task;
        }

        public static Task AsTask(this IAsyncAction source)
        {
            return ((AsyncInfo.Action)source).Task;
        }
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static IRandomAccessStream AsRandomAccessStream(this Stream stream)
        {
            return new RandomAccess(stream);
        }

        public static Stream AsStreamForRead(this IInputStream windowsRuntimeStream)
        {
            return ((At)windowsRuntimeStream).Open();
        }

        public static Stream AsStreamForWrite(this IOutputStream windowsRuntimeStream)
        {
            return ((At)windowsRuntimeStream).Open();
        }

        public static Stream AsStream(this IRandomAccessStream windowsRuntimeStream)
        {
            return new At(((RandomAccess)windowsRuntimeStream).Stream, 0).Open();
        }

        // A .NET stream seen as a WinRT random-access stream.
        sealed class RandomAccess : IRandomAccessStream
        {
            public readonly Stream Stream;
            public RandomAccess(Stream stream) { Stream = stream; }
            public ulong Size { get { return (ulong)Stream.Length; } }
            public IInputStream GetInputStreamAt(ulong position) { return new At(Stream, (long)position); }
            public IOutputStream GetOutputStreamAt(ulong position) { return new At(Stream, (long)position); }
            public void Dispose() { Stream.Dispose(); }
        }

        // A position in a shared stream; the .NET stream it opens leaves the shared one open.
        sealed class At : IInputStream, IOutputStream
        {
            readonly Stream stream;
            readonly long position;
            public At(Stream stream, long position) { this.stream = stream; this.position = position; }
            public Stream Open() { stream.Position = position; return new Shared(stream); }
            public void Dispose() { }
        }

        sealed class Shared : Stream
        {
            readonly Stream inner;
            public Shared(Stream inner) { this.inner = inner; }
            public override bool CanRead { get { return inner.CanRead; } }
            public override bool CanSeek { get { return inner.CanSeek; } }
            public override bool CanWrite { get { return inner.CanWrite; } }
            public override long Length { get { return inner.Length; } }
            public override long Position { get { return inner.Position; } set { inner.Position = value; } }
            public override void Flush() { inner.Flush(); }
            public override int Read(byte[] buffer, int offset, int count) { return inner.Read(buffer, offset, count); }
            public override long Seek(long offset, SeekOrigin origin) { return inner.Seek(offset, origin); }
            public override void SetLength(long value) { inner.SetLength(value); }
            public override void Write(byte[] buffer, int offset, int count) { inner.Write(buffer, offset, count); }
        }
    }
}
