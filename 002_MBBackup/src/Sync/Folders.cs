using MediaBrowser.Model.IO;
using MediaBrowser.Model.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MBBackup.Sync
{
    /// <summary>
    /// Compares two folder trees by path relative to each root, so the same file under different
    /// roots lines up by key.
    /// </summary>
    class Folders
    {
        private IFileSystem FileSystem;
        private ILogger Logger;

        public Folders(IFileSystem fileSystem, ILogger logger)
        {
            FileSystem = fileSystem;
            Logger = logger;
        }

        /// <summary>
        /// Left is the source and right the destination; a missing root yields an empty side, so
        /// every entry on the other side comes back as one-sided. A root that cannot be listed
        /// throws.
        /// </summary>
        public FolderDiffResults DiffFolders(string leftRoot, string rightRoot, bool recursive)
        {
            var leftFiles = new Dictionary<string, FileSystemMetadata>(StringComparer.Ordinal);
            var leftFolders = new Dictionary<string, FileSystemMetadata>(StringComparer.Ordinal);
            GetRelativePathsOfAllFiles(leftRoot, recursive, leftFiles, leftFolders);

            var rightFiles = new Dictionary<string, FileSystemMetadata>(StringComparer.Ordinal);
            var rightFolders = new Dictionary<string, FileSystemMetadata>(StringComparer.Ordinal);
            GetRelativePathsOfAllFiles(rightRoot, recursive, rightFiles, rightFolders);

            var leftOnly = new List<Tuple<string, FileSystemMetadata>>();
            var changed = new List<Tuple<FileSystemMetadata, FileSystemMetadata>>();
            var rightOnly = new List<FileSystemMetadata>();

            // Remove common folders as they're irrelevant
            foreach (var name in leftFolders.Keys.Intersect(rightFolders.Keys, StringComparer.Ordinal).ToArray())
            {
                leftFolders.Remove(name);
                rightFolders.Remove(name);
            }

            // A file on both sides counts as changed only when size or last write time differ;
            // contents are never read.
            foreach (var pair in leftFiles)
            {
                FileSystemMetadata file2;
                if (rightFiles.TryGetValue(pair.Key, out file2))
                {
                    if (!Sync.AreContentsIdentical(pair.Value, file2))
                    {
                        changed.Add(new Tuple<FileSystemMetadata, FileSystemMetadata>(pair.Value, file2));
                    }
                }
                else
                {
                    leftOnly.Add(new Tuple<string, FileSystemMetadata>(pair.Key, pair.Value));
                }
            }

            foreach (var pair in rightFiles)
            {
                if (!leftFiles.ContainsKey(pair.Key))
                {
                    rightOnly.Add(pair.Value);
                }
            }

            return new FolderDiffResults(
                leftOnly,
                changed,
                rightOnly,
                leftFolders.Select(i => new Tuple<string, FileSystemMetadata>(i.Key, i.Value)).ToList(),
                rightFolders.Values.ToList());
        }

        /// <summary>
        /// Keys are the full name with the root prefix cut off, less any trailing separator of the
        /// root, so every key starts with a separator whether or not the root ends in one.
        /// </summary>
        private void GetRelativePathsOfAllFiles(string rootFolder, bool recursive, Dictionary<string, FileSystemMetadata> files, Dictionary<string, FileSystemMetadata> folders)
        {
            try
            {
                var metadataArray = FileSystem.GetFileSystemEntries(rootFolder, recursive).ToArray();
                var count = rootFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Length;

                foreach (var metadata in metadataArray)
                {
                    // Example: root "C:\a" and entry "C:\a\x\y.txt" give key "\x\y.txt".
                    var key = metadata.FullName.Substring(count);

                    if (metadata.IsDirectory)
                    {
                        folders[key] = metadata;
                    }
                    else
                    {
                        files[key] = metadata;
                    }
                }
            }
            catch (DirectoryNotFoundException)
            {

            }
            catch (Exception ex)
            {
                // A side that cannot be listed is not taken as empty, which would delete every
                // entry of the other side.
                Logger.ErrorException("Error getting file contents of {0}", ex, rootFolder);
                throw;
            }
        }
    }
}
