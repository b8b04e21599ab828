using System;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace HardCore
{
    /// <summary>
    /// A path kept as it is given, less a trailing separator (a root keeps its own); '/' and '\'
    /// both separate, and paths compare without regard to case.
    /// </summary>
    public class PathName
    {
        private static readonly char[] Separators = { '/', '\\' };
        private string fullName;

        public PathName(string path)
        {
            int end = path.Length;
            while (end > 1 && IsSeparator(path[end - 1]) && path[end - 2] != ':')
                --end;
            fullName = path.Substring(0, end);
        }

        public string FullName { get { return fullName; } }

        public int Length { get { return fullName.Length; } }

        public Dir Parent { get { return new Dir(fullName.Substring(0, fullName.LastIndexOfAny(Separators) + 1)); } }

        /// <summary>
        /// True when dir is this path or one of the folders it lies in, by whole components.
        /// </summary>
        public bool StartsWith(Dir dir)
        {
            string start = dir.FullName;
            return fullName.StartsWith(start, StringComparison.OrdinalIgnoreCase) &&
                   (start.Length == 0 || fullName.Length == start.Length || IsSeparator(fullName[start.Length]) || IsSeparator(start[start.Length - 1]));
        }

        /// <summary>
        /// The rest of the path from startIndex on, without its leading separator, as a PathName
        /// of the same kind.
        /// </summary>
        public PathName Substring(int startIndex)
        {
            return Create(GetType(), fullName.Substring(startIndex).TrimStart(Separators));
        }

        /// <summary>
        /// Whether CreateFileList leaves this path out for an exclusion of dir in the given style.
        /// </summary>
        public bool PathMatch(Dir dir, PathMatchStyle style)
        {
            string match = dir.FullName.ToLowerInvariant();
            switch (style)
            {
                case PathMatchStyle.Full:
                    return StartsWith(dir);
                case PathMatchStyle.NameMatch:
                    string name = match.Substring(match.LastIndexOfAny(Separators) + 1);
                    return PathOrFolderMatches(true, folder => folder.Substring(folder.LastIndexOfAny(Separators) + 1) == name);
                case PathMatchStyle.RootStartsBelow:
                    match = match.TrimStart(Separators);
                    return PathOrFolderMatches(false, folder => folder.EndsWith(match, StringComparison.Ordinal));
                case PathMatchStyle.RootStartsAt:
                    return PathOrFolderMatches(true, folder => folder.EndsWith(match, StringComparison.Ordinal));
                case PathMatchStyle.RootStartsAtWithMeta:
                    return PathOrFolderMatches(true, folder => Regex.IsMatch(folder, "(?:" + dir.FullName + ")$", RegexOptions.IgnoreCase));
                default:
                    return fullName.ToLowerInvariant().Contains(match);
            }
        }

        public override string ToString()
        {
            return fullName;
        }

        public override bool Equals(object obj)
        {
            PathName other = obj as PathName;
            return other != null && string.Equals(fullName, other.fullName, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(fullName);
        }

        /// <summary>
        /// Tests the lower-cased path, when withSelf, and each folder it lies in.
        /// </summary>
        private bool PathOrFolderMatches(bool withSelf, Predicate<string> test)
        {
            string path = fullName.ToLowerInvariant();
            for (int end = withSelf ? path.Length : path.LastIndexOfAny(Separators); end > 0; end = path.LastIndexOfAny(Separators, end - 1))
            {
                if (test(path.Substring(0, end)))
                    return true;
            }
            return false;
        }

        private static bool IsSeparator(char c)
        {
            return Array.IndexOf(Separators, c) >= 0;
        }

        private static PathName Create(Type kind, string path)
        {
            return (PathName)Activator.CreateInstance(kind, path);
        }

        public class File : PathName
        {
            public File(string path) : base(path) { }
        }

        public class Dir : PathName
        {
            public Dir(string path) : base(path) { }

            public List<Dir> GetDirectories()
            {
                return new List<string>(System.IO.Directory.GetDirectories(FullName)).ConvertAll(path => new Dir(path));
            }

            public static Dir operator +(Dir left, Dir right)
            {
                return (Dir)(left + (PathName)right);
            }

            /// <summary>
            /// Joins with the machine's separator; the result is of the right-hand kind.
            /// </summary>
            public static PathName operator +(Dir left, PathName right)
            {
                string start = left.FullName.Length == 0 || IsSeparator(left.FullName[left.Length - 1]) ? left.FullName : left.FullName + Path.DirectorySeparatorChar;
                return Create(right.GetType(), start + right.FullName);
            }
        }

        public class Pattern : PathName
        {
            public Pattern(string path) : base(path) { }

            /// <summary>
            /// The folder the pattern searches: the pattern itself when it names a folder.
            /// </summary>
            public Dir Directory
            {
                get { return System.IO.Directory.Exists(FullName) ? new Dir(FullName) : Parent; }
            }
        }
    }
}
