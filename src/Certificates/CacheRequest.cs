/*
 * Holds one cache request: its path, its owning CacheFile, an offset and size that default to -1,
 * and completion, load and error state.
 */
using System;

namespace Certificates {
    class CacheRequest {
        public Exception Error = null;
        public bool Completed = false;
        public CacheFile OwnerFile;
        public bool Loaded;
        public string FilePath = "";
        public long Offset = -1;
        public long Size = -1;
        public string Label = "";
        
        public CacheRequest(string path, CacheFile cacheFile) {
            FilePath = path;
            OwnerFile = cacheFile;
        }
    }
}
