/*
 * Dispatches on the first command-line argument to one ApplicationSync job: publishing a release
 * from a build folder, checking or downloading from an update URL, applying a downloaded update,
 * or restarting. The handlers wired before the switch print error, info and update-ready messages,
 * so each job's outcome reaches the console.
 */
using System;

namespace CMAppSync.Example
{
    // The host's part: runs one job of ApplicationSync per command and writes its messages to the console.
    static class Program
    {
        static void Main(string[] args)
        {
            ApplicationSync Sync = new ApplicationSync();
            Sync.ErrorMessage += msg => Console.WriteLine("Error: " + msg);
            Sync.InfoMessage += msg => Console.WriteLine("Info: " + msg);
            Sync.UpdateReady += (sender, e) => Console.WriteLine("Update ready");

            // An empty argument list becomes the empty string, which selects the default case and
            // prints the usage line.
            switch (args.Length > 0 ? args[0] : "")
            {
                case "publish":
                    Sync.DistroPath = args[1];
                    Sync.Version = args[2];
                    Sync.MakeVersionXML(args[3]);
                    break;
                case "check":
                    // check and download take the update URL through the shared settings object
                    // rather than a method argument, so it must be set before the call.
                    SyncSettings.Default.ProgramUpdateURL = args[1];
                    Console.WriteLine(Sync.UpdateRequired());
                    break;
                case "download":
                    SyncSettings.Default.ProgramUpdateURL = args[1];
                    Sync.DownloadUpdate();
                    break;
                case "apply":
                    Sync.UpdateApplicationSync();
                    break;
                case "restart":
                    Sync.RestartApplication();
                    break;
                default:
                    Console.WriteLine("usage: CMAppSync.Example.exe publish DISTRO VERSION BUILDDIR | check URL | download URL | apply | restart");
                    break;
            }
        }
    }
}
