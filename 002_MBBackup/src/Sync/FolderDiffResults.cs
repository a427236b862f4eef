using MediaBrowser.Model.IO;
using System;
using System.Collections.Generic;

namespace MBBackup.Sync
{
    /// <summary>
    /// The result of comparing a left folder tree with a right one. Each left-only entry carries a
    /// string alongside its metadata. Right-only entries hold only metadata.
    /// </summary>
    public class FolderDiffResults
    {
        /// <summary>
        /// Files that exist on the left but not on the right
        /// </summary>
        public List<Tuple<string, FileSystemMetadata>> LeftOnlyFiles { get; private set; }

        /// <summary>
        /// Folders that exist on the left but not on the right
        /// </summary>
        public List<Tuple<string, FileSystemMetadata>> LeftOnlyFolders { get; private set; }

        /// <summary>
        /// Pair of matched files when one is different from the other
        /// </summary>
        public List<Tuple<FileSystemMetadata, FileSystemMetadata>> ChangedFiles { get; private set; }

        /// <summary>
        /// Files that exist on the right but not on the left
        /// </summary>
        public List<FileSystemMetadata> RightOnlyFiles { get; private set; }

        /// <summary>
        /// Folders that exist on the right but not on the left
        /// </summary>
        public List<FileSystemMetadata> RightOnlyFolders { get; private set; }

        /// <summary>
        /// The parameter order differs from the property order: changed files come second and
        /// right-only files third. Callers must pass arguments in this order.
        /// </summary>
        public FolderDiffResults(List<Tuple<string, FileSystemMetadata>> leftOnlyFiles,
            List<Tuple<FileSystemMetadata, FileSystemMetadata>> changedFiles,
            List<FileSystemMetadata> rightOnlyFiles,
            List<Tuple<string, FileSystemMetadata>> leftOnlyFolders,
            List<FileSystemMetadata> rightOnlyFolders)
        {
            LeftOnlyFiles = leftOnlyFiles;
            ChangedFiles = changedFiles;
            RightOnlyFiles = rightOnlyFiles;
            LeftOnlyFolders = leftOnlyFolders;
            RightOnlyFolders = rightOnlyFolders;
        }
    }
}
