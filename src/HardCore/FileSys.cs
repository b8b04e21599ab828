/*
 * Copies and deletes folder trees and finds files held open by others. The copy and delete
 * routines clear read-only attributes before overwriting or deleting a file, and they walk
 * subfolders by calling themselves. An optional IProgress is started once by the outermost call
 * with the tree's file count, since nested calls see it already started, and is then incremented
 * for each file handled. Failures use the nested Exception types and are logged before being
 * thrown.
 */
using System;
using System.IO;

using HardCore.Base;

namespace HardCore
{
    public class FileSys
    {
        public class Exception : System.ApplicationException
        {
            public Exception(string message) : base(message) { }
            public Exception(string message, System.Exception inner) : base(message, inner) { }

            public class DirectoryNotFound : Exception
            {
                public DirectoryNotFound(string message) : base(message) { }
                public DirectoryNotFound(string message, System.Exception inner) : base(message, inner) { }
            }

            public class DirectoryAlreadyExists : Exception
            {
                public DirectoryAlreadyExists(string message) : base(message) { }
                public DirectoryAlreadyExists(string message, System.Exception inner) : base(message, inner) { }
            }
        }

        /// <summary>
        /// Flags for CopyDirectory; Default copies recursively and refuses an existing target
        /// folder.
        /// </summary>
        [Flags]
        public enum CopyParam : int
        {
            Default = 0x00,
            RecursiveOff = 0x01,
            OverwriteExisting = 0x02
        };

        /// <summary>
        /// Copies sourceFile over targetFile, always replacing an existing file. createDirectory
        /// makes the target's folder first, and overwriteReadOnly clears the target's attributes so
        /// a read-only target can be replaced.
        /// </summary>
        public static void CopyFile(string sourceFile, string targetFile, bool createDirectory, bool overwriteReadOnly)
        {
            if (createDirectory)
            {
                // Cuts at the last slash or backslash; a bare file name has no folder to make.
                string directory = targetFile.Substring(0, Math.Max(0, targetFile.LastIndexOfAny("/\\".ToCharArray())));
                // Example: out\sub\a.txt gives out\sub, while a.txt has no separator, so the index
                // -1 is clamped to 0 and the result is empty.
                if (directory.Length > 0 && !Directory.Exists(directory))
                    Directory.CreateDirectory(directory);
            }
            if (overwriteReadOnly && File.Exists(targetFile))
                File.SetAttributes(targetFile, FileAttributes.Normal);
            File.Copy(sourceFile, targetFile, true);
        }

        public static void CopyDirectory(string sourceDir, string targetDir)
        {
            CopyDirectory(sourceDir, targetDir, CopyParam.Default, null);
        }

        public static void CopyDirectory(string sourceDir, string targetDir, CopyParam copyParam)
        {
            CopyDirectory(sourceDir, targetDir, copyParam, null);
        }

        public static void CopyDirectory(string sourceDir, string targetDir, IProgress progress)
        {
            CopyDirectory(sourceDir, targetDir, CopyParam.Default, progress);
        }

