/*
 * Gives each test its own uniquely named folder under the system temp path, created on
 * construction and removed with all its contents on Dispose.
 */
using System;
using System.IO;

namespace Tests
{
    /// <summary>A new folder under the system's temp folder, deleted on Dispose.</summary>
    public sealed class TempFolder : IDisposable
    {
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "t" + Guid.NewGuid().ToString("N"));

        public TempFolder() => Directory.CreateDirectory(Path);

        public string File(string relative, string content = "x")
        {
            var file = System.IO.Path.Combine(Path, relative);
            // Missing parent folders of the relative path are created first.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
            System.IO.File.WriteAllText(file, content);
            return file;
        }

        public void Dispose() => Directory.Delete(Path, true);
    }
}
