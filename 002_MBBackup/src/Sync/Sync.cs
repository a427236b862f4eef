/*
 * Mirrors a source folder into a destination. SyncDirectories asks Folders.DiffFolders for entries
 * present on only one side or changed, copies new and changed source files, and copies whole new
 * subfolders through CopyAll. It then, if asked, deletes destination-only files and folders. A
 * file counts as changed when its length or last-write time differs, and contents are never
 * compared. Built-in lists of system and housekeeping names, plus caller lists, filter what is
 * copied.
 */
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace MBBackup.Sync
{
    public class Sync
    {
        private IFileSystem FileSystem;
        private ILogger Logger;
        /// <summary>
        /// Severity used for routine trace messages; failures are logged through ErrorException
        /// instead.
        /// </summary>
        private LogSeverity LogLevel;

        public Sync(IFileSystem fileSystem, ILogger logger, LogSeverity logLevel)
        {
            FileSystem = fileSystem;
            Logger = logger;
            LogLevel = logLevel;
        }

        public void SyncDirectories(string source, string destination, CancellationToken cancellationToken)
        {
            // Defaults to deleting destination-only entries.
            SyncDirectories(source, destination, true, cancellationToken);
        }

        public void SyncDirectories(string source, string destination, bool deleteRightOnlyFiles, CancellationToken cancellationToken)
        {
            // Recursive with no filters; copy errors are logged and skipped rather than thrown.
            SyncDirectories(source, destination, true, new string[] { }, new string[] { }, new string[] { }, deleteRightOnlyFiles, false, cancellationToken);
        }

        public void SyncDirectories(string source, string destination, string[] ignoreFileNames, string[] ignoreSubfolderNames, CancellationToken cancellationToken)
        {
            // Destination-only entries are deleted, and copy errors are not thrown.
            SyncDirectories(source, destination, true, ignoreFileNames, ignoreSubfolderNames, new string[] { }, true, false, cancellationToken);
        }

        public static readonly string[] CompletelyIgnoreFolders = new[]
        {
            ".wd_tv",
            "@eaDir",
            "eaDir",
            "#recycle",
            "#snapshot",
            "@Recycle",
            "@Recently-Snapshot",
            ".@__thumb",
            "$RECYCLE.BIN",
            "System Volume Information",
            ".grab",
            ".AppleDouble",
            ".DS_Store",
            ".Recycle.Bin",
            ".thumbs",
            ".thumb",
            "DfsrPrivate",
            "TempRec",
            "TempSBE",
            "TempSWMC",
            "iPod Photo Cache",
        };

        public static readonly string[] CompletelyIgnoreFiles = new[]
        {
            ".DS_Store"
        };

        /// <summary>
        /// These lookup tables are built once, compare without regard to case, and are shared by
        /// every instance. ToDictionary throws on a repeated key, so adding a name to either array
        /// twice, even in a different case, would break type initialization.
        /// </summary>
        public static Dictionary<string, string> IgnoreFiles = CompletelyIgnoreFiles.ToDictionary(i => i, StringComparer.OrdinalIgnoreCase);
        public static Dictionary<string, string> IgnoreFolders = CompletelyIgnoreFolders.ToDictionary(i => i, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Caller names match as case-insensitive prefixes: an entry "log" skips both "log.txt" and
        /// "logo.png". Built-in names must match the whole file name.
        /// </summary>
        private bool IgnoreFile(string filename, string[] ignoreFileNames)
        {
            foreach (var name in ignoreFileNames)
            {
                if (filename.StartsWith(name, StringComparison.OrdinalIgnoreCase))
                {

                    return true;
                }
            }

            if (IgnoreFiles.ContainsKey(filename))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Folder names match exactly, ignoring case, against the caller's list and the built-in
        /// one.
        /// </summary>
        private bool IgnoreFolder(string folderName, string[] ignoreSubfolderNames)
        {
            return ignoreSubfolderNames.Contains(folderName, StringComparer.OrdinalIgnoreCase) || IgnoreFolders.ContainsKey(folderName);
        }

        /// <summary>
        /// True when a folder above the entry, in its path relative to the root, is ignored by
        /// name, so nothing inside an ignored new folder is copied.
        /// </summary>
        private bool IsInIgnoredFolder(string relativePath, string[] ignoreSubfolderNames)
        {
            // Folder keys start with a separator, so the empty leading piece is dropped. For
            // example, "\Photos\@eaDir\a.jpg" splits into Photos, @eaDir and a.jpg.
            var names = relativePath.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);

            // The last piece is the entry itself and is skipped, so only its ancestors are tested.
            // With an empty path, Take(-1) yields nothing and the result is false.
            return names.Take(names.Length - 1).Any(name => IgnoreFolder(name, ignoreSubfolderNames));
        }

        /// <summary>
        /// Ignore filters apply only to new source files and folders; the extension limit applies
        /// to changed files too. Destination-only files are deleted without filtering.
        /// </summary>
        public void SyncDirectories(string source, string destination, bool recursive, string[] ignoreFileNames, string[] ignoreSubfolderNames, string[] limitToFileExtensions, bool deleteRightOnlyFiles, bool throwExceptions, CancellationToken cancellationToken)
        {
            Logger.Info("SyncDirectories {0} to {1}. recursive: {2}", source, destination, recursive);

            cancellationToken.ThrowIfCancellationRequested();

            // Makes sure the destination root exists before anything is copied into it.
            FileSystem.CreateDirectory(destination);

            var results = new Folders(FileSystem, Logger).DiffFolders(source, destination, recursive);

            cancellationToken.ThrowIfCancellationRequested();

            // Item1 is the path relative to the source root and starts with a separator; Item2 is
            // the file's metadata.
            foreach (var sourceFile in results.LeftOnlyFiles)
            {
                if (IgnoreFile(sourceFile.Item2.Name, ignoreFileNames) || IsInIgnoredFolder(sourceFile.Item1, ignoreSubfolderNames))
                {
                    continue;
                }

                if (limitToFileExtensions.Length > 0)
                {
                    // A null extension compares as an empty string, so extensionless files pass
                    // only if the list contains an empty entry.
                    if (!limitToFileExtensions.Contains(sourceFile.Item2.Extension ?? string.Empty, StringComparer.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                }

                cancellationToken.ThrowIfCancellationRequested();

                var targetFile = MakeFullPath(destination, sourceFile.Item1);

                // ensureDirectory is true because the file's parent folders may not exist in the
                // destination yet.
                TryCopyFile(sourceFile.Item2.FullName, targetFile, true, true, throwExceptions);
            }

            foreach (var item in results.ChangedFiles)
            {
                if (limitToFileExtensions.Length > 0 && !limitToFileExtensions.Contains(item.Item1.Extension ?? string.Empty, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                cancellationToken.ThrowIfCancellationRequested();

                // Overwrites the existing destination file in place. Its folder already exists, so
                // no directory is created.
                TryCopyFile(item.Item1.FullName, item.Item2.FullName, true, false, throwExceptions);
            }

            // New subfolders are copied only in recursive mode.
            if (recursive)
            {
                foreach (var item in results.LeftOnlyFolders)
                {
                    // A new folder is skipped if its own name is in the caller's list, its name is
                    // in the built-in list, or any of its ancestors is ignored.
                    if (ignoreSubfolderNames.Contains(item.Item2.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (IgnoreFolders.ContainsKey(item.Item2.Name) || IsInIgnoredFolder(item.Item1, ignoreSubfolderNames))
                    {
                        continue;
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    var targetFile = MakeFullPath(destination, item.Item1);

                    // Copies the whole subtree, less its ignored folders.
                    TryCopyDirectory(item.Item2.FullName, targetFile, ignoreFileNames, ignoreSubfolderNames, throwExceptions);
                }
            }

            // Deletions run only after all copies have finished.
            if (deleteRightOnlyFiles)
            {
                foreach (var item in results.RightOnlyFiles)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    TryDeleteFile(item.FullName);
                }

                // A removed folder may already contain deleted files, and a nested folder may be
                // gone once its parent is deleted. TryDeleteDirectory counts a missing folder as
                // success.
                foreach (var item in results.RightOnlyFolders)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    TryDeleteDirectory(item.FullName);
                }
            }
        }

        /// <summary>
        /// Plain concatenation relies on relative starting with a separator: "D:\bak" + "\a\b.txt"
        /// gives "D:\bak\a\b.txt".
        /// </summary>
        private string MakeFullPath(string root, string relative)
        {
            return root + relative;
        }

        /// <summary>
        /// CopyAll ignores the result. If creation fails, the copies into the folder fail one by
        /// one and are handled by TryCopyFile.
        /// </summary>
        private bool TryCreateDirectory(string destination)
        {
            try
            {
                FileSystem.CreateDirectory(destination);
                return true;
            }
            catch (Exception ex)
            {
                Logger.ErrorException("Error creating directory {0}", ex, destination);
                return false;
            }
        }

        /// <summary>
        /// Returns false after logging unless throwExceptions is set, in which case the failure is
        /// rethrown.
        /// </summary>
        private bool TryCopyDirectory(string source, string destination, string[] ignoreFileNames, string[] ignoreSubfolderNames, bool throwExceptions)
        {
            Logger.Log(LogLevel, "TryCopyDirectory {0} to {1}", source, destination);

            try
            {
                CopyAll(source, destination, ignoreFileNames, ignoreSubfolderNames, throwExceptions);
                return true;
            }
            catch (Exception ex)
            {
                Logger.ErrorException("Error copying directory from {0} to {1}", ex, source, destination);
                if (throwExceptions)
                {
                    throw;
                }
                return false;
            }
        }

        /// <summary>
        /// Copies files before descending into subfolders; ignored folders are not descended into.
        /// </summary>
        private void CopyAll(string source, string target, string[] ignoreFileNames, string[] ignoreSubfolderNames, bool throwExceptions)
        {
            TryCreateDirectory(target);

            // Lists only this level; the two loops below walk the same array, first for files and
            // then for folders.
            var files = FileSystem.GetFileSystemEntries(source).ToArray();

            foreach (var sourceFile in files)
            {
                if (sourceFile.IsDirectory)
                {
                    continue;
                }

                if (IgnoreFile(sourceFile.Name, ignoreFileNames))
                {
                    continue;
                }

                // ensureDirectory is false because TryCreateDirectory has already made target.
                TryCopyFile(sourceFile.FullName, Path.Combine(target, sourceFile.Name), true, false, throwExceptions);
            }

            foreach (var sourceDirectory in files)
            {
                if (sourceDirectory.IsDirectory && !IgnoreFolder(sourceDirectory.Name, ignoreSubfolderNames))
                {
                   // Recursion goes one level per folder depth, skipping ignored folder names at
                   // every level.
                   CopyAll(sourceDirectory.FullName, Path.Combine(target, sourceDirectory.Name), ignoreFileNames, ignoreSubfolderNames, throwExceptions);
                }
            }
        }

        public bool TryCopyFileIfChanged(string source, string destination, bool throwExceptions)
        {
            return TryCopyFileIfChanged(source, destination, true, throwExceptions);
        }

        /// <summary>
        /// When both files exist and have the same length and write time, nothing is copied and the
        /// result is true. Any other case copies, creating the destination folder first.
        /// </summary>
        public bool TryCopyFileIfChanged(string source, string destination, bool logIfNotFound, bool throwExceptions)
        {
            var sourceFile = FileSystem.GetFileInfo(source);
            var targetFile = FileSystem.GetFileInfo(destination);

            if (sourceFile.Exists
                && targetFile.Exists
                && AreContentsIdentical(sourceFile, targetFile))
            {
                Logger.Log(LogLevel, "Files are identical, no need to copy again: {0} to {1}", source, destination);
                return true;
            }

            return TryCopyFile(source, destination, logIfNotFound, true, throwExceptions);
        }

        /// <summary>
        /// Only metadata is compared: two 1024-byte files whose write times differ by one second
        /// count as different, and equal metadata counts as identical whatever the bytes.
        /// </summary>
        public static bool AreContentsIdentical(FileSystemMetadata file1, FileSystemMetadata file2)
        {
            if (file1.Length != file2.Length)
            {
                return false;
            }

            if (!file1.LastWriteTimeUtc.Equals(file2.LastWriteTimeUtc))
            {
                return false;
            }

            return true;
        }

        public bool TryCopyFile(string source, string destination, bool logIfNotFound, bool ensureDirectory, bool throwExceptions)
        {
            Logger.Log(LogLevel, "TryCopyFile {0} to {1}", source, destination);

            try
            {
                if (ensureDirectory)
                {
                    FileSystem.CreateDirectory(FileSystem.GetDirectoryName(destination));
                }

                // The final true allows an existing destination file to be overwritten.
                FileSystem.CopyFile(source, destination, true);
                return true;
            }
            catch (FileNotFoundException ex)
            {
                if (logIfNotFound)
                {
                    Logger.ErrorException("Error copying file from {0} to {1}", ex, source, destination);
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.ErrorException("Error copying file from {0} to {1}", ex, source, destination);
                if (throwExceptions)
                {
                    throw;
                }
                return false;
            }
        }

        /// <summary>
        /// Deletes recursively. A folder that is already missing counts as success, and other
        /// failures are logged and return false without ever throwing.
        /// </summary>
        public bool TryDeleteDirectory(string file)
        {
            Logger.Log(LogLevel, "TryDeleteDirectory {0}", file);

            try
            {
                FileSystem.DeleteDirectory(file, true);
                return true;
            }
            catch (DirectoryNotFoundException)
            {
                return true;
            }
            catch (Exception ex)
            {
                Logger.ErrorException("Error deleting file {0}", ex, file);
                return false;
            }
        }

        /// <summary>
        /// Never throws; any failure is logged and returns false, so one stuck file does not stop
        /// the other deletions.
        /// </summary>
        private bool TryDeleteFile(string file)
        {
            Logger.Log(LogLevel, "TryDeleteFile {0}", file);

            try
            {
                FileSystem.DeleteFile(file);
                return true;
            }
            catch (Exception ex)
            {
                Logger.ErrorException("Error deleting file {0}", ex, file);
                return false;
            }
        }
    }
}
