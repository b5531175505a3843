/*
 * Gives each test its own temporary folder, under a unique name, and deletes it with its contents
 * on Dispose.
 */
using System;
using System.IO;

namespace Tests
{
    /// <summary>
    /// A fresh temporary folder per test, removed afterwards.
    /// </summary>
    public class TempFolder : IDisposable
    {
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "filehoster-tests-" + Guid.NewGuid().ToString("N"));

        public TempFolder()
        {
            Directory.CreateDirectory(Path);
        }

        public string File(string name) => System.IO.Path.Combine(Path, name);

        public void Dispose()
        {
            // An IOException, such as a file still in use, leaves the folder behind instead of
            // failing the test.
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }
}
