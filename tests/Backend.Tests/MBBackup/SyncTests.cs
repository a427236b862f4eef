/*
 * Tests a directory sync that copies a source tree into a target, using a temporary path and its
 * sibling. Files are written with a fixed last-write time, so in each test only size and time
 * decide whether a file counts as changed. The overloads tried add a flag for deleting target-only
 * files, lists of ignored names and folders, and an extension filter.
 */
using System;
using System.IO;
using System.Threading;
using MediaBrowser.Model.Logging;
using StandIn;
using Xunit;

namespace Backend.Tests.MBBackup
{
    public class SyncTests : IDisposable
    {
        private readonly string _source = Path.Combine(Path.GetTempPath(), "sync-" + Guid.NewGuid().ToString("N"));
        private readonly string _target;
        private readonly global::MBBackup.Sync.Sync _sync = new global::MBBackup.Sync.Sync(new FileSystem(), new ConsoleLogger(), LogSeverity.Debug);

        public SyncTests()
        {
            // The target is a sibling path and is not created here. The sync creates it when
            // nothing else writes into it, and Dispose deletes both trees.
            _target = _source + "-target";
        }

        public void Dispose()
        {
            Directory.Delete(_source, true);
            Directory.Delete(_target, true);
        }

        private static string Write(string folder, string file, string text, DateTime? time = null)
        {
            var path = Path.Combine(folder, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            // Without a time argument every file gets the same fixed time, so two files of equal
            // size look unchanged to the sync.
            File.SetLastWriteTimeUtc(path, time ?? new DateTime(2024, 1, 1));
            return path;
        }

        private string Target(string file) => Path.Combine(_target, file);

        [Fact]
        public void AFileIsChangedWhenItsSizeOrTimeDiffers()
        {
            // same.txt has equal size and time but other content, and it is left alone because
            // content is not compared. longer.txt differs in size (4 against 3 bytes), and
            // newer.txt differs in time.
            Write(_source, "same.txt", "aaaa");
            Write(_target, "same.txt", "bbbb");
            Write(_source, "longer.txt", "aaaa");
            Write(_target, "longer.txt", "bbb");
            Write(_source, "newer.txt", "aaaa", new DateTime(2024, 2, 1));
            Write(_target, "newer.txt", "bbbb");

            _sync.SyncDirectories(_source, _target, CancellationToken.None);

            Assert.Equal("bbbb", File.ReadAllText(Target("same.txt")));
            Assert.Equal("aaaa", File.ReadAllText(Target("longer.txt")));
            Assert.Equal("aaaa", File.ReadAllText(Target("newer.txt")));
        }

        [Fact]
        public void TargetOnlyFilesAreDeletedOrKeptByTheFlag()
        {
            Write(_source, "a.txt", "a");
            Write(_target, "old.txt", "old");
            Write(_target, "old/inner.txt", "old");

            // With the flag off, target-only files stay. With it on, both the file and the
            // target-only folder are removed.
            _sync.SyncDirectories(_source, _target, false, CancellationToken.None);
            Assert.True(File.Exists(Target("old.txt")));

            _sync.SyncDirectories(_source, _target, true, CancellationToken.None);
            Assert.False(File.Exists(Target("old.txt")));
            Assert.False(Directory.Exists(Target("old")));
            Assert.True(File.Exists(Target("a.txt")));

            // A source root with a trailing separator still lines up with the target's files.
            Write(_source, "b.txt", "b");
            _sync.SyncDirectories(_source + Path.DirectorySeparatorChar, _target, true, CancellationToken.None);
            Assert.True(File.Exists(Target("a.txt")));
            Assert.True(File.Exists(Target("b.txt")));
        }

        [Fact]
        public void IgnoredNamesAreLeftOut()
        {
            Write(_source, "auto_poster.jpg", "x");
            Write(_source, "sub/auto_poster_2.jpg", "x");
            Write(_source, "sub/imagecache/thumb.jpg", "x");
            Write(_source, ".DS_Store", "x");
            Write(_source, "keep.txt", "x");

            // The first list names files to leave out, and a listed name also catches longer names
            // such as auto_poster_2.jpg. The second list names folders to skip. .DS_Store is left
            // out even though neither list names it.
            _sync.SyncDirectories(_source, _target, new[] { "auto_poster" }, new[] { "imagecache" }, CancellationToken.None);

            Assert.True(File.Exists(Target("keep.txt")));
            Assert.False(File.Exists(Target("auto_poster.jpg")));
            Assert.False(File.Exists(Target("sub/auto_poster_2.jpg")));
            Assert.False(File.Exists(Target(".DS_Store")));
            Assert.False(Directory.Exists(Target("sub/imagecache")));
        }

        [Fact]
        public void TheExtensionLimitTakesOnlyTopLevelFilesOfThoseExtensions()
        {
            Write(_source, "library.db", "new database");
            Write(_source, "device.txt", "new identity");
            Write(_target, "device.txt", "old identity", new DateTime(2023, 1, 1));
            Write(_source, "sub/other.db", "x");

            // Only top-level .db files are taken. device.txt is skipped even though it is newer
            // and of another size, and sub/other.db is skipped because it is not at the top, so no
            // sub folder is made.
            _sync.SyncDirectories(_source, _target, false, new string[0], new string[0], new[] { ".db" }, false, false, CancellationToken.None);

            Assert.Equal("new database", File.ReadAllText(Target("library.db")));
            Assert.Equal("old identity", File.ReadAllText(Target("device.txt")));
            Assert.False(Directory.Exists(Target("sub")));
        }
    }
}
