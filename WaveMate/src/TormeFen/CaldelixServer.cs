/*
 * Checks Google Drive folders for newer firmware and software builds and downloads them, along
 * with their release notes. UpdateCheck lists each folder through GetListAsync and picks the
 * newest file that is not a release note. It compares the version in that file's name with the
 * caller's version. A newer firmware build is downloaded into UpdateFwStream, while the software
 * result is reported through NewSoftwareFound. DownloadFile runs the Drive media downloader and
 * routes its callbacks to the OnFileDownload handlers, which match the file id against the cached
 * Drive entries to set the ready, fail and exist flags that callers poll. DownloadInstaller reads
 * SwLatestVersion, so it depends on an earlier UpdateCheck having found a software entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;


using Google.Apis.Drive.v3;
using Google.Apis.Services;
using Google.Apis.Download;

using System.Windows.Forms;

namespace TormeFen {
    internal class CaldelixServer {
        private readonly string AppName = "BrivofenUpdates";
        private readonly string ApiKey = "YOUR_GOOGLE_API_KEY";

        /// <summary>
        /// Release notes are saved here under their Drive names by plain string concatenation,
        /// which works because GetTempPath ends with a directory separator.
        /// </summary>
        private string ReleaseNoteDirectory = System.IO.Path.GetTempPath();
        /// <summary>
        /// Files whose names contain this suffix are skipped when picking the latest build and are
        /// the ones ReleaseNoteCheck searches for.
        /// </summary>
        private string ReleaseNoteNameSuffix = "_ReleaseNote";


        // google drive file id
        private readonly string DirID_Fw = "YOUR_FIRMWARE_FOLDER_ID";
        private readonly string DirID_Sw = "YOUR_SOFTWARE_FOLDER_ID";

        /// <summary>
        /// Created once in the constructor and shared by every list and download request.
        /// </summary>
        private DriveService Service;

        /// <summary>
        /// Starts true so the first UpdateCheck can run; it is cleared while a check is in progress
        /// so overlapping calls return at once.
        /// </summary>
        public bool UpdateCheckComplete = true;
        public bool UpdateCheckError;

        /// <summary>
        /// Cached Drive entries keep their ids between calls, and the download handlers compare
        /// those ids to work out which file finished.
        /// </summary>
        private Google.Apis.Drive.v3.Data.File FwReleaseNote;
        private Google.Apis.Drive.v3.Data.File SwReleaseNote;
        public string FwReleaseNotePath = string.Empty;
        public string SwReleaseNotePath = string.Empty;

        public bool FwReleaseNoteExist;
        public bool SwReleaseNoteExist;

        private Google.Apis.Drive.v3.Data.File FwLatestVersion;
        private Google.Apis.Drive.v3.Data.File SwLatestVersion;

        /// <summary>
        /// Set and cleared by UpdateCheck, DownloadInstaller and the download handlers so callers
        /// can poll the outcome of asynchronous work.
        /// </summary>
        public bool UpdateFwReady = false;
        public bool UpdateFwFail = false;
        public bool UpdateSwReady = false;
        public bool UpdateSwFail = false;
        private string UpdateSwFilePath = string.Empty;
        public bool UpdateDownloading = false;
        /// <summary>
        /// Replaced by a new stream each time a newer firmware download starts; UpdateFwReady
        /// becomes true only when its length equals the Drive file size.
        /// </summary>
        public MemoryStream UpdateFwStream;

        public event EventHandler FileDownloadProgress;
        public event EventHandler FileDownloadComplete;
        public event EventHandler FileDownloadFail;
        public event EventHandler NewSoftwareFound;
        public event EventHandler ReleaseNoteFound;

        public CaldelixServer() {
            // intialise API client
            Service = new DriveService(new BaseClientService.Initializer() {
                ApiKey = ApiKey,
                ApplicationName = AppName,
            });
        }

        /// <summary>
        /// Counts the release notes that finished downloading: 0, 1 or 2.
        /// </summary>
        public int GetUpdateMsgCount() {
            int c = 0;
            if (FwReleaseNoteExist)
                c++;
            if (SwReleaseNoteExist)
                c++;
            return c;
        }

        public string GetUpdateMsg() {
            return "";
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so a'b becomes a\'b. In the other
        /// order the added backslash would be doubled to a\\'b, which would end the quoted string.
        /// Null passes through unchanged.
        /// </summary>
        private static string EscapeQueryValue(string value) {
            if (value == null)
                return null;
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Lists the children of parentFolder whose names contain keyWord and are not trashed. Only
        /// the first page, of at most 100 entries, is returned. Any exception yields null, which
        /// callers treat as an error.
        /// </summary>
        private async Task<Google.Apis.Drive.v3.Data.FileList> GetListAsync(string parentFolder, string keyWord, bool isFolder) {
            var request = Service.Files.List();
            request.Q = string.Format("'{0}' in parents and name contains '{1}'", EscapeQueryValue(parentFolder), EscapeQueryValue(keyWord));
            // isFolder true gives "mimeType = folder" and false gives "mimeType != folder", so
            // either only folders or only files are listed.
            request.Q += string.Format(" and mimeType {0}= 'application/vnd.google-apps.folder' and trashed = false", isFolder ? "" : "!");
            request.PageSize = 100;
            request.Fields = "nextPageToken, files(id, name, size)";
            try {
                return await request.ExecuteAsync();
            } catch (Exception) {
                return null;
            }
        }

        /// <summary>
        /// Async void, so callers cannot await it; they learn the result from UpdateCheckComplete,
        /// the flags and NewSoftwareFound. An empty SwName or ModelName skips that half of the
        /// check.
        /// </summary>
        public async void UpdateCheck(string SwName = "", string SwVersion = "", string ModelName = "", string ModelVersion = "") {
            if (!UpdateCheckComplete)
                return;

            UpdateCheckComplete = false;
            UpdateCheckError = false;
            NewSoftwareEventArgs e = new NewSoftwareEventArgs() {
                Success = true
            };

            // The firmware lookup runs again only when nothing is cached or the cached name lacks
            // the current model name, so switching models triggers a fresh listing.
            if (ModelName.Length > 0 && (FwLatestVersion == null || !FwLatestVersion.Name.Contains(ModelName))) {
                Google.Apis.Drive.v3.Data.FileList fwFolder = await GetListAsync(DirID_Fw, ModelName, false);
                if (fwFolder != null) {
                    if (fwFolder.Files != null && fwFolder.Files.Count > 0) {
                        // Sorting by name ascending and walking back from the end picks the
                        // greatest name that is not a release note. The ordering is by string, so
                        // M_1.2 sorts after M_1.10.
                        var list = fwFolder.Files.OrderBy(x => x.Name).ToList();
                        for (int i = list.Count - 1; i >= 0; i--) {
                            if (!list[i].Name.Contains(ReleaseNoteNameSuffix)) {
                                FwLatestVersion = list[i];
                                break;
                            }
                        }
                    }
                } else
                    UpdateCheckError = true;
            }

            // Once a software entry is cached it is reused for the life of the instance. Only a
            // failed software listing sets Success to false; a failed firmware listing sets
            // UpdateCheckError alone.
            if (SwName.Length > 0 && SwLatestVersion == null) {
                Google.Apis.Drive.v3.Data.FileList appFolder = await this.GetListAsync(DirID_Sw, SwName, false);
                if (appFolder != null) {
                    if (appFolder.Files != null && appFolder.Files.Count > 0) {
                        var list = appFolder.Files.OrderBy(x => x.Name).ToList();
                        for (int i = list.Count - 1; i >= 0; i--) {
                            if (!list[i].Name.Contains(ReleaseNoteNameSuffix)) {
                                SwLatestVersion = list[i];
                                break;
                            }
                        }
                    }
                }
                else {
                    UpdateCheckError = true;
                    e.Success = false;
                }
            }
            if (!UpdateCheckError) {
                if (ModelName.Length > 0 && FwLatestVersion != null) {
                    // The firmware name is expected to be the model name, an underscore and the
                    // version, with no extension: X1_2.3.1 gives 2.3.1.
                    Version v1 = new Version(FwLatestVersion.Name.Replace(ModelName + "_", ""));
                    Version v2 = new Version(ModelVersion);
                    // A download starts only if the build is newer and none is flagged as running.
                    // Both flags are reset and a fresh stream is created first.
                    if (v1.CompareTo(v2) > 0 && !UpdateDownloading) {                        
                        UpdateFwReady = UpdateFwFail = false;
                        UpdateFwStream = new MemoryStream();
                        // DownloadFile returns only when the download ends, so this call waits for
                        // the whole firmware image.
                        if (!DownloadFile(FwLatestVersion, UpdateFwStream, false)) {
                            UpdateCheckError = true;
                        }
                    }
                }
                if (SwName.Length > 0 && SwLatestVersion != null) {
                    // The extension is stripped before the prefix: App_1.4.0.exe gives 1.4.0.
                    string version = Path.GetFileNameWithoutExtension(SwLatestVersion.Name).Replace(SwName + "_", "");
                    Version v1 = new Version(version);
                    Version v2 = new Version(SwVersion);
                    // When the build is not newer, Version stays null, so handlers read null with
                    // Success true as "no update".
                    if (v1.CompareTo(v2) > 0) {
                        e.Version = version;
                    }
                }
            }
            // Cleared before the event is raised so a NewSoftwareFound handler can start another
            // check.
            UpdateCheckComplete = true;
            if (SwName.Length > 0) {
                OnNewSoftwareFound(e);
            }
        }

        /// <summary>
        /// Looks up model and software release notes and writes them to the temp directory. The
        /// exist flags are cleared here and set true only by OnFileDownloadComplete, which also
        /// raises ReleaseNoteFound. The firmware note is the first entry returned; the software
        /// note is the first by name.
        /// </summary>
        public async void ReleaseNoteCheck(string SwName, string ModelName) {
            if (ModelName.Length > 0) {
                FwReleaseNoteExist = false;
                Google.Apis.Drive.v3.Data.FileList fwFolder = await GetListAsync(DirID_Fw, ModelName + ReleaseNoteNameSuffix, false);
                if (fwFolder != null && fwFolder.Files != null && fwFolder.Files.Count > 0) {
                    FwReleaseNote = fwFolder.Files[0];
                }
                // A note cached by an earlier call is downloaded again even when this listing
                // found nothing.
                if (FwReleaseNote != null) {
                    FwReleaseNotePath = ReleaseNoteDirectory + FwReleaseNote.Name;
                    try {
                        // FileMode.Create truncates an existing copy; an IOException, such as the
                        // file being held open, leaves the note flag false.
                        using (var stream = new System.IO.FileStream(FwReleaseNotePath, System.IO.FileMode.Create, System.IO.FileAccess.Write)) {
                            DownloadFile(FwReleaseNote, stream, false);
                        }
                    }
                    catch (IOException) {
                        // the note's file is in use: no note this time
                    }
                }
            }
            if (SwName.Length > 0) {
                SwReleaseNoteExist = false;
                Google.Apis.Drive.v3.Data.FileList appFolder = await this.GetListAsync(DirID_Sw, SwName + ReleaseNoteNameSuffix, false);
                if (appFolder != null && appFolder.Files != null && appFolder.Files.Count > 0) {
                    var list = appFolder.Files.OrderBy(x => x.Name).ToList();
                    SwReleaseNote = list[0];
                }
                if (SwReleaseNote != null) {
                    SwReleaseNotePath = ReleaseNoteDirectory + SwReleaseNote.Name;
                    try {
                        using (var stream = new FileStream(SwReleaseNotePath, FileMode.Create, System.IO.FileAccess.Write)) {
                            DownloadFile(SwReleaseNote, stream, false);
                        }
                    }
                    catch (IOException) {
                        // the note's file is in use: no note this time
                    }
                }                
            }
        }

        /// <summary>
        /// Handlers in this class raise it with null arguments.
        /// </summary>
        protected virtual void OnReleaseNoteFound(EventArgs e) {
            ReleaseNoteFound?.Invoke(this, e);
        }

        /// <summary>
        /// The finished id is matched against the four cached entries in order, and only the first
        /// match is acted on. Firmware counts as ready only if the stream holds exactly the Drive
        /// size, e.g. 524288 bytes for a 524288-byte file. Every completion clears
        /// UpdateDownloading and raises FileDownloadComplete.
        /// </summary>
        protected virtual void OnFileDownloadComplete(FileDownloadEventArgs e) {

            if (FwLatestVersion != null && e.Id.CompareTo(FwLatestVersion.Id) == 0) {
                if (UpdateFwStream.Length == FwLatestVersion.Size)
                    UpdateFwReady = true;
            }
            else if (SwLatestVersion != null && e.Id.CompareTo(SwLatestVersion.Id) == 0) {
                UpdateSwReady = true;
            }
            else if (SwReleaseNote != null && e.Id.CompareTo(SwReleaseNote.Id) == 0) {
                SwReleaseNoteExist = true;
                OnReleaseNoteFound(null);
            }
            else if (FwReleaseNote != null && e.Id.CompareTo(FwReleaseNote.Id) == 0) {
                FwReleaseNoteExist = true;
                OnReleaseNoteFound(null);
            }
            UpdateDownloading = false;         
            FileDownloadComplete?.Invoke(this, e);
        }

        /// <summary>
        /// Mirrors the completion handler: it marks the matching entry failed or its note absent,
        /// clears UpdateDownloading and raises FileDownloadFail.
        /// </summary>
        protected virtual void OnFileDownloadFail(FileDownloadEventArgs e) {

            if (FwLatestVersion != null && e.Id.CompareTo(FwLatestVersion.Id) == 0)
                UpdateFwFail = true;
            else if (SwLatestVersion != null && e.Id.CompareTo(SwLatestVersion.Id) == 0)
                UpdateSwFail = true;
            else if (SwReleaseNote != null && e.Id.CompareTo(SwReleaseNote.Id) == 0)
                SwReleaseNoteExist = false;
            else if (FwReleaseNote != null && e.Id.CompareTo(FwReleaseNote.Id) == 0) 
                FwReleaseNoteExist = false;
            UpdateDownloading = false;
            FileDownloadFail?.Invoke(this, e);
        }

        protected virtual void OnFileDownloadProgress(FileDownloadEventArgs e) {
            FileDownloadProgress?.Invoke(this, e);
        }

        protected virtual void OnNewSoftwareFound(NewSoftwareEventArgs e) {
            NewSoftwareFound?.Invoke(this, e);
        }

        /// <summary>
        /// Writes the installer into the folder under its Drive name with progress events on. Any
        /// exception, including one from SwLatestVersion being null, returns false.
        /// </summary>
        public bool DownloadInstaller(string path) {
            try {
                UpdateSwFilePath = path;
                UpdateSwFail = UpdateSwReady = false;
                using (var stream = new FileStream(path + "\\" + SwLatestVersion.Name, FileMode.Create, System.IO.FileAccess.Write)) {
                    return DownloadFile(SwLatestVersion, stream, true);
                }
            }
            catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// True only when the file exists and its length matches filesize exactly.
        /// </summary>
        private bool DownloadFileVerify(string filename, long filesize) {
            var targetFileInfo = new FileInfo(filename);
            if (targetFileInfo.Exists && targetFileInfo.Length == filesize) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Downloads synchronously into stream and returns true when the final status is Completed.
        /// The chunk size is capped at a quarter of the file so progress arrives in about four
        /// steps or more; a 1000000-byte file gives chunks of at most 250000.
        /// </summary>
        private bool DownloadFile(Google.Apis.Drive.v3.Data.File file, Stream stream, bool progressEvent) {

            var request = Service.Files.Get(file.Id);
            long downloadSize = (long)file.Size;
            if (request.MediaDownloader.ChunkSize > (int)(downloadSize / 4))
                request.MediaDownloader.ChunkSize = (int)(downloadSize / 4);
            request.MediaDownloader.ProgressChanged += (Google.Apis.Download.IDownloadProgress progress) => {
                switch (progress.Status) {
                    // Subscriber exceptions are swallowed so they cannot escape into the
                    // downloader callback.
                    case DownloadStatus.Completed: {
                        try {
                            FileDownloadEventArgs args = new FileDownloadEventArgs() {
                                Id = file.Id,
                                Name = file.Name
                            };
                            OnFileDownloadComplete(args);
                        } catch {

                        }
                    }
                    break;
                    case DownloadStatus.Downloading: {
                        if (progressEvent) {
                            FileDownloadEventArgs args = new FileDownloadEventArgs() {
                                Id = file.Id
                            };
                            if (downloadSize == 0)
                                args.Progress = 0;
                            else {
                                // Percent of the Drive size: 300000 of 1200000 bytes gives 25. It
                                // is clamped so a reported overshoot never exceeds 100.
                                args.Progress = (int)(progress.BytesDownloaded * 100 / downloadSize);
                                if (args.Progress > 100)
                                    args.Progress = 100;
                            }
                            OnFileDownloadProgress(args);
                        }
                    }
                    break;
                    case DownloadStatus.Failed: {
                        try {
                            FileDownloadEventArgs args = new FileDownloadEventArgs() {
                                Id = file.Id,
                                Name = file.Name
                            };
                            OnFileDownloadFail(args);
                        } catch {

                        }
                    }
                    break;
                }
            };
            try {
                // Set before starting; the completion or failure handler clears it, and so does an
                // exception here.
                UpdateDownloading = true;
                return request.Download(stream).Status == DownloadStatus.Completed;
            }
            catch (Exception) {
                UpdateDownloading = false;
                return false;
            }
        }

        /// <summary>
        /// Returns a copy of the whole buffer, or null if reading fails.
        /// </summary>
        private byte[] ConvertMemoryStreamToArray(MemoryStream input) {
            try {
                return input.ToArray();
            }
            catch (Exception) {
                return null;
            }
        }        

        /// <summary>
        /// MemoryStream.WriteTo writes the entire contents regardless of Position. The method
        /// returns false on any failure.
        /// </summary>
        private bool SaveStream (MemoryStream stream, string saveTo) {
            try {
                using (FileStream targetStream = new FileStream(saveTo, FileMode.Create, System.IO.FileAccess.Write)) {
                    stream.WriteTo(targetStream);
                }
                return true;
            }
            catch (Exception) {
                return false;
            }
        }
    }

    /// <summary>
    /// Id is always set. Name is filled only for completion and failure, and Progress (0 to 100)
    /// only for progress events.
    /// </summary>
    public class FileDownloadEventArgs : EventArgs {
        public string Id { get; set; }
        public string Name { get; set; }
        public int Progress { get; set; }
        public FileDownloadEventArgs() { }
    }

    /// <summary>
    /// Version is null when no newer software was found. Success is false when the software folder
    /// listing failed.
    /// </summary>
    public class NewSoftwareEventArgs : EventArgs {
        public string Version { get; set; }
        public bool Success { get; set; }
        public NewSoftwareEventArgs() {}
}

}
