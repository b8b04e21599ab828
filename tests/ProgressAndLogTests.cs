/*
 * Tests that a copy starts a progress object only when it has not yet been started, and that a new
 * label clears the started flag. It also tests that Debug.Log lines reach trace listeners with
 * their channel and level.
 */
using System.Diagnostics;
using System.IO;

using HardCore.Base;
using Xunit;

namespace HardCore.Tests
{
    public class ProgressAndLogTests : TempFolder
    {
        [Fact]
        public void ANewLabelLetsTheNextCopyStartAgain()
        {
            MakeFile("from/a.txt");
            string from = Path.Combine(Root, "from");
            IProgress none = new IProgress.Null();
            FileSys.CopyDirectory(from, Path.Combine(Root, "none"), none);
            // Even the Null progress records that it was started.
            Assert.True(none.Started);

            RecordingProgress progress = new RecordingProgress();
            progress.Start(7);
            FileSys.CopyDirectory(from, Path.Combine(Root, "first"), progress);
            // The copy does not restart progress the caller already started, so Max stays at 7.
            Assert.Equal(7, progress.Max);
            progress.SetLabel("second");
            // SetLabel clears Started, so the next copy starts afresh with its own file count of
            // 1.
            Assert.False(progress.Started);
            FileSys.CopyDirectory(from, Path.Combine(Root, "second"), progress);
            Assert.Equal(1, progress.Max);
        }

        [Fact]
        public void LogWritesTheChannelAndLevelToTraceListeners()
        {
            StringWriter written = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(written);
            Trace.Listeners.Add(listener);
            Debug.Log(Channel.BackupDepot, Debug.Level.Error, "log test line");
            // Without a level, Log writes at Level.Debug.
            Debug.Log(Channel.FileSys, "log test default");
            Trace.Listeners.Remove(listener);
            // The listener is flushed before its StringWriter is read, so no written text is left
            // behind in a buffer.
            listener.Flush();
            Assert.Contains("[BackupDepot] Error: log test line", written.ToString());
            Assert.Contains("[FileSys] Debug: log test default", written.ToString());
        }
    }
}
