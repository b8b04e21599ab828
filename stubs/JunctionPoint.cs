// Stand-in for the outside NTFS junction class that Windows builds use; no registry serves it.
// Here a junction is a symbolic link to a folder.
using System.IO;

namespace Monitor.Core.Utilities
{
    public static class JunctionPoint
    {
        /// <summary>
        /// True only for a symbolic link to a folder.
        /// </summary>
        public static bool Exists(string path)
        {
            DirectoryInfo info = new DirectoryInfo(path);
            return info.Exists && info.LinkTarget != null;
        }

        /// <summary>
        /// The full path that the link points to.
        /// </summary>
        public static string GetTarget(string path)
        {
            DirectoryInfo info = new DirectoryInfo(path);
            return Path.GetFullPath(info.LinkTarget, info.Parent.FullName);
        }
    }
}
