/*
 * Tests the client side of an update against a published release served by FolderServer.
 * UpdateAvailable compares the app folder with the release. FetchUpdate downloads changed files
 * into App/Update and raises UpdateReady only when every fetch succeeds. UpdateApplication copies
 * Update over the app and removes it. ErrorMessage text is collected so tests can assert exact
 * messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace CMAppSync.Tests
{
    public class UpdateTests : SyncTest
    {
        string Update { get { return Path.Combine(App, "Update"); } }

        [Fact]
        public void UpdateAvailableUntilTheCountedFilesMatchTheRelease()
        {
            // Before any release is published, UpdateRequired is expected to return false.
            Assert.False(new ApplicationSync().UpdateRequired());

            Publish();
            Directory.CreateDirectory(App);
            using (FolderServer Server = new FolderServer(Distro))
            {
                Assert.True(new ApplicationSync().UpdateAvailable(Server.Url, App, Update));

                // A local .config, exe.config too, is kept by FetchUpdate and not counted; nor is the .sdf database
                foreach (string Name in new[] { "app.exe", Path.Combine("sub", "data.txt") })
                    WriteApp(Name, "release " + Name);
                WriteApp("local.config", "mine");
                WriteApp("app.exe.config", "mine");
                // Once app.exe and sub/data.txt match the release, the differing config files and
                // the absent db.sdf no longer count as changes.
                Assert.False(new ApplicationSync().UpdateAvailable(Server.Url, App, Update));
            }
        }

        [Fact]
        public void FetchUpdateDownloadsOnlyTheChangedFiles()
        {
            Publish();
            WriteApp("app.exe", "old");
            WriteApp("local.config", "mine");
            // app.exe differs, data.txt matches and app.exe.config is absent, so only app.exe and
            // app.exe.config should end up in Update, while local.config and db.sdf are not
            // fetched.
            WriteApp(Path.Combine("sub", "data.txt"), "release " + Path.Combine("sub", "data.txt"));

            ApplicationSync Sync = new ApplicationSync();
            bool Ready = false;
            List<string> Errors = new List<string>();
            Sync.UpdateReady += (sender, e) => Ready = true;
            Sync.ErrorMessage += Errors.Add;

            string Url;
            using (FolderServer Server = new FolderServer(Distro))
            {
                Url = Server.Url;

                // A file that can't be fetched leaves the update not ready
                string Config = Path.Combine(Distro, "1.0", "app.exe.config");
                // With the release copy moved away the server answers 404 for it, so exactly one
                // fetch fails.
                File.Move(Config, Config + ".away");
                Sync.FetchUpdate(Url, App, Update);
                Assert.False(Ready);
                Assert.StartsWith("Unable to fetch file from server " + Url + "1.0/app.exe.config", Assert.Single(Errors));
                File.Move(Config + ".away", Config);
                Errors.Clear();

                Sync.FetchUpdate(Url, App, Update);
            }

            Assert.True(Ready);
            Assert.Empty(Errors);
            Assert.Equal(new[] { "app.exe", "app.exe.config" }, Directory.GetFiles(Update, "*", SearchOption.AllDirectories).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal("release app.exe", File.ReadAllText(Path.Combine(Update, "app.exe")));
            // The fetched file keeps the release's write time, not the download time.
            Assert.Equal(PublishedDate, File.GetLastWriteTime(Path.Combine(Update, "app.exe")));

            // After the server is disposed no listener answers, and the fetch is expected to
            // report one error.
            Sync.FetchUpdate(Url, App, Update);
            Assert.StartsWith("Unable to fetch file from server " + Url, Assert.Single(Errors));
        }

        [Fact]
        public void UpdateApplicationCopiesTheUpdateOverTheApplicationAndRemovesIt()
        {
            WriteApp("app.exe", "old");
            WriteApp(Path.Combine("Update", "app.exe"), "new");
            WriteApp(Path.Combine("Update", "sub", "data.txt"), "data");
            Directory.CreateDirectory(Path.Combine(App, "sub"));
            List<string> Errors = new List<string>();
            ApplicationSync Sync = new ApplicationSync();
            Sync.ErrorMessage += Errors.Add;

            // The error message asserted below repeats this path as given, trailing separator
            // included.
            string UpdateDirectory = Update + Path.DirectorySeparatorChar;
            Sync.UpdateApplication(App, UpdateDirectory);

            Assert.Empty(Errors);
            Assert.Equal("new", File.ReadAllText(Path.Combine(App, "app.exe")));
            Assert.Equal("data", File.ReadAllText(Path.Combine(App, "sub", "data.txt")));
            // Success also deletes the Update folder, so a second call has nothing to apply and
            // reports one error.
            Assert.False(Directory.Exists(Update));

            Sync.UpdateApplication(App, UpdateDirectory);
            Assert.Equal("Update directory " + UpdateDirectory + " does not exist.", Assert.Single(Errors));
        }
    }
}
