using System;
using System.IO;

using HardCore;

namespace HardCore.Tests
{
    /// <summary>
    /// A fresh folder for each test, deleted afterwards.
    /// </summary>
    public abstract class TempFolder : IDisposable
    {
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "hardcore-" + Guid.NewGuid().ToString("N"));

        protected TempFolder()
        {
            Directory.CreateDirectory(Root);
        }

        /// <summary>
        /// Writes a file at a path below Root, making its folders; returns its full path.
        /// </summary>
        protected string MakeFile(string relativePath, bool readOnly = false)
        {
            string path = Path.Combine(Root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, relativePath);
            if (readOnly)
                File.SetAttributes(path, FileAttributes.ReadOnly);
            return path;
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// Records what the library reports.
    /// </summary>
    public class RecordingProgress : IProgress
    {
        public int Max = -1;
        public int Count;

        protected override void SetLabelHandler(string text) { }
        protected override void AddToLogHandler(object filter, Debug.Level level, string str) { }
        protected override void StartHandler(int min, int max, int value) { Max = max; }
        protected override void IncrementHandler(int value) { Count += value; }
        protected override void ResetHandler() { }
    }
}
