/*
 * Builds file lists by running the Windows dir command through cmd and parsing its output into
 * PathName.File and PathName.Dir entries. CreateFileList turns FileSearch flags into dir switches
 * and exclusion entries, and ExecuteCommandSync runs the command and returns its text. Each output
 * line that is a rooted path is kept unless an ExcludeDirData matches it. Options dir cannot
 * express, no recursion and skipping junctions, are handled by excluding folders after the
 * listing.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;

using HardCore;
using HardCore.Base;
using Public.Extensions.HardCore;

namespace HardCore
{
    /// <summary>
    /// One exclusion: a folder and the PathMatchStyle that PathName.PathMatch uses to test listed
    /// paths against it.
    /// </summary>
    public struct ExcludeDirData
    {
        public PathName.Dir dir;
        public PathMatchStyle pathMatchStyle;
        public ExcludeDirData(PathName.Dir dir, PathMatchStyle pathMatchStyle)
        {
            this.dir = dir;
            this.pathMatchStyle = pathMatchStyle;
        }
    }

    public class BuildHelpers
    {
        /// <summary>
        /// Static and shared by every call: chooses whether junction exclusions match by full path
        /// or by name.
        /// </summary>
        public static bool MetaFilesCoupled = true;

        /// <summary>
        /// Runs command through cmd /c without a window and waits until both output streams end.
        /// Returns standard output when it has any text, else standard error, so a caller gets the
        /// error message in its place and must tell the two apart itself.
        /// </summary>
        public static string ExecuteCommandSync(object command)
        {
            Debug.Log(Channel.BuildHelpers, Debug.Level.Debug, "BuildHelpers.ExecuteCommandSync: " + command);
            var procStartInfo = new ProcessStartInfo("cmd", "/c " + command);

            procStartInfo.RedirectStandardOutput = true;
            procStartInfo.RedirectStandardError = true;
            procStartInfo.UseShellExecute = false;
            procStartInfo.CreateNoWindow = true;
            string stringout = string.Empty;
            string stringerr = string.Empty;
            using (Process process = new Process())
            {
                process.StartInfo = procStartInfo;
                process.Start();
                // Stderr is read alongside stdout, so a child that fills the stderr pipe first
                // does not block both processes.
                var stderrTask = process.StandardError.ReadToEndAsync();
                stringout += process.StandardOutput.ReadToEnd();
                stringerr += stderrTask.Result;
                process.Close();
            }
            Debug.Log(Channel.BuildHelpers, Debug.Level.Debug, "StandardOutput:\n" + stringout);
            Debug.Log(Channel.BuildHelpers, Debug.Level.Debug, "StandardError:\n" + stringerr);
            return stringout.Length > 0 ? stringout : stringerr;
        }

        public static List<PathName> CreateFileList(string filePattern)
        {
            return CreateFileList(filePattern, FileSearch.Default);
        }

        public static List<PathName> CreateFileList(string filePattern, FileSearch fileSearch)
        {
            return CreateFileList(filePattern, fileSearch, new List<ExcludeDirData>());
        }

        public static List<PathName> CreateFileList(string filePattern, List<ExcludeDirData> excludeDirDatas)
        {
            return CreateFileList(filePattern, FileSearch.Default, excludeDirDatas);
        }

        public static List<PathName> CreateFileList(string filePattern, FileSearch fileSearch, List<ExcludeDirData> excludeDirDatas)
        {
            // /b gives bare names and /s walks subfolders, so each line is a full path. /a-d drops
            // folders unless DirectoriesIncluded is set; r keeps only read-only entries and -r
            // only writable ones, and with both or neither attribute flag no attribute switch is
            // added. Example: DirectoriesIncluded with both attribute flags gives plain dir /b /s.
            string command = "dir /b /s";
            string attr = "";
            if (!((fileSearch & FileSearch.DirectoriesIncluded) == FileSearch.DirectoriesIncluded))
                attr += "-d";
            if ((fileSearch & FileSearch.AttribReadOnly) == FileSearch.AttribReadOnly && (fileSearch & FileSearch.AttribWriteable) != FileSearch.AttribWriteable)
                attr += "r";
            else if ((fileSearch & FileSearch.AttribWriteable) == FileSearch.AttribWriteable && (fileSearch & FileSearch.AttribReadOnly) != FileSearch.AttribReadOnly)
                attr += "-r";
            if (attr.Length > 0)
                command += " /a" + attr;
            // Quotes inside the pattern are removed before it is wrapped in quotes, so it stays
            // one argument.
            if (filePattern.Length > 0)
                command += " \"" + filePattern.Replace("\"", string.Empty) + "\"";

            Debug.Log(Channel.BuildHelpers, Debug.Level.Debug, "HardCore.BuildHelpers.CreateFileList -> Command: " + command);

            PathName.Dir rootDir = new PathName.Pattern(filePattern).Directory;
            // dir /s always recurses, so RecursiveOff is met by excluding every direct subfolder
            // of the pattern's folder with RootStartsBelow. These entries, like the junction ones,
            // are added to the caller's list.
            if ((fileSearch & FileSearch.RecursiveOff) == FileSearch.RecursiveOff)
            {
                List<PathName.Dir> subDirs = rootDir.GetDirectories();
                List<ExcludeDirData> newDirDatas = subDirs.ConvertAll(subDir => new ExcludeDirData(subDir, PathMatchStyle.RootStartsBelow));
                excludeDirDatas.AddRange(newDirDatas);
            }
            if ((fileSearch & FileSearch.JunctionsNone) == FileSearch.JunctionsNone)
            {
                List<PathName.Dir> junctions = rootDir.FindJunctions();
                List<ExcludeDirData> newDirDatas = junctions.ConvertAll(subDir => new ExcludeDirData(subDir, MetaFilesCoupled ? PathMatchStyle.Full
                                                                                                                               : PathMatchStyle.NameMatch));
                excludeDirDatas.AddRange(newDirDatas);
            }

            string rawStringList = BuildHelpers.ExecuteCommandSync(command).Trim();
            List<PathName> pathNames = new List<PathName>();
            // Takes one line at a time, up to the first CR or LF or to the end when none is left;
            // trimming after each cut drops the line break and leading blanks.
            while (rawStringList.Length > 0)
            {
                int returnIndex = rawStringList.IndexOfAny("\n\r".ToCharArray());
                int length = returnIndex > 0 ? returnIndex : rawStringList.Length;
                string pathString = rawStringList.Substring(0, length).Trim();
                // dir /b /s lists full paths; any other line, such as "File Not Found" in the
                // system's language, is the command's error text and not a path.
                if (System.IO.Path.IsPathRooted(pathString))
                {
                    // A listed path that is not an existing file is taken to be a folder.
                    PathName addPathName = System.IO.File.Exists(pathString) ? new PathName.File(pathString) : new PathName.Dir(pathString);
                    List<ExcludeDirData> matchingExcludeDirDatas = excludeDirDatas.FindAll(excludeDirData => addPathName.PathMatch(excludeDirData.dir, excludeDirData.pathMatchStyle));
                    if (matchingExcludeDirDatas.Count <= 0)
                    {
                        Debug.Log(Channel.BuildHelpers, Debug.Level.Debug, "HardCore.BuildHelpers.CreateFileList -> Add " + (addPathName is PathName.Dir ? "Directory" : "File") + ": " + addPathName);
                        pathNames.Add(addPathName);
                    }
                }
                rawStringList = rawStringList.Substring(length).Trim();
            }
            return pathNames;
        }
    }
}
