/*
 * Provides the shared fixture for the sync tests. Each test instance gets a fresh temporary root
 * holding build, distro and app folders, can publish a five-file build as release 1.0, and deletes
 * the root when xUnit disposes it. FolderServer serves the distro folder over loopback HTTP, so
 * the download code can fetch version and release files by URL.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace CMAppSync.Tests
{
    // A temporary folder for each test, and a published release of a small build of the test's making.
    public abstract class SyncTest : IDisposable
    {
        /// <summary>
        /// A fixed write time lets tests compare a fetched file's timestamp with the published one.
        /// </summary>
        protected static readonly DateTime PublishedDate = new DateTime(2020, 1, 2, 3, 4, 5);
        protected static readonly string[] BuildFiles = { "app.exe", "app.exe.config", "local.config", "db.sdf", Path.Combine("sub", "data.txt") };

        /// <summary>
        /// The folder is created per instance, and xUnit makes a new instance for each test, so
        /// tests do not share folders.
        /// </summary>
        protected readonly string Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        protected string Build { get { return Path.Combine(Root, "build"); } }
        protected string Distro { get { return Path.Combine(Root, "distro"); } }
        protected string App { get { return Path.Combine(Root, "app"); } }

        protected void Publish()
        {
            foreach (string Name in BuildFiles)
            {
                string FilePath = Path.Combine(Build, Name);
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, "release " + Name);
                // The time is set after writing because WriteAllText stamps the current time.
                File.SetLastWriteTime(FilePath, PublishedDate);
            }
            new ApplicationSync { DistroPath = Distro, Version = "1.0" }.MakeVersionXML(Build);
        }

        protected void WriteApp(string Name, string Text)
        {
            string FilePath = Path.Combine(App, Name);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, Text);
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }

    // Serves a folder over HTTP on 127.0.0.1, as the web folder of a release.
    public sealed class FolderServer : IDisposable
    {
        readonly HttpListener Listener = new HttpListener();
        public readonly string Url;

        public FolderServer(string Folder)
        {
            // Binding port 0 asks the OS for a free port, and the probe is stopped so that
            // HttpListener can take that port.
            TcpListener Probe = new TcpListener(IPAddress.Loopback, 0);
            Probe.Start();
            Url = String.Format("http://127.0.0.1:{0}/", ((IPEndPoint)Probe.LocalEndpoint).Port);
            Probe.Stop();

            Listener.Prefixes.Add(Url);
            Listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext Context;
                    // GetContext throws once Dispose closes the listener, and returning then ends
                    // the background thread.
                    try { Context = Listener.GetContext(); }
                    catch (Exception) { return; }

                    // The URL path is unescaped, stripped of its leading slash and taken relative
                    // to Folder, so /1.0/app.exe maps to Folder/1.0/app.exe.
                    string FilePath = Path.Combine(Folder, Uri.UnescapeDataString(Context.Request.Url.AbsolutePath).TrimStart('/'));
                    if (File.Exists(FilePath))
                    {
                        byte[] Data = File.ReadAllBytes(FilePath);
                        Context.Response.OutputStream.Write(Data, 0, Data.Length);
                    }
                    else
                        Context.Response.StatusCode = 404;
                    Context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            Listener.Close();
        }
    }
}
