/*
 * Tests first-run import, log rotation and settings-file path resolution. Each FirstRunTests test
 * gets its own temporary tree, with an old data folder holding a database, one photo and one
 * backup. The import target sits under an app folder that does not exist yet. Dispose removes the
 * whole tree and ignores any failure.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace DermaOS.Tests
{
    public class FirstRunTests : IDisposable
    {
        /// <summary>
        /// A new GUID is drawn for each test, because xUnit builds a new instance of the class per
        /// test, so runs never share a tree.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "dermaos-test-" + Guid.NewGuid().ToString("N"));
        readonly string old, data;

        public FirstRunTests()
        {
            old = Path.Combine(root, "old", "data");
            data = Path.Combine(root, "app", "data");
            Directory.CreateDirectory(Path.Combine(old, "photos", "p1"));
            Directory.CreateDirectory(Path.Combine(old, "backups"));
            // The text begins with the 16-byte SQLite header string, so the file passes as a
            // database; the rest of the text is filler.
            File.WriteAllText(Path.Combine(old, "dermaos.db"), "SQLite format 3\0 rest of the database");
            File.WriteAllText(Path.Combine(old, "photos", "p1", "a.jpg"), "photo");
            File.WriteAllText(Path.Combine(old, "backups", "b.db"), "backup");
        }

        public void Dispose() { try { Directory.Delete(root, true); } catch { } }

        [Fact]
        public void ImportCopiesDatabasePhotosAndBackupsIntoTheDataFolder()
        {
            FirstRun.ImportData(old, data);
            Assert.Equal(File.ReadAllText(Path.Combine(old, "dermaos.db")), File.ReadAllText(Path.Combine(data, "dermaos.db")));
            Assert.Equal("photo", File.ReadAllText(Path.Combine(data, "photos", "p1", "a.jpg")));
            Assert.Equal("backup", File.ReadAllText(Path.Combine(data, "backups", "b.db")));
            // The data folder's parent holds only data afterwards, so the import leaves no extra
            // or temporary folder beside it.
            Assert.Equal(new[] { data }, Directory.GetDirectories(Path.GetDirectoryName(data)));
        }

        [Fact]
        public void ImportRefusesAFileThatIsNotSqliteAndChangesNothing()
        {
            // The file is overwritten so it no longer begins with the SQLite header.
            File.WriteAllText(Path.Combine(old, "dermaos.db"), "PK zip, not a database");
            Assert.Throws<InvalidDataException>(() => FirstRun.ImportData(old, data));
            // Not even the app folder, the parent of data, may exist: the refusal comes before
            // anything is written.
            Assert.False(Directory.Exists(Path.GetDirectoryName(data)));
        }

        [Fact]
        public void ImportRefusesANonEmptyTargetFolderAndChangesNothing()
        {
            // Each pass puts one user file into photos or backups under the target, then checks
            // that the import throws and leaves only that folder. The folder is deleted at the end
            // so the next pass starts from a target without it.
            foreach (var dir in new[] { "photos", "backups" })
            {
                Directory.CreateDirectory(Path.Combine(data, dir));
                File.WriteAllText(Path.Combine(data, dir, "mine.txt"), "keep");
                Assert.Throws<IOException>(() => FirstRun.ImportData(old, data));
                Assert.Equal(new[] { Path.Combine(data, dir) }, Directory.GetFileSystemEntries(data));
                Assert.Equal(new[] { data }, Directory.GetDirectories(Path.GetDirectoryName(data)));
                Directory.Delete(Path.Combine(data, dir), true);
            }
        }
    }

    public class LogTests
    {
        [Fact]
        public void LogMovesToDotOnePast2MiB()
        {
            string dir = Path.Combine(Path.GetTempPath(), "dermaos-log-" + Guid.NewGuid().ToString("N"));
            // Log.FilePath is static, so this sets it for the whole run; the assembly runs its
            // tests one at a time.
            Log.FilePath = Path.Combine(dir, "host.log");
            Directory.CreateDirectory(dir);
            // The log is made one byte over 2 MiB: 2,097,153 bytes.
            File.WriteAllText(Log.FilePath, new string('x', 2 * 1024 * 1024 + 1));
            Log.Write("after rotation");
            // The old content is moved whole to host.log.1, with its length unchanged.
            Assert.Equal(2 * 1024 * 1024 + 1, new FileInfo(Log.FilePath + ".1").Length);
            // Only the end of the new line is checked; whatever precedes the message on that line
            // is left open.
            Assert.EndsWith(" after rotation" + Environment.NewLine, File.ReadAllText(Log.FilePath, Encoding.UTF8));
            // A size under 100 bytes proves the new file holds only the one entry.
            Assert.True(new FileInfo(Log.FilePath).Length < 100);
            Directory.Delete(dir, true);
        }
    }

    public class AppPathsTests
    {
        [Fact]
        public void SettingsFileBesideTheServiceSetsDataAndUpdates()
        {
            // The settings file goes into the app folder under the test's base directory, and
            // finally removes it whatever the outcome.
            string config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app", "dermaos.config.json");
            try
            {
                File.WriteAllText(config, "{\"data_dir\": \"/srv/clinic\", \"update_manifest_url\": \"https://u.example/m.json\", " +
                    "\"allow_unsigned_updates\": true, \"update_allowed_hosts\": [\"U.Example\"]}");
                var p = AppPaths.Resolve();
                Assert.Equal("/srv/clinic", p.DataDir);
                Assert.Equal("https://u.example/m.json", p.UpdateManifestUrl);
                Assert.True(p.AllowUnsignedUpdates);
                // The host given as U.Example comes back lower-cased.
                Assert.Equal(new[] { "u.example" }, p.UpdateHosts);
                // An empty data_dir keeps the data folder beside the service.
                File.WriteAllText(config, "{\"data_dir\": \"\"}");
                Assert.Equal(Path.Combine(AppPaths.Resolve().AppDir, "data"), AppPaths.Resolve().DataDir);
            }
            finally { File.Delete(config); }
        }
    }
}
