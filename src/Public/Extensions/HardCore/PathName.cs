/*
 * Extension methods on HardCore.PathName.Dir that detect junction points with the JunctionPoint
 * utility.
 */
using System.Collections.Generic;
using System.IO;

using HardCore;

namespace Public.Extensions.HardCore
{
    public static class PathName
    {
        public static bool IsJunction(this global::HardCore.PathName.Dir dir)
        {
            return Monitor.Core.Utilities.JunctionPoint.Exists(dir.FullName);
        }

        /// <summary>
        /// Returns the junctions at or below dir. A junction is returned without looking inside it,
        /// other folders are searched recursively, and a missing folder yields an empty list.
        /// BuildHelpers uses this to exclude junctions from file lists.
        /// </summary>
        public static List<global::HardCore.PathName.Dir> FindJunctions(this global::HardCore.PathName.Dir dir)
        {
            List<global::HardCore.PathName.Dir> junctions = new List<global::HardCore.PathName.Dir>();
            if (Directory.Exists(dir.FullName))
            {
                if (Monitor.Core.Utilities.JunctionPoint.Exists(dir.FullName))
                {
                    junctions.Add(dir);
                }
                else
                {
                    List<global::HardCore.PathName.Dir> subDirs = dir.GetDirectories();
                    foreach (global::HardCore.PathName.Dir subDir in subDirs)
                    {
                        junctions.AddRange(FindJunctions(subDir));
                    }
                }
            }
            return junctions;
        }
    }
}
