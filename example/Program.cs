/*
 * Parses a source root, a backup folder relative to it, a path and an optional Copy or Move, then
 * registers that folder with a depot named "Example" and backs up the path. Afterwards it lists
 * the depot's Recent folder, which lies beside the root as "<root>.HC.BACKUP/Example/Recent".
 */
using System;
using System.Diagnostics;
using System.IO;

using HardCore;

namespace HardCore.Example
{
    /// <summary>
    /// Backs up one path under a source root and prints what the backup area's Recent now holds.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            BackupAction backupAction = BackupAction.Copy;
            // A fourth argument must parse as a BackupAction, ignoring case; arguments past the
            // fourth are ignored.
            if (args.Length < 3 || (args.Length > 3 && !Enum.TryParse(args[3], true, out backupAction)))
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <sourceRoot> <relativeBackupDir> <path> [Copy|Move]");
                return 1;
            }
            // Passing true sends trace output to standard error, so the library's Debug.Log lines
            // appear there and not among the listed files.
            Trace.Listeners.Add(new ConsoleTraceListener(true));
            try
            {
                PathName.Dir sourceRoot = new PathName.Dir(Path.GetFullPath(args[0]));
                string path = Path.GetFullPath(args[2]);
                BackupDepot depot = new BackupDepot("Example");
                // The backup folder argument is kept as given, so it is read relative to the
                // source root, as "keep" is in the tests.
                depot.AddBackupDirectory(sourceRoot, new PathName.Dir(args[1]));
                depot.Backup(File.Exists(path) ? new PathName.File(path) :
                             Directory.Exists(path) ? new PathName.Dir(path) : new PathName.Pattern(path), backupAction);

                PathName.Dir recent = new PathName.Dir(sourceRoot.FullName + ".HC.BACKUP") + new PathName.Dir("Example") + new PathName.Dir("Recent");
                foreach (PathName file in BuildHelpers.CreateFileList(recent.FullName))
                    Console.WriteLine(file);
                return 0;
            }
            catch (BackupDepot.Exception exception)
            {
                Console.Error.WriteLine(exception.Message);
            }
            catch (FileSys.Exception exception)
            {
                Console.Error.WriteLine(exception.Message);
            }
            // Only the two library exception types are caught; anything else propagates out of
            // Main.
            return 1;
        }
    }
}
