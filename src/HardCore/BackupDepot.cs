/*
 * Keeps backup copies of files and folders in a per-process history beside each registered source
 * root. AddBackupDirectory registers a source root and a relative folder under it. It prepares a
 * Recent folder inside a backup base named by appending .HC.BACKUP to the root's full name, with a
 * process-named folder below it, rotates the previous Recent into numbered Older. folders, and
 * starts a background HistoryCleaner that deletes the oldest ones. Backup expands its argument
 * into paths, maps each through FindBackup to the same relative place under Recent, and copies or
 * moves it there. A path is backed up only once a matching root and folder have been registered,
 * and the finalizer waits for every cleaner thread.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;

using HardCore;
using HardCore.Base;

namespace HardCore
{
    public class BackupDepot
    {
        /// <summary>
        /// Base of every depot error; the nested types derive from it, so one catch of
        /// BackupDepot.Exception, as in CleanDirs, covers them all.
        /// </summary>
        public class Exception : System.ApplicationException
        {
            public Exception(string message) : base(message) { }
            public Exception(string message, System.Exception inner) : base(message, inner) { }

            public class InvalidRootDirectory : Exception
            {
                public InvalidRootDirectory(string message) : base(message) { }
                public InvalidRootDirectory(string message, System.Exception inner) : base(message, inner) { }
            }

            public class RootDirectoryOverlap : Exception
            {
                public RootDirectoryOverlap(string message) : base(message) { }
                public RootDirectoryOverlap(string message, System.Exception inner) : base(message, inner) { }
            }

            public class BackupDirectoriesLocked : Exception
            {
                public BackupDirectoriesLocked(string message) : base(message) { }
                public BackupDirectoriesLocked(string message, System.Exception inner) : base(message, inner) { }
            }

            public class BackupSourceNotFound : Exception
            {
                public BackupSourceNotFound(string message) : base(message) { }
                public BackupSourceNotFound(string message, System.Exception inner) : base(message, inner) { }
            }

            /// <summary>
            /// Carries the path found to be locked: Backup passes the first file inside a moved
            /// folder that cannot be opened exclusively, or the moved file or folder itself when no
            /// such file is found.
            /// </summary>
            public class BackupSourceLocked : Exception
            {
                PathName pathname;
                public BackupSourceLocked(PathName pathname, string message) : this(pathname, message, null) { }
                public BackupSourceLocked(PathName pathname, string message, System.Exception inner) : base(message, inner) { this.pathname = pathname; }
                public PathName Pathname { get { return pathname; } }
            }

            /// <summary>
            /// Backup raises this for any IOException from a move, keeping that exception as the
            /// inner one.
            /// </summary>
            public class MoveDestAlreadyExists : Exception
            {
                public MoveDestAlreadyExists(string message) : base(message) { }
                public MoveDestAlreadyExists(string message, System.Exception inner) : base(message, inner) { }
            }
        }

        /// <summary>
        /// Links one source root with its Recent destination and with the folders, relative to that
        /// root, whose contents are backed up; several relative folders can share one root.
        /// </summary>
        private class BackupRoot
        {
            private PathName.Dir sourceRoot;
            private PathName.Dir destRoot;
            private List<PathName.Dir> backupDirs = new List<PathName.Dir>();

            public BackupRoot(PathName.Dir sourceRoot, PathName.Dir destRoot, PathName.Dir relativeBackupDir)
            {
                this.sourceRoot = sourceRoot;
                this.destRoot = destRoot;
                AddBackupDir(relativeBackupDir);
            }

            public void AddBackupDir(PathName.Dir rootToDir)
            {
                backupDirs.Add(rootToDir);
            }

            /// <summary>
            /// Takes a path already relative to the source root and returns the same relative path
            /// under destRoot when it starts with any registered folder, so the backup mirrors the
            /// source layout; returns null when no folder matches. Example: with Data registered,
            /// Data\a.txt maps to Recent plus Data\a.txt, while Logs\b.txt gives null.
            /// </summary>
            public PathName FindBackup(PathName rootToName)
            {
                foreach (PathName.Dir backupDir in backupDirs)
                {
                    if (rootToName.StartsWith(backupDir))
                        return destRoot + rootToName;
                }
                return null;
            }

            public PathName.Dir SourceRoot { get { return sourceRoot; } }
        }

        /// <summary>
        /// Deletes old numbered history folders on its own thread, which the constructor starts at
        /// below-normal priority so the work yields to the caller; WaitOn is the way to wait for it
        /// to end.
        /// </summary>
        private class HistoryCleaner
        {
            private PathName.Dir historyRoot;
            private int minDeleteIndex;
            private Thread cleanerThread;

            public HistoryCleaner(PathName.Dir backupRoot, int minDeleteIndex)
            {
                this.historyRoot = backupRoot + new PathName.Dir(HistoryString);
                this.minDeleteIndex = minDeleteIndex;
                cleanerThread = new Thread(CleanDirs);
                cleanerThread.Priority = ThreadPriority.BelowNormal;
                cleanerThread.Start();
            }

            /// <summary>
            /// Raises the priority so the remaining deletion finishes sooner, then blocks until the
            /// thread ends. Setting the priority of a thread that has already ended throws
            /// ThreadStateException, which is only logged; an abort of the waiting thread during
            /// Join is logged and cancelled with ResetAbort so the caller carries on.
            /// </summary>
            public void WaitOn()
            {
                try
                {
                    cleanerThread.Priority = ThreadPriority.AboveNormal;
                }
                catch (ThreadStateException exception)
                {
                    Debug.Log(Channel.BackupDepot, Debug.Level.Debug, "HardCore.BackupDepot.HistoryCleaner.WaitOn -> Thread is dead; priority could not be set: " + exception.Message);
                }
                try
                {
                    cleanerThread.Join();
                }
                catch (ThreadAbortException exception)
                {
                    Debug.Log(Channel.BackupDepot, Debug.Level.Error, "HardCore.BackupDepot.HistoryCleaner.WaitOn -> Thread was aborted: " + exception.Message);
                    Thread.ResetAbort();
                }
            }

            /// <summary>
            /// Thread body: lists the entries that start with the history prefix and force-deletes
            /// each one whose numeric suffix reaches minDeleteIndex.
            /// </summary>
            private void CleanDirs()
            {
                try
                {
                    Debug.Log(Channel.BackupDepot, Debug.Level.Debug, "HardCore.BackupDepot.HistoryCleaner.CleanDirs -> Clean from " + historyRoot + " starting at " + minDeleteIndex);
                    // RecursiveOff with both attribute flags and DirectoriesIncluded lists every
                    // Older.* folder at this level, whatever its read-only state.
                    List<PathName> histories = BuildHelpers.CreateFileList(historyRoot.FullName + "*",
                                                                           FileSearch.AttribReadOnly | FileSearch.RecursiveOff | FileSearch.AttribWriteable | FileSearch.DirectoriesIncluded);
                    foreach (PathName history in histories)
                    {
                        // Keeps only entries whose full path begins with the history prefix,
                        // ignoring case, so the suffix parsed below is the text after that prefix.
                        if (history.FullName.StartsWith(historyRoot.FullName, StringComparison.OrdinalIgnoreCase))
                        {
                            // An entry whose suffix after "Older." is not a number is left alone.
                            // With a minimum of HistorySize + 1 = 6, Older.1 to Older.5 are kept
                            // and Older.6 and up are deleted.
                            int index;
                            if (int.TryParse(history.FullName.Substring(historyRoot.Length), out index) && index >= minDeleteIndex)
                            {
                                Debug.Log(Channel.BackupDepot, Debug.Level.Debug, "HardCore.BackupDepot.HistoryCleaner.CleanDirs -> Deleting " + history.FullName);
                                FileSys.ForceDeleteDirectory(history.FullName);
                            }
                        }
                    }
                }
                // Nothing may escape this thread: an entry that cannot be deleted, such as one in
                // use or a file, ends the cleanup and is only logged.
                catch (System.Exception exception) when (exception is HardCore.BackupDepot.Exception || exception is FileSys.Exception ||
                                                         exception is IOException || exception is UnauthorizedAccessException)
                {
                    Debug.Log(Channel.BackupDepot, Debug.Level.Error, "HardCore.BackupDepot.HistoryCleaner.CleanDirs -> Caught exception: " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Names the per-process folder under each backup base, so different processes keep
        /// separate Recent and Older. histories.
        /// </summary>
        private string processName;
        /// <summary>
        /// One entry per registered source root; AddBackupDirectory keeps these roots from nesting
        /// inside each other.
        /// </summary>
        private List<BackupRoot> backupRoots = new List<BackupRoot>();
        /// <summary>
        /// One cleaner for each root added; the finalizer joins them all.
        /// </summary>
        private List<HistoryCleaner> historyCleaners = new List<HistoryCleaner>();
        /// <summary>
        /// Prefix of the history folders, numbered from 1 for the newest; HistorySize of them are
        /// kept.
        /// </summary>
        private const string HistoryString = "Older.";
        private const int HistorySize = 5;

        public BackupDepot(string processName)
        {
            this.processName = processName;
        }

        /// <summary>
        /// Joins each cleaner thread so no deletion is still running when the depot is finalized.
        /// </summary>
        ~BackupDepot()
        {
            foreach (HistoryCleaner historyCleaner in historyCleaners)
            {
                historyCleaner.WaitOn();
            }
        }

        /// <summary>
        /// Registers relativeBackupDir under sourceRoot, which must exist. If the root is already
        /// registered, only the folder is added and nothing on disk changes. A root that contains
        /// or lies inside a registered one is refused, so each path maps to at most one root.
        /// Otherwise the backup folders are prepared and the old Recent rotated, and the root is
        /// registered only after that succeeds.
        /// </summary>
        public void AddBackupDirectory(PathName.Dir sourceRoot, PathName.Dir relativeBackupDir)
        {
            if (!Directory.Exists(sourceRoot.FullName))
            {
                throw new Exception.InvalidRootDirectory("Invalid backup source directory: " + sourceRoot);
            }
            foreach (BackupRoot backupRoot in backupRoots)
            {
                // Equality is checked first, so registering the same root again adds a folder
                // instead of reaching the overlap checks.
                if (backupRoot.SourceRoot.Equals(sourceRoot))
                {
                    backupRoot.AddBackupDir(relativeBackupDir);
                    Debug.Log(Channel.BackupDepot, Debug.Level.Debug, "Add backup dir " + relativeBackupDir + " for existing root " + backupRoot.SourceRoot);
                    return;
                }
                if (backupRoot.SourceRoot.StartsWith(sourceRoot))
                {
                    throw new Exception.RootDirectoryOverlap("New source root " + sourceRoot + " is a parent of existing source root " + backupRoot.SourceRoot);
                }
                if (sourceRoot.StartsWith(backupRoot.SourceRoot))
                {
                    throw new Exception.RootDirectoryOverlap("Existing source root " + backupRoot.SourceRoot + " is a parent of new source root " + sourceRoot);
                }
            }
            try
            {
                // Both the backup base and the process folder below it are created only when
                // missing, so later calls reuse them.
                PathName.Dir dir = new PathName.Dir(sourceRoot.FullName + ".HC.BACKUP");
                if (!Directory.Exists(dir.FullName))
                    Directory.CreateDirectory(dir.FullName);
                dir = dir + new PathName.Dir(processName);
                if (!Directory.Exists(dir.FullName))
                    Directory.CreateDirectory(dir.FullName);
                Debug.Log(Channel.BackupDepot, Debug.Level.Debug, "Creating backup root " + dir + " for new root " + sourceRoot + " and dir " + relativeBackupDir);
                PathName.Dir recentRoot = dir + new PathName.Dir("Recent");
                // A Recent folder left from an earlier run is rotated into history only if it
                // holds at least one file in any subfolder; one with no files is deleted instead.
                if (Directory.Exists(recentRoot.FullName))
                {
                    string[] buildFiles = Directory.GetFiles(recentRoot.FullName, "*.*", System.IO.SearchOption.AllDirectories);
                    if (buildFiles.Length > 0)
                    {
                        // Finds the first missing Older. number, then moves from the highest down
                        // so each target name is already free. Example: with Older.1 and Older.2
                        // present the search stops at 3, then Older.2 moves to Older.3, Older.1 to
                        // Older.2 and Recent, index 0, to Older.1. A gap stops the search, so with
                        // Older.1 and Older.3 only Older.1 and Recent shift.
                        int lastBuildDirIndex = 1;
                        while (Directory.Exists((dir + new PathName.Dir(HistoryString + lastBuildDirIndex)).FullName))
                            ++lastBuildDirIndex;

                        for (int buildDirIndex = lastBuildDirIndex - 1; buildDirIndex >= 0; --buildDirIndex)
                        {
                            PathName.Dir oldPath = dir + new PathName.Dir(buildDirIndex > 0 ? HistoryString + buildDirIndex : "Recent");
                            PathName.Dir newPath = dir + new PathName.Dir(HistoryString + (buildDirIndex + 1));
                            Debug.Log(Channel.BackupDepot, Debug.Level.Debug, "Shifting backup directory for " + dir + " :: " + buildDirIndex + " -> " + (buildDirIndex + 1));
                            Directory.Move(oldPath.FullName, newPath.FullName);
                        }
                    }
                    else
                    {
                        FileSys.ForceDeleteDirectory(recentRoot.FullName);
                    }
                }
                Debug.Log(Channel.BackupDepot, Debug.Level.Debug, "Creating backup dest root " + recentRoot);
                // A fresh, empty Recent receives this session's backups.
                Directory.CreateDirectory(recentRoot.FullName);
                // Registered only at this point, so a call that throws leaves no root behind.
                backupRoots.Add(new BackupRoot(sourceRoot, recentRoot, relativeBackupDir));
                // Started after the shift, so the cleaner sees the new numbers and removes
                // whatever now lies past the kept HistorySize folders.
                historyCleaners.Add(new HistoryCleaner(dir, HistorySize + 1));
            }
            catch (UnauthorizedAccessException exception)
            {
                // Access failures while creating, moving or deleting backup folders are wrapped
                // here; moves already made before the failure stay in place.
                throw new Exception.BackupDirectoriesLocked("Failed to move backup directories for " + sourceRoot + "\n" + exception.ToString(), exception);
            }
        }

        public void Backup(PathName pathname, BackupAction backupAction)
        {
            Backup(pathname, backupAction, null);
        }

        /// <summary>
        /// A file or folder must exist or BackupSourceNotFound is thrown, while a pattern is
        /// expanded by CreateFileList with default search and may yield nothing. Each path is then
        /// mapped through FindBackup and copied or moved; paths with no mapping are logged and
        /// skipped. progress is passed on only to folder copies.
        /// </summary>
        public void Backup(PathName pathname, BackupAction backupAction, IProgress progress)
        {
            List<PathName> pathnames = new List<PathName>();
            if (pathname is PathName.File)
            {
                if (System.IO.File.Exists(pathname.FullName))
                {
                    pathnames.Add(pathname);
                }
                else
                {
                    throw new Exception.BackupSourceNotFound("HardCore.BackupDepot.Backup -> File not found: " + pathname);
                }
            }
            else if (pathname is PathName.Dir)
            {
                if (Directory.Exists(pathname.FullName))
                {
                    pathnames.Add(pathname);
                }
                else
                {
                    throw new Exception.BackupSourceNotFound("HardCore.BackupDepot.Backup -> Directory not found: " + pathname);
                }
            }
            else if (pathname is PathName.Pattern)
            {
                pathnames.AddRange(BuildHelpers.CreateFileList(pathname.FullName));
            }
            foreach (PathName name in pathnames)
            {
                PathName backupDest = FindBackup(name);
                if (backupDest != null)
                {
                    Debug.Log(Channel.BackupDepot, "Backup: " + name + " -> " + backupDest + " with parent " + backupDest.Parent);
                    // The destination's parent is created first because File.Copy, File.Move and
                    // Directory.Move need it to exist.
                    if (!Directory.Exists(backupDest.Parent.FullName))
                        Directory.CreateDirectory(backupDest.Parent.FullName);

                    switch (backupAction)
                    {
                        // Copy never replaces an earlier backup: a file whose destination exists
                        // is skipped, and a folder copy whose destination exists throws
                        // DirectoryAlreadyExists, which is caught and logged. The first copy of a
                        // path in a session is the one kept.
                        case BackupAction.Copy:
                            try
                            {
                                if (name is PathName.Dir)
                                {
                                    FileSys.CopyDirectory(name.FullName, backupDest.FullName, progress);
                                }
                                else if (name is PathName.File)
                                {
                                    if (!System.IO.File.Exists(backupDest.FullName))
                                    {
                                        System.IO.File.Copy(name.FullName, backupDest.FullName);
                                    }
                                }
                            }
                            catch (FileSys.Exception.DirectoryAlreadyExists)
                            {
                                Debug.Log(Channel.BackupDepot, "Copy skipped: dest " + backupDest + " already exists");
                            }
                            break;
                        // Move takes the source away. Any IOException becomes
                        // MoveDestAlreadyExists, and an access failure is reported with the locked
                        // file when one can be found.
                        case BackupAction.Move:
                            try
                            {
                                if (name is PathName.Dir)
                                {
                                    Directory.Move(name.FullName, backupDest.FullName);
                                }
                                else if (name is PathName.File)
                                {
                                    File.Move(name.FullName, backupDest.FullName);
                                }
                            }
                            catch (IOException exception)
                            {
                                throw new Exception.MoveDestAlreadyExists("HardCore.BackupDepot.Backup -> Move to dest " + backupDest + " failed: " + exception.Message, exception);
                            }
                            catch (UnauthorizedAccessException exception)
                            {
                                // Searches the folder being moved; a file is named itself.
                                string lockedfile = name is PathName.Dir ? FileSys.FindLockedFile(name.FullName) : null;
                                PathName lockedPathName = lockedfile != null ? new PathName.File(lockedfile) : name;
                                throw new Exception.BackupSourceLocked(lockedPathName,
                                                                       "Backup(Move) failed: Access to the path " + lockedPathName.FullName + " is denied.",
                                                                       exception);
                            }
                            break;
                    }
                }
                else
                {
                    Debug.Log(Channel.BackupDepot, "HardCore.BackupDepot.Backup -> Warning: File or directory " + pathname + " not backed up; could not find backup directory mapping!");
                }
            }
        }

        /// <summary>
        /// Finds the first registered root that prefixes pathname, strips that prefix and lets the
        /// root map the rest; returns null when no root, or no registered folder under it, matches.
        /// Since nested roots are refused, the first match is the only one.
        /// </summary>
        private PathName FindBackup(PathName pathname)
        {
            foreach (BackupRoot backupRoot in backupRoots)
            {
                if (pathname.StartsWith(backupRoot.SourceRoot))
                {
                    PathName relativePath = pathname.Substring(backupRoot.SourceRoot.Length);
                    Debug.Log(Channel.BackupDepot, "Found backup root " + backupRoot.SourceRoot + " for " + pathname);
                    return backupRoot.FindBackup(relativePath);
                }
            }
            return null;
        }
    }
}
