/*
 * Replaces each junction point along a path with its target, giving the path it finally resolves
 * to.
 */
using System;
using System.Security.Permissions;
using System.IO;

namespace JunctionResolve
{
    public class Junction
    {
        public static string ResolveTargets(string path)
        {
            string root = path;
            string originalVolume = path;
            string relativePath = string.Empty;

            if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                return originalVolume;
            }
            try
            {
                // Walks from the full path toward the volume root. A junction is swapped for its
                // target, which is tested again; any other folder hands one segment from
                // originalVolume to relativePath. Example: C:\a\b\f.txt, with C:\a pointing to
                // D:\x, gives D:\x\b\f.txt. A path with invalid characters is returned unchanged,
                // and an ArgumentException ends the walk early.
                do
                {
                    if (Monitor.Core.Utilities.JunctionPoint.Exists(root))
                    {
                        originalVolume = root = Monitor.Core.Utilities.JunctionPoint.GetTarget(root);
                    }
                    else
                    {
                        root = Path.GetDirectoryName(root);
                        if (root != null)
                        {
                            relativePath = originalVolume.Substring(root.Length) + relativePath;
                            originalVolume = root;
                        }
                    }
                }
                while (root != null);
            }
            catch (ArgumentException)
            {
            }
            return originalVolume + relativePath;
        }
    }
}
