/*
 * Stand-in for Windows.Storage.Streams (WinRT) for running on Linux under Mono: only
 * InMemoryRandomAccessStream, a stream held in memory.
 */
using System;
using System.IO;
using System.Reflection;

[assembly: AssemblyTitle("Stand-in for Windows.Storage.Streams (Mono on Linux)")]

namespace Windows.Storage.Streams
{
    public sealed class InMemoryRandomAccessStream : IRandomAccessStream
    {
        readonly IRandomAccessStream memory = new MemoryStream().AsRandomAccessStream();

        public ulong Size { get { return memory.Size; } }
        public IInputStream GetInputStreamAt(ulong position) { return memory.GetInputStreamAt(position); }
        public IOutputStream GetOutputStreamAt(ulong position) { return memory.GetOutputStreamAt(position); }
        public void Dispose() { memory.Dispose(); }
    }
}
