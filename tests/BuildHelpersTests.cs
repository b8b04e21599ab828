/*
 * Tests CreateFileList's search flags, its handling of junctions and its caller exclusions on a
 * fixed tree of five files, one of them read-only. It also tests that ExecuteCommandSync falls
 * back to error output and does not stall on it. Expected paths use '/', as the shell commands
 * assume a Unix-like system.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Xunit;

namespace HardCore.Tests
{
    public class BuildHelpersTests : TempFolder
    {
        private string[] List(string pattern, FileSearch fileSearch, List<ExcludeDirData> exclusions = null)
        {
            List<PathName> found = BuildHelpers.CreateFileList(Path.Combine(Root, pattern), fileSearch, exclusions ?? new List<ExcludeDirData>());
            // Results are cut to paths relative to Root and sorted, so the comparison does not
            // depend on listing order.
            return found.Select(path => path.FullName.Substring(Root.Length + 1)).OrderBy(path => path).ToArray();
        }

        public BuildHelpersTests()
        {
            MakeFile("src/a.txt");
            MakeFile("src/ro.txt", true);
            MakeFile("src/sub/b.txt");
            MakeFile("src/sub/deep/c.txt");
            MakeFile("src/d.log");
        }

        [Fact]
        public void CreateFileListFiltersByDepthKindAndAttributes()
        {
            // A "*.txt" pattern searches below its folder by default and lists files only, so
            // d.log and the folders are absent.
            Assert.Equal(new[] { "src/a.txt", "src/ro.txt", "src/sub/b.txt", "src/sub/deep/c.txt" }, List("src/*.txt", FileSearch.Default));
            Assert.Equal(new[] { "src/a.txt", "src/d.log", "src/ro.txt", "src/sub", "src/sub/b.txt", "src/sub/deep", "src/sub/deep/c.txt" }, List("src", FileSearch.DirectoriesIncluded));
            // RecursiveOff stops at the first level, but the folder sub itself still appears with
            // DirectoriesIncluded.
            Assert.Equal(new[] { "src/a.txt", "src/d.log", "src/ro.txt", "src/sub" }, List("src", FileSearch.RecursiveOff | FileSearch.DirectoriesIncluded));
            Assert.Equal(new[] { "src/ro.txt" }, List("src/*.txt", FileSearch.AttribReadOnly));
            Assert.Equal(new[] { "src/a.txt", "src/sub/b.txt", "src/sub/deep/c.txt" }, List("src/*.txt", FileSearch.AttribWriteable));
            Assert.Empty(List("src/*.none", FileSearch.Default));
        }

        [Fact]
        public void CreateFileListLeavesOutJunctionsAndExcludedFolders()
        {
            MakeFile("elsewhere/sub/e.txt");
            MakeFile("src/sub/link/f.txt");
            Directory.CreateSymbolicLink(Path.Combine(Root, "src", "link"), Path.Combine(Root, "elsewhere"));
            // By default the search follows the link, reaching e.txt through src/link.
            Assert.Contains("src/link/sub/e.txt", List("src/*.txt", FileSearch.Default));

            // MetaFilesCoupled is static and shared by every test, hence the reset right after.
            // With it off, the test expects the plain folder src/sub/link to be dropped along with
            // the junction src/link; with it on, only the junction goes.
            BuildHelpers.MetaFilesCoupled = false;
            string[] byName = List("src/*.txt", FileSearch.JunctionsNone);
            BuildHelpers.MetaFilesCoupled = true;
            Assert.Equal(new[] { "src/a.txt", "src/ro.txt", "src/sub/b.txt", "src/sub/deep/c.txt" }, byName);
            Assert.Equal(new[] { "src/a.txt", "src/ro.txt", "src/sub/b.txt", "src/sub/deep/c.txt", "src/sub/link/f.txt" }, List("src/*.txt", FileSearch.JunctionsNone));

            // NameMatch compares the last folder name without regard to case, so "DEEP" drops
            // src/sub/deep and everything below it.
            List<ExcludeDirData> exclusions = new List<ExcludeDirData> { new ExcludeDirData(new PathName.Dir("DEEP"), PathMatchStyle.NameMatch) };
            Assert.Equal(new[] { "src/a.txt", "src/ro.txt", "src/sub/b.txt", "src/sub/link/f.txt" }, List("src/*.txt", FileSearch.JunctionsNone, exclusions));
        }

        [Theory]
        [InlineData("sub/DEEP", PathMatchStyle.RootStartsAt)]
        [InlineData("s.b/d[e]+p", PathMatchStyle.RootStartsAtWithMeta)]
        [InlineData("/Deep/", PathMatchStyle.AnySubstring)]
        public void CreateFileListLeavesOutCallerExclusionsInEachStyle(string dir, PathMatchStyle style)
        {
            List<ExcludeDirData> exclusions = new List<ExcludeDirData> { new ExcludeDirData(new PathName.Dir(dir), style) };
            Assert.Equal(new[] { "src/a.txt", "src/ro.txt", "src/sub/b.txt" }, List("src/*.txt", FileSearch.Default, exclusions));
        }

        [Fact]
        public void ExecuteCommandSyncReturnsOutputElseErrorsWithoutBlocking()
        {
            Assert.Equal("hello", BuildHelpers.ExecuteCommandSync("echo hello").Trim());
            Assert.Equal("oops", BuildHelpers.ExecuteCommandSync("echo oops 1>&2").Trim());
            // The 200000 bytes written to standard error exceed what a pipe usually buffers, so
            // "done" is returned only if error output is drained while the command runs.
            Assert.Equal("done", BuildHelpers.ExecuteCommandSync("head -c 200000 /dev/zero 1>&2 && echo done").Trim());
        }
    }
}
