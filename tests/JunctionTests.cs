using System.IO;

using JunctionResolve;
using Public.Extensions.HardCore;
using Xunit;

namespace HardCore.Tests
{
    public class JunctionTests : TempFolder
    {
        [Fact]
        public void JunctionsAreFoundAndResolved()
        {
            MakeFile("target/sub/a.txt");
            MakeFile("other/b.txt");
            Directory.CreateDirectory(Path.Combine(Root, "src", "deep"));
            string link = Path.Combine(Root, "src", "deep", "link");
            Directory.CreateSymbolicLink(link, Path.Combine(Root, "target"));
            // A second link inside the target lets the test check that FindJunctions does not
            // report links reached through a junction.
            Directory.CreateSymbolicLink(Path.Combine(Root, "target", "nested"), Path.Combine(Root, "other"));

            // The link part of the path is replaced by its target, and the rest of the path is
            // kept.
            Assert.Equal(Path.Combine(Root, "target", "sub", "a.txt"), Junction.ResolveTargets(Path.Combine(link, "sub", "a.txt")));
            Assert.True(new PathName.Dir(link).IsJunction());
            Assert.False(new PathName.Dir(Path.Combine(Root, "src")).IsJunction());
            Assert.Equal(new[] { new PathName.Dir(link) }, new PathName.Dir(Path.Combine(Root, "src")).FindJunctions());
        }
    }
}
