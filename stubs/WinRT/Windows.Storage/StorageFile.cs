/*
 * Stand-in for Windows.Storage (WinRT) for running on Linux under Mono: only StorageFile, found by
 * its path, which the stand-in PDF engine opens.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using WinRTStandIns;

[assembly: AssemblyTitle("Stand-in for Windows.Storage (Mono on Linux)")]

namespace Windows.Storage
{
    public sealed class StorageFile
    {
        StorageFile(string path) { Path = path; }

        public string Path { get; }

        public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path)
        {
            return AsyncInfo.Run(_ => Work.Now(() =>
            {
                if (!File.Exists(path)) throw new FileNotFoundException("The system cannot find the file specified.", path);
                return new StorageFile(path);
            }));
        }
    }
}
