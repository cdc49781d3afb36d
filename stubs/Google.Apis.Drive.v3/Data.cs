// Stands in for Google.Apis.Drive.v3 (Data.File, Data.FileList), backed by a local folder: see DriveService.cs.
using System.Collections.Generic;

namespace Google.Apis.Drive.v3.Data {
    public class File {
        public string Id { get; set; }
        public string Name { get; set; }
        public long? Size { get; set; }
    }

    public class FileList {
        public IList<File> Files { get; set; }
        public string NextPageToken { get; set; }
    }
}
