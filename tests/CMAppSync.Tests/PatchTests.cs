/*
 * Tests patch handling in an application folder's PATCH subfolder. ApplyPatches should rename
 * NAME_EXT.txt files to NAME.EXT, run the BAT ones only once across repeated calls, and log them
 * in PATCH.LOG. CleanPatchDirectory should empty the folder except for that log. Each test builds
 * its files through WriteApp under the temporary App folder from SyncTest.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace CMAppSync.Tests
{
    public class PatchTests : SyncTest
    {
        string Patches { get { return Path.Combine(App, "PATCH"); } }

        [Fact]
        public void ApplyPatchesRunsEachPatchOnceAndLogsIt()
        {
            // A NAME_BAT.txt patch, here a shell script with the run bit, runs as NAME.BAT
            WriteApp(Path.Combine("PATCH", "fix_BAT.txt"), "#!/bin/sh\necho ran >> ran.txt\n");
            // On a Unix-like host the script must be executable to run, so the run bit is set
            // before ApplyPatches.
            Process.Start("chmod", "+x " + Path.Combine(Patches, "fix_BAT.txt")).WaitForExit();
            // A NAME_CONFIG.txt patch is copied to NAME.CONFIG and not run
            WriteApp(Path.Combine("PATCH", "app_CONFIG.txt"), "<configuration />");

            ApplicationSync Sync = new ApplicationSync();
            List<string> Errors = new List<string>();
            Sync.ErrorMessage += Errors.Add;
            Sync.ApplyPatches(App);
            // The second call checks that the log prevents a rerun, so ran.txt must still hold a
            // single line.
            Sync.ApplyPatches(App);

            Assert.Empty(Errors);
            Assert.True(File.Exists(Path.Combine(Patches, "fix.BAT")));
            Assert.Equal("<configuration />", File.ReadAllText(Path.Combine(Patches, "app.CONFIG")));
            Assert.Equal(new[] { "ran" }, File.ReadAllLines(Path.Combine(App, "ran.txt")));
            Assert.StartsWith("fix.BAT,", Assert.Single(File.ReadAllLines(Path.Combine(Patches, "PATCH.LOG"))));
        }

        [Fact]
        public void CleanPatchDirectoryKeepsOnlyThePatchLog()
        {
            WriteApp(Path.Combine("PATCH", "PATCH.LOG"), "fix.BAT,\r\n");
            WriteApp(Path.Combine("PATCH", "fix.BAT"), "");
            WriteApp(Path.Combine("PATCH", "old", "data.txt"), "");

            new ApplicationSync().CleanPatchDirectory(App);

            Assert.Equal(new[] { "PATCH.LOG" }, Directory.GetFileSystemEntries(Patches).Select(Path.GetFileName));
        }
    }
}
