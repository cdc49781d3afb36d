// Stands in for Google.Apis.Drive.v3 (DriveService, Files.List, Files.Get and its download), backed by a local folder:
// the folder that GOOGLE_DRIVE_DIR names holds one sub-folder per Drive folder id; a file's id is "<folder id>/<name>".
// When that folder is missing, requests fail as they would with no network.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Google.Apis.Download;
using Google.Apis.Services;

namespace Google.Apis.Drive.v3 {
    public class DriveService {
        public const string StoreVariable = "GOOGLE_DRIVE_DIR";

        /// <summary>
        /// The initializer is ignored here, while the real DriveService uses its credentials and
        /// application name on every request.
        /// </summary>
        public DriveService(BaseClientService.Initializer initializer) { }

        public FilesResource Files { get; } = new FilesResource();

        internal static string Store() {
            string dir = Environment.GetEnvironmentVariable(StoreVariable);
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                throw new HttpRequestException("Drive cannot be reached: " + StoreVariable + " names no folder (" + dir + ").");
            return dir;
        }
    }

    public class FilesResource {
        public ListRequest List() => new ListRequest();

        public GetRequest Get(string fileId) => new GetRequest(fileId);

        public class ListRequest {
            public string Q { get; set; }
            public int? PageSize { get; set; }
            /// <summary>
            /// Never read: results always carry Id, Name and Size, where the real API returns only
            /// the fields named.
            /// </summary>
            public string Fields { get; set; }

            public Task<Data.FileList> ExecuteAsync() => Task.Run(() => Execute());

            // Q: clauses joined by "and": '<id>' in parents, name contains '<s>', mimeType =|!= '<s>', trashed = false|true.
            private Data.FileList Execute() {
                string store = DriveService.Store();
                var tokens = Regex.Matches(Q ?? "", @"'(?:[^'\\]|\\.)*'|!=|=|[^\s=!']+").Cast<Match>().Select(m => m.Value).ToList();
                string parent = null;
                var tests = new List<Func<string, bool, bool>>();
                for (int i = 0; i < tokens.Count; i += 4) {
                    if (i + 2 >= tokens.Count || (i + 3 < tokens.Count && tokens[i + 3] != "and"))
                        throw new GoogleApiException("drive", "Invalid Value: q");
                    string a = tokens[i], op = tokens[i + 1], b = tokens[i + 2];
                    // Unlike the real API, a mimeType clause here only tells folders from other
                    // entries, so any non-folder type matches every file, and trashed = true
                    // matches nothing.
                    if (op == "in" && b == "parents")
                        parent = Literal(a);
                    else if (a == "name" && op == "contains")
                        tests.Add((name, folder) => name.IndexOf(Literal(b), StringComparison.OrdinalIgnoreCase) >= 0);
                    else if (a == "mimeType" && (op == "=" || op == "!="))
                        tests.Add((name, folder) => (folder == (Literal(b) == "application/vnd.google-apps.folder")) == (op == "="));
                    else if (a == "trashed" && op == "=")
                        tests.Add((name, folder) => b == "false");
                    else
                        throw new GoogleApiException("drive", "Invalid Value: q");
                }
                if (parent == null)
                    throw new GoogleApiException("drive", "This stand-in answers only queries with '<id>' in parents.");
                string dir = Path.Combine(store, parent);
                if (!Directory.Exists(dir))
                    throw new GoogleApiException("drive", "File not found: " + parent + ".");
                var files = Directory.GetFileSystemEntries(dir).OrderBy(p => p, StringComparer.Ordinal)
                    .Select(p => new { Path = p, Name = Path.GetFileName(p), Folder = Directory.Exists(p) })
                    .Where(e => tests.All(t => t(e.Name, e.Folder)))
                    .Select(e => new Data.File { Id = parent + "/" + e.Name, Name = e.Name, Size = e.Folder ? (long?)null : new FileInfo(e.Path).Length })
                    .ToList();
                int pageSize = PageSize ?? 100;
                // The token is only the page size as text, and there is no PageToken to send back,
                // so only the first page can be read, unlike with the real API.
                return new Data.FileList {
                    Files = files.Take(pageSize).ToList(),
                    NextPageToken = files.Count > pageSize ? pageSize.ToString() : null
                };
            }

            private static string Literal(string token) {
                if (token.Length < 2 || token[0] != '\'')
                    throw new GoogleApiException("drive", "Invalid Value: q");
                return Regex.Replace(token.Substring(1, token.Length - 2), @"\\(.)", "$1");
            }
        }

        public class GetRequest {
            private readonly string fileId;

            internal GetRequest(string fileId) { this.fileId = fileId; }

            public FileDownloader MediaDownloader { get; } = new FileDownloader();

            public IDownloadProgress Download(Stream stream) => MediaDownloader.Download(fileId, stream);
        }
    }

    // Copies a stored file into a stream chunk by chunk, reporting Downloading after each chunk, then Completed or Failed.
    public class FileDownloader {
        public int ChunkSize { get; set; } = 10 * 1024 * 1024;

        public event Action<IDownloadProgress> ProgressChanged;

        internal IDownloadProgress Download(string fileId, Stream stream) {
            long done = 0;
            try {
                using (var source = File.OpenRead(Path.Combine(DriveService.Store(), fileId))) {
                    var buffer = new byte[Math.Max(ChunkSize, 1)];
                    int n;
                    while ((n = source.Read(buffer, 0, buffer.Length)) > 0) {
                        stream.Write(buffer, 0, n);
                        done += n;
                        Report(new Progress(DownloadStatus.Downloading, done, null));
                    }
                }
            } catch (Exception ex) {
                return Report(new Progress(DownloadStatus.Failed, done, ex));
            }
            return Report(new Progress(DownloadStatus.Completed, done, null));
        }

        private IDownloadProgress Report(IDownloadProgress progress) {
            ProgressChanged?.Invoke(progress);
            return progress;
        }

        private class Progress : IDownloadProgress {
            public Progress(DownloadStatus status, long bytes, Exception exception) {
                Status = status;
                BytesDownloaded = bytes;
                Exception = exception;
            }

            public DownloadStatus Status { get; }
            public long BytesDownloaded { get; }
            public Exception Exception { get; }
        }
    }
}
