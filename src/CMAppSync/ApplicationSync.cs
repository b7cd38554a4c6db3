/*
 * Publishes application builds and keeps installed copies current from them. MakeVersionXML copies
 * a build into DistroPath\Version and writes version.xml and version-<Version>.xml, listing each
 * file's relative name, Base64 MD5 and last-write time. On the client, UpdateAvailable compares
 * those hashes with the installed files, FetchUpdate downloads differing files into an Update
 * staging folder and raises UpdateReady, and UpdateApplication copies that folder over the
 * application directory and then runs each patch in its PATCH subfolder once, as recorded in
 * PATCH.LOG. RestartApplication refreshes the "-boot.exe" booter, exits and starts it. Many
 * failures are reported through ErrorMessage instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

using CMAppSync.Properties;
using ProjectSync;

namespace CMAppSync
{
    public class ApplicationSync
    {
        /// <summary>
        /// Used both to write file times into the version table and to parse them back, with the
        /// invariant culture both ways, so the text round-trips between machines with different
        /// regional settings: month/day/year, 12-hour clock, AM/PM designator, no leading zeros on
        /// month, day or hour.
        /// </summary>
        private const string FileDateFormat = "M/d/yyyy h:mm:ss tt";

        /// <summary>
        /// DistroPath and Version are read only by MakeVersionXML, so both must be set before
        /// calling it; Version names the release subfolder and fills the versionid attribute.
        /// </summary>
        public string DistroPath { get; set; }
        public string Version { get; set; }
        /// <summary>
        /// Raised at the end of FetchUpdate, on the thread that called it, only when the loop ended
        /// with a differing file staged and verified; no differing files, a failed download or a
        /// hash mismatch leave it unraised.
        /// </summary>
        public event EventHandler<EventArgs> UpdateReady;

        public event Action<string> ErrorMessage;
        /// <summary>
        /// Handlers run on the caller's thread, which for UpdateApplication() is a thread-pool
        /// thread, so handlers that touch WinForms controls must marshal to the UI thread
        /// themselves.
        /// </summary>
        void OnErrorMessage(string msg)
        {
            if (ErrorMessage != null)
                ErrorMessage(msg);
        }

        public event Action<string> InfoMessage;
        /// <summary>
        /// Same threading as ErrorMessage: raised synchronously on whichever thread is doing the
        /// work.
        /// </summary>
        void OnInfoMessage(string msg)
        {
            if (InfoMessage != null)
                InfoMessage(msg);
        }

        void OnDebugMessage(string msg)
        {
        }

        /// <summary>
        /// Maps a full local path to its Base64 MD5 and is filled lazily by UpdateAvailable;
        /// nothing in this class removes or refreshes entries, so a file changed after its first
        /// check keeps its old hash for this instance.
        /// </summary>
        Dictionary<string, string> _LocalMD5FileCache = new Dictionary<string, string>();

        /// <summary>
        /// Takes the build folder's file list before deleting DistroPath\Version, then copies each
        /// file in while recording its row, so File.Copy without overwrite does not meet a leftover
        /// file from an earlier run of the same version.
        /// </summary>
        public void MakeVersionXML(string BuildDirectory)
        {
            // Get all files that need updating..
            string[] Files = Directory.GetFiles(BuildDirectory, "*.*", SearchOption.AllDirectories);

            // Create version.xml
            using (VersionSchema.FileInfoDataTable FileInfo = new VersionSchema.FileInfoDataTable())
            {
                // Row ids start at 1 and rise by one per file, in the order GetFiles returned
                // them.
                int id = 1;
                
                // Clean the folder of the old release
                if (Directory.Exists(Path.Combine(DistroPath, Version)))
                    Directory.Delete(Path.Combine(DistroPath, Version), true);

                // Fill version.xml
                foreach (string FilePath in Files)
                {
                    VersionSchema.FileInfoRow FI = FileInfo.NewFileInfoRow();
                    FI.id = id;
                    // Relative name with leading separators stripped: BuildDirectory C:\build and
                    // file C:\build\bin\a.dll give bin\a.dll, which is both the name clients
                    // compare on and the subpath under the release folder.
                    FI.FileName = FilePath.Substring(BuildDirectory.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    FI.md5Checksum = md5HashForFile(FilePath);
                    // The release folder name plus a backslash; every row of one table gets the
                    // same value.
                    FI.RelativePath = Version + "\\";
                    FI.UUID = Guid.NewGuid().ToString();
                    // Stored as text in FileDateFormat; FetchUpdate parses it back to stamp
                    // downloaded files.
                    FI.DateTime = FileDateTime(FilePath);
                    FileInfo.AddFileInfoRow(FI);
                    id++;

                    // Copy file to distro source
                    string DestPath = Path.Combine(DistroPath, Version);
                    DestPath = Path.Combine(DestPath, FI.FileName);

                    string DestDir = Path.GetDirectoryName(DestPath);

                    if (!Directory.Exists(DestDir))
                        Directory.CreateDirectory(DestDir);

                    File.Copy(FilePath, DestPath);
                }

                FileInfo.AcceptChanges();

                // Write version.xml for distro
                string DistroVersionMaster = Path.Combine(DistroPath, "version.xml");
                if (File.Exists(DistroVersionMaster))
                    File.Delete(DistroVersionMaster);

                // version.xml is replaced as the current listing clients fetch;
                // version-<Version>.xml keeps the same table under a per-release name.
                FileInfo.WriteXml(DistroVersionMaster);

                // Write version-#.xml for distro
                {
                    // Each written file is reloaded to add a versionid attribute to its root
                    // element and saved again; FetchUpdate and UpdateAvailable read that
                    // attribute, and FetchUpdate builds download URLs from it.
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(DistroVersionMaster);
                    xmlDoc.DocumentElement.SetAttribute("versionid", Version);

                    xmlDoc.Save(DistroVersionMaster);

                    DistroVersionMaster = Path.Combine(DistroPath, "version-" + Version + ".xml");
                    FileInfo.WriteXml(DistroVersionMaster);

                    xmlDoc.Load(DistroVersionMaster);
                    xmlDoc.DocumentElement.SetAttribute("versionid", Version);

                    xmlDoc.Save(DistroVersionMaster);
                }
            }
        }

        /// <summary>
        /// Returns the Base64 of the file's 16-byte MD5, a 24-character string ending in "==", or
        /// the marker EMPTY when the file is absent; EMPTY can never equal a real hash, so a
        /// missing file always compares as changed. The whole file is read into memory first.
        /// </summary>
        private string md5HashForFile(string FilePath)
        {
            if (!File.Exists(FilePath))
                return "EMPTY";

            byte[] file = File.ReadAllBytes(FilePath);
            byte[] hash = MD5.Create().ComputeHash(file);
            string md5 = Convert.ToBase64String(hash);
            return md5;
        }

        /// <summary>
        /// Last-write time in local time, formatted with FileDateFormat.
        /// </summary>
        public string FileDateTime(string FilePath)
        {
            return File.GetLastWriteTime(FilePath).ToString(ApplicationSync.FileDateFormat, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Stages into an Update folder beside the executable, using the URL from the user-scoped
        /// ProgramUpdateURL setting.
        /// </summary>
        public void DownloadUpdate()
        {
            string MyPath = Path.GetDirectoryName(Application.ExecutablePath);
            string UpdatePath = Path.Combine(MyPath, "Update");
            FetchUpdate(SyncSettings.Default.ProgramUpdateURL, MyPath, UpdatePath);
        }

        public void FetchUpdate(string BaseUrl, string ApplicationDirectory, string ApplicationUpdateDirectory)
        {
            // An unset URL makes the whole fetch a no-op, with no messages.
            if (String.IsNullOrEmpty(BaseUrl))
                return;

            if (!Directory.Exists(ApplicationUpdateDirectory))
                Directory.CreateDirectory(ApplicationUpdateDirectory);

            if (!Directory.Exists(ApplicationDirectory))
                Directory.CreateDirectory(ApplicationDirectory);

            // The listing fetched is version.xml, so clients follow whatever release
            // MakeVersionXML wrote last.
            FetchUpdate(BaseUrl, "version.xml", ApplicationDirectory, ApplicationUpdateDirectory);
        }

        public void FetchUpdate(string BaseURL, string VersionFileName, string AppDirectory, string Destination)
        {
            // Get the Version Information
            XmlDocument xmlDoc = new XmlDocument();

            // Null here means FetchFileFromServer has already reported the error, so this just
            // stops.
            byte[] versionFileData = FetchFileFromServer(String.Format("{0}/{1}", BaseURL, VersionFileName));

            if (versionFileData == null)
                return;

            MemoryStream versionFileStream = new MemoryStream(versionFileData);
            xmlDoc.Load(versionFileStream);
            // XmlDocument.Load left the stream at its end; rewinding lets ReadXml parse the same
            // bytes into the typed table.
            versionFileStream.Position = 0;

            // Empty string if the root has no versionid attribute; the value is spliced into every
            // file URL below.
            string strVersionId = xmlDoc.DocumentElement.GetAttribute("versionid");

            if (!Directory.Exists(Destination))
                Directory.CreateDirectory(Destination);

            // Determine all of the files that need updating based on the version file
            // Then call the update file for each of them..

            bool UpdateSuccess = false;
            // Set by the first listed file whose name contains PATCH\ in any case; when none is
            // listed, the local PATCH folder is cleared after the loop.
            bool HavePatches = false;
            using (VersionSchema.FileInfoDataTable FileInfo = new VersionSchema.FileInfoDataTable())
            {
                FileInfo.ReadXml(versionFileStream);

                foreach (DataRow DR in FileInfo.Rows)
                {
                    VersionSchema.FileInfoRow FI = DR as VersionSchema.FileInfoRow;
                    string LocalPath = Path.Combine(AppDirectory, FI.FileName);
                    string DestPath = Path.Combine(Destination, FI.FileName);

                    // Skips rows whose names resolve outside either folder, such as ..\..\x.dll or
                    // an absolute path.
                    if (!IsInsideDirectory(AppDirectory, LocalPath) || !IsInsideDirectory(Destination, DestPath))
                        continue;

                    // Keep existing local config files
                    if (FI.FileName.EndsWith(".config") && !FI.FileName.ToUpper().Contains("PATCH") && File.Exists(LocalPath))
                        continue;

                    // Don't copy down local DB..
                    if (FI.FileName.EndsWith(".sdf"))
                        continue;

                    if (!Directory.Exists(Path.GetDirectoryName(LocalPath)))
                        Directory.CreateDirectory(Path.GetDirectoryName(LocalPath));

                    if (!HavePatches && FI.FileName.ToUpper().Contains(@"PATCH\"))
                    {
                        OnInfoMessage(string.Format("Patch file found in version file: {0}", FI.FileName));
                        HavePatches = true;
                    }

                    // Compares against the installed copy, not the staged one; only a difference
                    // leads to staging.
                    string LocalMD5 = md5HashForFile(LocalPath);

                    // Check the md5 for the file
                    if (LocalMD5.CompareTo(FI.md5Checksum) != 0)
                    {
                        if (!Directory.Exists(Path.GetDirectoryName(DestPath)))
                            Directory.CreateDirectory(Path.GetDirectoryName(DestPath));

                        // A staged copy from an earlier interrupted run that already matches
                        // counts as success and is not downloaded again.
                        if (File.Exists(DestPath) && (FI.md5Checksum.CompareTo(md5HashForFile(DestPath)) == 0))
                        {
                            UpdateSuccess = true;
                            continue;
                        }

                        // get the file from the webRequest..
                        byte[] buffer = FetchFileFromServer(BaseURL + strVersionId + "/" + FI.FileName.Replace('\\', '/'));
                        if (buffer != null)
                        {
                            if (File.Exists(DestPath))
                                File.Delete(DestPath);

                            File.WriteAllBytes(DestPath, buffer);

                            // Set the date to match the version info
                            try
                            {
                                DateTime ArchiveDate;
                                if (DateTime.TryParseExact(FI.DateTime, ApplicationSync.FileDateFormat, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AllowLeadingWhite | System.Globalization.DateTimeStyles.AllowTrailingWhite | System.Globalization.DateTimeStyles.AllowInnerWhite | System.Globalization.DateTimeStyles.AssumeLocal, out ArchiveDate))
                                    File.SetLastWriteTime(DestPath, ArchiveDate);
                            }
                            catch (Exception e)
                            {
                                OnErrorMessage(e.Message);
                            }

                            // The staged file is rehashed; a mismatch, like a failed download,
                            // ends the loop with UpdateSuccess false, so UpdateReady is not raised
                            // and the remaining files are not checked.
                            string DestMD5 = md5HashForFile(DestPath);

                            if (FI.md5Checksum.CompareTo(DestMD5) != 0)
                            {
                                UpdateSuccess = false;
                                break;
                            }

                            UpdateSuccess = true;
                        }
                        else
                        {
                            UpdateSuccess = false;
                            break;
                        }
                    }
                }

                // Runs after the loop even when it ended early; CleanPatchDirectory keeps only
                // PATCH.LOG.
                if (!HavePatches)
                    CleanPatchDirectory(AppDirectory);
                
            }
            
            // Defer Update Message
            if (UpdateSuccess)
            {
                if (UpdateReady != null)
                    UpdateReady(this, EventArgs.Empty);
            }

        }

        /// <summary>
        /// Works for any scheme WebRequest accepts. Reads 4096-byte chunks into a MemoryStream
        /// until Read returns 0 and returns the full body; any exception, including a non-success
        /// HTTP status, is reported with URL, message and stack trace and yields null, which every
        /// caller here treats as failure.
        /// </summary>
        public byte[] FetchFileFromServer(string Url)
        {
            byte[] buffer;
            byte[] buf = new byte[4096];
            try
            {
                WebRequest webRequest = WebRequest.Create(Url);

                using (WebResponse webResponse = webRequest.GetResponse())
                {
                    using (Stream stream = webResponse.GetResponseStream())
                    {
                        using (MemoryStream ms = new MemoryStream())
                        {
                            int bytesRead = 0;

                            do
                            {
                                bytesRead = stream.Read(buf, 0, buf.Length);
                                ms.Write(buf, 0, bytesRead);
                            } while (bytesRead != 0);

                            buffer = ms.ToArray();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                OnErrorMessage(string.Format(Resources.Unable_to_fetch_file_from_server_0_1_2, Url, e.Message, e.StackTrace));

                return null;
            }

            return buffer;
        }

        public void UpdateApplication()
        {
            // Runs the copy on a thread-pool thread and returns at once; there is no completion
            // signal, and messages raised there arrive on that thread.
            ThreadPool.QueueUserWorkItem(state =>
            {
                string MyPath = Path.GetDirectoryName(Application.ExecutablePath);
                // The trailing separator matters: UpdateApplication cuts each file's relative path
                // by this string's length, and without it the remainder would start with a
                // separator, which Path.Combine treats as rooted, dropping the application folder.
                string UpdatePath = Path.Combine(MyPath, "Update") + Path.DirectorySeparatorChar;
                UpdateApplication(MyPath, UpdatePath);
            });
        }

        public void UpdateApplicationSync()
        {
            string MyPath = Path.GetDirectoryName(Application.ExecutablePath);
            // Same paths as UpdateApplication(), but runs on the caller's thread and returns when
            // copying and patching are done.
            string UpdatePath = Path.Combine(MyPath, "Update") + Path.DirectorySeparatorChar;
            UpdateApplication(MyPath, UpdatePath);
        }

        public void RestartApplication()
        {
            // Refreshes the booter from the Update folder first; its result is ignored, so an
            // existing booter is still started if the refresh fails.
            UpdateBooter();

            // Get the boot file..
            string BootPath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), String.Format("{0}-boot.exe",Path.GetFileNameWithoutExtension(Application.ExecutablePath)));
            if (!File.Exists(BootPath))
                return;

            string ExecName = Process.GetCurrentProcess().ProcessName;
            // The current process name is captured before exit and passed to the booter as its
            // only argument.
            Application.Exit();

            Process.Start(BootPath, ExecName);
        }

        public bool UpdateBooter()
        {
            // Copy the boot file to current directory only if it is newer..
            string UpdatePath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "Update");

            return UpdatePatcher(UpdatePath);
        }


        /// <summary>
        /// Mirrors every file under UpdateDirectory, subfolders included, onto ApplicationDirectoy
        /// by relative path. Each file is copied independently, so a failure is reported and the
        /// rest continue. The staging folder is deleted only if every copy succeeded, so a partial
        /// update can be retried, and patches run in either case.
        /// </summary>
        public void UpdateApplication(string ApplicationDirectoy, string UpdateDirectory)
        {
            if (!Directory.Exists(UpdateDirectory))
            {
                OnErrorMessage(string.Format(Resources.Update_directory_0_does_not_exist, UpdateDirectory));
                return;
            }

            string[] UpdateFiles = Directory.GetFiles(UpdateDirectory, "*.*", SearchOption.AllDirectories);
            bool CopyFailed = false;
            foreach (string UpdateFile in UpdateFiles)
            {
                try
                {
                    // UpdateDirectory must end with a separator for this cut to give a relative
                    // path; see UpdateApplication().
                    string RelativePath = UpdateFile.Substring(UpdateDirectory.Length);

                    string DestinationFile = Path.Combine(ApplicationDirectoy, RelativePath);

                    // The running executable is left out of the pre-delete; the overwriting copy
                    // below is still attempted for it.
                    if (File.Exists(DestinationFile) && !DestinationFile.Equals(Application.ExecutablePath))
                        File.Delete(DestinationFile);

                    File.Copy(UpdateFile, DestinationFile, true);
                    OnInfoMessage(string.Format("Successfully copied: {0}", UpdateFile));
                }
                catch (Exception e)
                {
                    CopyFailed = true;
                    OnErrorMessage(string.Format(Resources.Could_not_copy_0, UpdateFile));
                    OnErrorMessage(e.Message);
                    OnErrorMessage(e.StackTrace);
                }
            }

            // Cleanup, keeping the update when a file could not be copied..
            try
            {
                if (!CopyFailed)
                    Directory.Delete(UpdateDirectory, true);
            }
            catch (Exception e)
            {
                OnErrorMessage(e.Message);
                OnErrorMessage(e.StackTrace);
            }

            // Patches run after the copy so a PATCH folder that was just staged is already in
            // place.
            ApplyPatches(ApplicationDirectoy);
        }

        /// <summary>
        /// Fetches &lt;exe name&gt;-boot.exe from UpdateDirectory through FetchFileFromServer,
        /// writes it as new.&lt;name&gt; relative to the current working directory, and copies it
        /// over the booter beside the executable only if its MD5 differs, deleting identical
        /// copies. Returns false only when the fetch fails.
        /// </summary>
        public bool UpdatePatcher(string UpdateDirectory)
        {
            // Copy the boot file to current directory only if it is newer..
            string BootFileName = String.Format("{0}-boot.exe", Path.GetFileNameWithoutExtension(Application.ExecutablePath));
            string DestinationFile = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), BootFileName);

            // A missing booter hashes as EMPTY, so any fetched copy is installed.
            string DestinationMD5 = md5HashForFile(DestinationFile);

            string TEMP_UPDATE_FILE_NAME = string.Format("new.{0}", BootFileName);

            OnInfoMessage("Updating Updater: Copying " + TEMP_UPDATE_FILE_NAME + " to " + DestinationFile);

            byte[] buffer = FetchFileFromServer(string.Format(@"{0}\{1}", UpdateDirectory, BootFileName));
            if (buffer == null)
            {
                OnErrorMessage(string.Format(Resources.Unable_to_find_0_1_on_server, UpdateDirectory, BootFileName));
                return false;
            }

            if (File.Exists(TEMP_UPDATE_FILE_NAME))
                File.Delete(TEMP_UPDATE_FILE_NAME);

            File.WriteAllBytes(TEMP_UPDATE_FILE_NAME, buffer);

            string newMd5 = md5HashForFile(TEMP_UPDATE_FILE_NAME);

            if (DestinationMD5 != newMd5)
                File.Copy(TEMP_UPDATE_FILE_NAME, DestinationFile, true);
            else
            {
                File.Delete(TEMP_UPDATE_FILE_NAME);
            }

            return true;
        }


        /// <summary>
        /// Returns false without a network call when ProgramUpdateURL is unset.
        /// </summary>
        public bool UpdateRequired()
        {
            if (String.IsNullOrEmpty(SyncSettings.Default.ProgramUpdateURL))
                return false;

            string BaseUrl = SyncSettings.Default.ProgramUpdateURL;
            string AppDirectory = Path.GetDirectoryName(Application.ExecutablePath);
            string UpdatePath = Path.Combine(AppDirectory, "Update");

            return UpdateAvailable(BaseUrl, AppDirectory, UpdatePath);
        }

        /// <summary>
        /// Answers whether FetchUpdate would have anything to fetch, using the same listing but
        /// downloading nothing beyond it and writing no files; stops at the first file that needs
        /// fetching.
        /// </summary>
        public bool UpdateAvailable(string BaseUrl, string AppDirectory, string Destination)
        {
            // Get the Version Information
            XmlDocument xmlDoc = new XmlDocument();

            // Base URL and file name are joined with no separator, so BaseUrl is expected to end
            // with a slash.
            byte[] versionFileData = FetchFileFromServer(String.Format("{0}{1}", BaseUrl, "version.xml"));

            if (versionFileData == null)
                return false;

            MemoryStream versionFileStream = new MemoryStream(versionFileData);
            xmlDoc.Load(versionFileStream);
            versionFileStream.Position = 0;

            string strVersionId = xmlDoc.DocumentElement.GetAttribute("versionid");

            // Determine all of the files that need updating based on the version file
            // Then call the update file for each of them..
            using (VersionSchema.FileInfoDataTable FileInfo = new VersionSchema.FileInfoDataTable())
            {
                FileInfo.ReadXml(versionFileStream);

                foreach (DataRow DR in FileInfo.Rows)
                {
                    VersionSchema.FileInfoRow FI = DR as VersionSchema.FileInfoRow;
                    string LocalPath = Path.Combine(AppDirectory, FI.FileName);

                    if (!IsInsideDirectory(AppDirectory, LocalPath))
                        continue;

                    // Only non-.config files count, plus an exe.config missing locally, matched in
                    // any case: App.exe.config is ignored when present and counts when absent,
                    // while settings.config is ignored either way.
                    if ((FI.FileName.EndsWith("exe.config", StringComparison.CurrentCultureIgnoreCase) && !File.Exists(LocalPath))
                        || !FI.FileName.EndsWith(".config", StringComparison.CurrentCultureIgnoreCase))
                    {
                        // Never overwrite the local database..
                        if (FI.FileName.EndsWith(".sdf", StringComparison.CurrentCultureIgnoreCase))
                            continue;

                        // A missing folder means the file cannot exist, so an update is reported
                        // without hashing.
                        if (!Directory.Exists(Path.GetDirectoryName(LocalPath)))
                        {
                            StartFetch();
                            return true;
                        }

                        // Each path is hashed once per instance and reused on later calls.
                        if (!_LocalMD5FileCache.ContainsKey(LocalPath))
                            _LocalMD5FileCache.Add(LocalPath, md5HashForFile(LocalPath));

                        string LocalMD5 = _LocalMD5FileCache[LocalPath];

                        // Check the md5 for the file
                        if (LocalMD5.CompareTo(FI.md5Checksum) != 0)
                        {
                            StartFetch();
                            return true;
                        }
                    }

                }
            }

            return false;
        }


        void StartFetch()
        {
        }

        /// <summary>
        /// Resolves both paths to absolute form and tests a case-insensitive prefix. The separator
        /// appended to root keeps a sibling like C:\AppOld from passing as inside C:\App, and
        /// resolving .. segments catches C:\App\..\Windows\x.dll. An empty base means the current
        /// directory.
        /// </summary>
        private static bool IsInsideDirectory(string baseDirectory, string path)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;

            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }


        /// <summary>
        /// Runs one search per '|'-separated pattern and concatenates results in pattern order; a
        /// file matching two patterns appears twice.
        /// </summary>
        private static string[] GetFiles(string sourceFolder, string filters, System.IO.SearchOption searchOption)
        {
            return filters.Split('|').SelectMany(filter => System.IO.Directory.GetFiles(sourceFolder, filter, searchOption)).ToArray();
        }

        /// <summary>
        /// Runs each .exe, .bat and eligible .txt in the top level of ApplicationDirectoy\PATCH, in
        /// that pattern order, skipping any whose file name already starts a line in PATCH.LOG. One
        /// exception anywhere stops the remaining patches and is reported.
        /// </summary>
        public void ApplyPatches(string ApplicationDirectoy)
        {
            // Apply the migration patch..
            try
            {
                string PatchesDirectory = Path.Combine(ApplicationDirectoy, "PATCH");

                if (Directory.Exists(PatchesDirectory))
                {
                    string[] patches = GetFiles(PatchesDirectory, "*.exe|*.bat|*.txt", SearchOption.TopDirectoryOnly);

                    for (int i = 0; i <= patches.GetUpperBound(0); i++)
                    {
                        string patch = patches[i];

                        // .txt files are not run themselves: a name ending in _BAT gets a sibling
                        // copy with that suffix turned into an extension, fix_BAT.txt to fix.BAT,
                        // and the copy is run; _CONFIG copies are made but skipped, and other .txt
                        // files are ignored. The copy is logged under its own name, so a later run
                        // that finds fix.BAT through *.bat sees it as applied.
                        if (patch.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                        {
                            patch = RenameObfuscatedPatchFile(patch);

                            if (string.IsNullOrEmpty(patch) || patch.EndsWith(".CONFIG", StringComparison.OrdinalIgnoreCase))
                                continue;
                        }

                        if (!PreviouslyApplied(patch))
                        {
                            OnInfoMessage(string.Format("Applying patch: {0}", patch));

                            ProcessStartInfo processInfo = new ProcessStartInfo(patch);
                            // Patches run with the application folder as working directory, not
                            // PATCH.
                            processInfo.WorkingDirectory = ApplicationDirectoy;
                            
                            Process process = Process.Start(processInfo);

                            // Waits up to 60000 ms, one minute. Only a patch that exits in time is
                            // logged, whatever its exit code; one that overruns is left running,
                            // reported, and started again next time.
                            bool patchCompleted = process.WaitForExit(60000);
                            if (!patchCompleted)
                            {
                                OnErrorMessage(string.Format(Resources.Could_not_verify_patch_completion_0, patch));
                            }
                            else
                            {
                                LogPatchExecution(patch);
                            }
                        }
                        else
                        {
                            OnInfoMessage(string.Format("Bypassing previously applied patch: {0}", patch));
                        }


                    }
                }
            }
            catch (Exception e)
            {
                OnErrorMessage(e.Message);
                OnErrorMessage(e.StackTrace);
            }
        }

        /// <summary>
        /// Copies the file, overwriting, to a name built from its suffix and returns the new path,
        /// or returns an empty string when no suffix matches; the original .txt stays.
        /// </summary>
        private string RenameObfuscatedPatchFile(string patch)
        {
            string[] obfuscatedFileEndings = new string[] { "_BAT", "_CONFIG" };

            string patchName = Path.GetFileNameWithoutExtension(patch);

            foreach (var obfuscatedFileEnding in obfuscatedFileEndings)
            {
                if (patchName.EndsWith(obfuscatedFileEnding, StringComparison.OrdinalIgnoreCase))
                {
                    string baseName = patchName.Substring(0, patchName.Length - obfuscatedFileEnding.Length);
                    // Dropping the underscore keeps the suffix's own case, so _BAT gives the
                    // extension BAT.
                    string extension = obfuscatedFileEnding.Substring(1);
                    string correctedPatchFileName = baseName + "." + extension;

                    string path = Path.GetDirectoryName(patch);

                    string newPath = Path.Combine(path, correctedPatchFileName);

                    File.Copy(patch, newPath, true);

                    return newPath;
                }
            }

            return string.Empty;
        }

       

        /// <summary>
        /// Appends one line "name,local time" ending in CRLF to PATCH.LOG beside the patch; the
        /// time uses the current culture's default format, and PreviouslyApplied reads only the
        /// name.
        /// </summary>
        private void LogPatchExecution(string patch)
        {
            string patchesDirectory = Path.GetDirectoryName(patch);
            string patchLogFile = Path.Combine(patchesDirectory, "PATCH.LOG");

            File.AppendAllText(patchLogFile, string.Format("{0},{1}{2}",
                                                     Path.GetFileName(patch),
                                                     DateTime.Now.ToString(),
                                                     "\r\n"));
        }


        /// <summary>
        /// Scans PATCH.LOG beside the patch for a line beginning with its file name; no log means
        /// nothing has been applied. The prefix test is case-sensitive, so the name's case must
        /// match what was logged.
        /// </summary>
        private bool PreviouslyApplied(string patch)
        {
            string patchesDirectory = Path.GetDirectoryName(patch);
            string patchLogFile = Path.Combine(patchesDirectory, "PATCH.LOG");

            if (File.Exists(patchLogFile))
            {
                string patchName = Path.GetFileName(patch);
                string[] appliedPatches = File.ReadAllLines(patchLogFile);

                foreach (var line in appliedPatches)
                {
                    if (line.StartsWith(patchName))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Deletes every top-level file and subfolder of AppDirectory\PATCH except PATCH.LOG, so
        /// the applied-patch record outlives the patches. The first failure is reported and stops
        /// the rest of the cleanup.
        /// </summary>
        public void CleanPatchDirectory(string AppDirectory)
        {
            OnInfoMessage("Cleaning patch directory");

            string PatchDirectory = Path.Combine(AppDirectory, "PATCH");
            
            try
            {
                if (Directory.Exists(PatchDirectory))
                {
                    DirectoryInfo patchDirectory = new DirectoryInfo(PatchDirectory);

                    var infos = patchDirectory.GetFileSystemInfos();

                    foreach (var inf in infos)
                    {

                        // An entry is removed only when its parent path string equals
                        // PatchDirectory exactly and its name is not PATCH.LOG in any case.
                        if (String.Equals(Path.GetDirectoryName(inf.FullName), PatchDirectory) &&
                            !String.Equals(inf.Name, "PATCH.LOG", StringComparison.OrdinalIgnoreCase))

                        {
                            // Subfolders are removed with all their contents.
                            if ((inf.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
                            {
                                Directory.Delete(inf.FullName, true);
                            }
                            else
                            {
                                File.Delete(inf.FullName);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                OnErrorMessage(e.Message);
                OnErrorMessage(e.StackTrace);
            }
        }
    }
}
