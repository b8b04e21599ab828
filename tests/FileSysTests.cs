/*
 * Tests FileSys copying and deleting on real files under a temporary folder. Each test checks the
 * visible result, the progress totals reported per file, and the typed exception for a refused
 * case.
 */
using System.IO;

using Xunit;

namespace HardCore.Tests
{
    public class FileSysTests : TempFolder
    {
        [Fact]
        public void CopyDirectoryCopiesTheTreeMergesAndStopsAtOneLevel()
        {
            MakeFile("from/a.txt");
            MakeFile("from/sub/b.txt");
            MakeFile("from/sub/deep/c.txt");
            string from = Path.Combine(Root, "from");
            string to = Path.Combine(Root, "to");
            RecordingProgress progress = new RecordingProgress();

            FileSys.CopyDirectory(from, to, progress);
            Assert.Equal("from/sub/deep/c.txt", File.ReadAllText(Path.Combine(to, "sub", "deep", "c.txt")));
            // Progress is started with the number of files, three here, and stepped once per
            // copied file.
            Assert.Equal(3, progress.Max);
            Assert.Equal(3, progress.Count);

            // Copying onto an existing folder is refused unless OverwriteExisting is given, and
            // that option replaces even a read-only target file.
            Assert.Throws<FileSys.Exception.DirectoryAlreadyExists>(() => FileSys.CopyDirectory(from, to));
            MakeFile("to/a.txt", true);
            FileSys.CopyDirectory(from, to, FileSys.CopyParam.OverwriteExisting);
            Assert.Equal("from/a.txt", File.ReadAllText(Path.Combine(to, "a.txt")));

            string flat = Path.Combine(Root, "flat");
            FileSys.CopyDirectory(from, flat, FileSys.CopyParam.RecursiveOff);
            // RecursiveOff copies the top-level files only, so sub is not created.
            Assert.Equal(new[] { Path.Combine(flat, "a.txt") }, Directory.GetFileSystemEntries(flat));
        }

        [Fact]
        public void ForceDeleteDirectoryRemovesReadOnlyFilesAndRefusesAMissingFolder()
        {
            MakeFile("gone/a.txt", true);
            MakeFile("gone/sub/b.txt", true);
            RecordingProgress progress = new RecordingProgress();

            FileSys.ForceDeleteDirectory(Path.Combine(Root, "gone"), progress);
            Assert.False(Directory.Exists(Path.Combine(Root, "gone")));
            Assert.Equal(2, progress.Max);
            Assert.Equal(2, progress.Count);
            // A folder that is already gone is reported as DirectoryNotFound rather than being
            // ignored.
            Assert.Throws<FileSys.Exception.DirectoryNotFound>(() => FileSys.ForceDeleteDirectory(Path.Combine(Root, "gone")));
        }

        [Fact]
        public void CopyFileMakesTheFolderAndForceCopyFileReplacesAReadOnlyTarget()
        {
            string source = MakeFile("a.txt");
            string target = Path.Combine(Root, "new", "folder", "a.txt");
            // The folders "new/folder" do not exist beforehand; CopyFile creates them.
            FileSys.CopyFile(source, target, true, false);
            Assert.Equal("a.txt", File.ReadAllText(target));

            string readOnly = MakeFile("ro.txt", true);
            FileSys.ForceCopyFile(source, readOnly);
            Assert.Equal("a.txt", File.ReadAllText(readOnly));
        }

        [Fact]
        public void FindLockedFileFindsAFileHeldOpen()
        {
            MakeFile("tree/a.txt");
            string held = MakeFile("tree/sub/b.txt");
            string tree = Path.Combine(Root, "tree");
            Assert.Null(FileSys.FindLockedFile(tree));
            // Another handle opened with FileShare.Read blocks writing, so the held file counts as
            // locked and its full path is returned.
            using (new FileStream(held, FileMode.Open, FileAccess.Read, FileShare.Read))
                Assert.Equal(held, FileSys.FindLockedFile(tree));
        }
    }
}