        /// <summary>
        /// Copies the files of sourceDir into targetDir, then each subfolder unless RecursiveOff is
        /// set, passing the same flags and progress down. The source must exist. An existing target
        /// throws DirectoryAlreadyExists unless OverwriteExisting is set; then files are copied
        /// into it and same-named ones replaced, while files found only in the target stay.
        /// </summary>
        public static void CopyDirectory(string sourceDir, string targetDir, CopyParam copyParam, IProgress progress)
        {
            Debug.Log(Channel.FileSys, Debug.Level.Debug, "HardCore.FileSys.CopyDirectory -> " + sourceDir + " to " + targetDir);
            bool recursive = !((copyParam & CopyParam.RecursiveOff) == CopyParam.RecursiveOff);
            bool overwriteExisting = ((copyParam & CopyParam.OverwriteExisting) == CopyParam.OverwriteExisting);

            // Verify the source and target directories
            if (!Directory.Exists(sourceDir))
            {
                Exception e = new Exception.DirectoryNotFound("HardCore.FileSys.CopyDirectory -> Invalid source directory " + sourceDir);
                Debug.Log(Channel.FileSys, Debug.Level.Error, e.Message);
                throw e;
            }
            if (Directory.Exists(targetDir))
            {
                if (!overwriteExisting)
                {
                    Exception e = new Exception.DirectoryAlreadyExists("HardCore.FileSys.CopyDirectory -> Target directory " + targetDir + " already exists");
                    Debug.Log(Channel.FileSys, Debug.Level.Error, e.Message);
                    throw e;
                }
            }
            else
            {
                Directory.CreateDirectory(targetDir);
            }

            // Copy files
            DirectoryInfo sourceDirInfo = new DirectoryInfo(sourceDir);
            DirectoryInfo targetDirInfo = new DirectoryInfo(targetDir);
            if (progress != null && !progress.Started)
            {
                // With recursion on the count covers every file in the tree; with RecursiveOff
                // only this folder's files are counted.
                int fileCount = sourceDirInfo.GetFiles("*.*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).Length;
                progress.Start(fileCount);
            }
            foreach (FileInfo fileInfo in sourceDirInfo.GetFiles())
            {
                // Paths are joined with the machine's separator.
                string targetPath = targetDirInfo.FullName + Path.DirectorySeparatorChar + fileInfo.Name;
                Debug.Log(Channel.FileSys, Debug.Level.Debug, "HardCore.FileSys.CopyDirectory -> " + fileInfo.FullName + " to " + targetPath);
                // The target's read-only attribute is cleared first, so replacing it under
                // OverwriteExisting does not fail on that attribute.
                CopyFile(fileInfo.FullName, targetPath, false, true);
                if (progress != null)
                    progress.Increment();
            }

            // Copy sub directories
            if (recursive)
                foreach (DirectoryInfo subDirInfo in sourceDirInfo.GetDirectories())
                    CopyDirectory(subDirInfo.FullName, targetDirInfo.FullName + Path.DirectorySeparatorChar + subDirInfo.Name, copyParam, progress);
        }

        public static void ForceDeleteDirectory(string directory)
        {
            ForceDeleteDirectory(directory, null);
        }

        /// <summary>
        /// Empties the tree bottom-up: subfolders first, then this folder's files, then the folder
        /// itself, because Directory.Delete without the recursive flag only removes an empty
        /// folder. Each file's attributes are reset to Normal so read-only files can be deleted. A
        /// missing folder throws DirectoryNotFound.
        /// </summary>
        public static void ForceDeleteDirectory(string directory, IProgress progress)
        {
            if (!Directory.Exists(directory))
            {
                Exception e = new Exception.DirectoryNotFound("HardCore.FileSys.ForceDeleteDirectory -> Invalid directory " + directory);
                Debug.Log(Channel.FileSys, Debug.Level.Error, e.Message);
                throw e;
            }

            DirectoryInfo directoryInfo = new DirectoryInfo(directory);
            if (progress != null && !progress.Started)
            {
                int fileCount = directoryInfo.GetFiles("*.*", SearchOption.AllDirectories).Length;
                progress.Start(fileCount);
            }

            // Delete sub-directories
            foreach (DirectoryInfo subDirectoryInfo in directoryInfo.GetDirectories())
            {
                ForceDeleteDirectory(subDirectoryInfo.FullName, progress);
            }

            // Delete files
            Debug.Log(Channel.FileSys, Debug.Level.Debug, "HardCore.FileSys.ForceDeleteDirectory -> Deleting " + directory);
            foreach (FileInfo fileInfo in directoryInfo.GetFiles())
            {
                File.SetAttributes(fileInfo.FullName, FileAttributes.Normal);
                File.Delete(fileInfo.FullName);
                if (progress != null)
                    progress.Increment();
            }

            // Delete directory
            Directory.Delete(directory);
        }

        /// <summary>
        /// Copies source over dest, clearing dest's attributes first so a read-only dest is
        /// replaced.
        /// </summary>
        public static void ForceCopyFile(string source, string dest)
        {
            if (File.Exists(dest))
                File.SetAttributes(dest, FileAttributes.Normal);
            Debug.Log(Channel.FileSys, Debug.Level.Debug, "HardCore.FileSys.ForceCopyFile -> Copying: " + source + " to " + dest);
            File.Copy(source, dest, true);
        }

        /// <summary>
        /// Returns the first file under directory that cannot be opened for reading with no
        /// sharing, checking this folder's files before descending into subfolders in order, or
        /// null when every file opens. An IOException from the open is taken to mean the file is in
        /// use; other exceptions propagate. A missing folder throws DirectoryNotFound.
        /// </summary>
        public static string FindLockedFile(string directory)
        {
            if (!Directory.Exists(directory))
            {
                Exception e = new Exception.DirectoryNotFound("HardCore.FileSys.FindLockedFile -> Invalid directory " + directory);
                Debug.Log(Channel.FileSys, Debug.Level.Error, e.Message);
                throw e;
            }

            DirectoryInfo directoryInfo = new DirectoryInfo(directory);

            // Check files
            foreach (FileInfo fileInfo in directoryInfo.GetFiles())
            {
                string filePath = fileInfo.FullName;
                Debug.Log(Channel.FileSys, Debug.Level.Debug, "HardCore.FileSys.FindLockedFile -> Testing " + filePath);
                try
                {
                    FileStream fileStream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.None);
                    fileStream.Close();
                }
                catch (IOException)
                {
                    return filePath;
                }
            }

            // Check sub-directories
            foreach (DirectoryInfo subDirectoryInfo in directoryInfo.GetDirectories())
            {
                string filePath;
                Debug.Log(Channel.FileSys, Debug.Level.Debug, "HardCore.FileSys.FindLockedFile -> Testing sub-directory " + subDirectoryInfo.FullName);
                if ((filePath = FindLockedFile(subDirectoryInfo.FullName)) != null)
                    return filePath;
            }

            return null;
        }
    }
}
