/*
 * Tests the backup depot through the files it leaves in a fresh temporary folder. Registering a
 * source root creates "<root>.HC.BACKUP/<name>/Recent". Backups copy or move files, folders and
 * patterns lying under a registered backup folder into Recent. The tests also cover refused roots
 * and sources, the rotation of an old Recent into Older.1, and a background cleaner that trims
 * older runs and logs what it cannot delete.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

using Xunit;

namespace HardCore.Tests
{
    public class BackupDepotTests : TempFolder
    {
        private string Src { get { return Path.Combine(Root, "src"); } }
        /// <summary>
        /// For a root "src" and depot "Test", the depot's files land in the sibling folder
        /// "src.HC.BACKUP/Test/Recent".
        /// </summary>
        private string Recent { get { return Path.Combine(Root, "src.HC.BACKUP", "Test", "Recent"); } }

        /// <summary>
        /// The root is created first because registration refuses a missing root. Tests that seed
        /// files call this after MakeFile, so registration sees them.
        /// </summary>
        private BackupDepot Register()
        {
            Directory.CreateDirectory(Src);
            BackupDepot depot = new BackupDepot("Test");
            depot.AddBackupDirectory(new PathName.Dir(Src), new PathName.Dir("keep"));
            return depot;
        }

        [Fact]
        public void CopyBacksUpFilesFoldersAndPatternsUnderTheBackupFolderOnly()
        {
            // MakeFile writes the relative path as the file's content, so a copy's text shows
            // which source it came from.
            string file = MakeFile("src/keep/a.txt");
            MakeFile("src/keep/sub/b.txt");
            MakeFile("src/keep/c.log");
            string outside = MakeFile("src/other/d.txt");
            BackupDepot depot = Register();
            Assert.True(Directory.Exists(Recent));

            RecordingProgress progress = new RecordingProgress();
            depot.Backup(new PathName.File(file), BackupAction.Copy);
            // Progress is passed only for the folder backup; the one file in sub gives the Count
            // of 1 checked below.
            depot.Backup(new PathName.Dir(Path.Combine(Src, "keep", "sub")), BackupAction.Copy, progress);
            depot.Backup(new PathName.Pattern(Path.Combine(Src, "keep", "*.log")), BackupAction.Copy);
            // This file lies under src/other, outside the registered "keep" folder; the test
            // expects no error and nothing copied.
            depot.Backup(new PathName.File(outside), BackupAction.Copy);

            Assert.Equal("src/keep/a.txt", File.ReadAllText(Path.Combine(Recent, "keep", "a.txt")));
            Assert.True(File.Exists(Path.Combine(Recent, "keep", "sub", "b.txt")));
            Assert.Equal(1, progress.Count);
            Assert.True(File.Exists(Path.Combine(Recent, "keep", "c.log")));
            Assert.False(Directory.Exists(Path.Combine(Recent, "other")));
            Assert.True(File.Exists(file));
        }

        [Fact]
        public void MoveLeavesTheSourceGoneAndRefusesAnExistingDestination()
        {
            string file = MakeFile("src/keep/a.txt");
            BackupDepot depot = Register();

            // Move takes the file away from the source, and the second move of the same relative
            // path throws because Recent/keep/a.txt already exists.
            depot.Backup(new PathName.File(file), BackupAction.Move);
            Assert.False(File.Exists(file));
            Assert.True(File.Exists(Path.Combine(Recent, "keep", "a.txt")));

            MakeFile("src/keep/a.txt");
            Assert.Throws<BackupDepot.Exception.MoveDestAlreadyExists>(() => depot.Backup(new PathName.File(file), BackupAction.Move));
        }

        [Fact]
        public void RegistrationRefusesMissingAndNestedRootsAndBackupRefusesMissingSources()
        {
            BackupDepot depot = Register();
            PathName.Dir keep = new PathName.Dir("keep");

            Assert.Throws<BackupDepot.Exception.InvalidRootDirectory>(() => depot.AddBackupDirectory(new PathName.Dir(Path.Combine(Root, "missing")), keep));
            Directory.CreateDirectory(Path.Combine(Src, "inner"));
            // A folder inside a registered root and a folder containing one are both refused as
            // overlapping.
            Assert.Throws<BackupDepot.Exception.RootDirectoryOverlap>(() => depot.AddBackupDirectory(new PathName.Dir(Path.Combine(Src, "inner")), keep));
            Assert.Throws<BackupDepot.Exception.RootDirectoryOverlap>(() => depot.AddBackupDirectory(new PathName.Dir(Root), keep));
            // "src2" starts with the same letters as "src" but is a sibling folder, so registering
            // it is accepted.
            Directory.CreateDirectory(Src + "2");
            depot.AddBackupDirectory(new PathName.Dir(Src + "2"), keep);
            Assert.True(Directory.Exists(Src + "2.HC.BACKUP"));

            Assert.Throws<BackupDepot.Exception.BackupSourceNotFound>(() => depot.Backup(new PathName.File(Path.Combine(Src, "keep", "none.txt")), BackupAction.Copy));
            Assert.Throws<BackupDepot.Exception.BackupSourceNotFound>(() => depot.Backup(new PathName.Dir(Path.Combine(Src, "none")), BackupAction.Copy));
        }

        [Fact]
        public void RegistrationRotatesRecentAndTheCleanerKeepsFiveOlderRuns()
        {
            string history = Path.Combine(Root, "src.HC.BACKUP", "Test");
            // Seven numbered runs, one run with a non-numeric suffix and a non-empty Recent are
            // seeded before registration.
            for (int index = 1; index <= 7; ++index)
                MakeFile("src.HC.BACKUP/Test/Older." + index + "/run.txt");
            MakeFile("src.HC.BACKUP/Test/Older.old/run.txt");
            MakeFile("src.HC.BACKUP/Test/Recent/run.txt");

            Register();

            // The old Recent's file now sits in Older.1, and a new, empty Recent takes its place.
            Assert.Equal("src.HC.BACKUP/Test/Recent/run.txt", File.ReadAllText(Path.Combine(history, "Older.1", "run.txt")));
            Assert.Empty(Directory.GetFileSystemEntries(Recent));
            // The cleaner runs in the background, so the test polls up to 300 times 100 ms (30 s)
            // until at most seven folders remain.
            for (int wait = 0; wait < 300 && Directory.GetDirectories(history).Length > 7; ++wait)
                Thread.Sleep(100);
            string[] left = Directory.GetDirectories(history).Select(Path.GetFileName).OrderBy(name => name).ToArray();
            // After cleaning, five numbered runs remain; Older.old and Recent are kept.
            Assert.Equal(new[] { "Older.1", "Older.2", "Older.3", "Older.4", "Older.5", "Older.old", "Recent" }, left);
        }

        [Fact]
        public void TheCleanerLogsAnOlderEntryItCannotDeleteAndTheProcessGoesOn()
        {
            // Older.6 is a file and not a folder, so the cleaner fails on it, logs the failure and
            // leaves it in place.
            string file = MakeFile("src.HC.BACKUP/Test/Older.6");
            CleanerErrorListener listener = new CleanerErrorListener(file);
            Trace.Listeners.Add(listener);
            Register();
            bool logged = listener.Logged.Wait(30000);
            // Trace.Listeners is shared by the whole process, so the listener is removed before
            // the asserts can fail.
            Trace.Listeners.Remove(listener);
            Assert.True(logged);
            Assert.True(File.Exists(file));
        }

        private class CleanerErrorListener : TraceListener
        {
            private readonly string path;
            public readonly ManualResetEventSlim Logged = new ManualResetEventSlim();
            public CleanerErrorListener(string path) { this.path = path; }
            public override void Write(string message) { }
            /// <summary>
            /// Debug.Log writes through Trace.WriteLine, so only this overload needs to look for
            /// the cleaner's error line naming the path.
            /// </summary>
            public override void WriteLine(string message)
            {
                if (message.Contains("CleanDirs -> Caught exception") && message.Contains(path))
                    Logged.Set();
            }
        }

        [Fact]
        public void RegistrationReplacesAnEmptyRecent()
        {
            Directory.CreateDirectory(Recent);
            Register();
            Assert.True(Directory.Exists(Recent));
            // An empty Recent is kept as it is and is not rotated into Older.1.
            Assert.False(Directory.Exists(Path.Combine(Root, "src.HC.BACKUP", "Test", "Older.1")));
        }
    }
}
