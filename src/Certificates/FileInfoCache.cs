using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Net.Sockets;

namespace Certificates
{
    /// <summary>
    /// A collection that stores file informations of a folder.
    /// </summary>
    public class DirectoryCache
    {
        /// <summary>
        /// When this file list was refreshed.
        /// </summary>
        public System.DateTime LastUpdated
        {
            get
            {
                return _lastUpdated;
            }
            set
            {
                _lastUpdated = value;
            }
        }

        /// <summary>
        /// Return the number of files stored in this collection.
        /// </summary>
        /// <returns></returns>
        public int GetCount()
        {
            return _order.Count;
        }

        /// <summary>
        /// Returns the sequence number of this file list. It is increased every time
        /// a new file is added.
        /// </summary>
        /// <returns></returns>
        public int GetSequence()
        {
            return _sequence;
        }

        /// <summary>
        /// Store a file information. This method also updates the tag property
        /// of the file.
        /// </summary>
        public void AddEntry(string name, SaveState state)
        {
            // An existing name keeps its old tag so its index position is unchanged, and the
            // sequence number is not advanced.
            if (_entries.ContainsKey(name))
            {
                state.Tag = _entries[name].Tag;
                _entries[name] = state;
                return;
            }
            // A tag of -1 marks a new entry: it goes to the end and takes the current sequence
            // number as its tag. Any other tag is treated as a requested position, e.g. tag 2 with
            // 5 names inserts at index 2 and shifts later names down; a tag past the end appends.
            if (state.Tag == -1)
            {
                _order.Add(name);
                state.Checksum = (state.Comment + state.Title).GetHashCode();
                state.Tag = _sequence;
            }
            else if (state.Tag < _order.Count)
            {
                _order.Insert(state.Tag, name);
            }
            else
            {
                _order.Add(name);
            }
            // Advanced for every newly added name, so it changes when the set of names grows but
            // not on replacement or removal.
            _sequence++;
            _entries[name] = state;
        }

        /// <summary>
        /// Remove a file from the collection.
        /// </summary>
        public void RemoveEntry(string name)
        {
            if (_entries.ContainsKey(name))
            {
                _entries.Remove(name);
                _order.Remove(name);
            }
        }

        /// <summary>
        /// Find a file information from the collection by the given index.
        /// If wildcards matching is used, this index is the tag property of the file.
        /// </summary>
        [System.Runtime.CompilerServices.IndexerName("Item")]
        public SaveState this[int index, string pattern]
        {
            get
            {
                List<string> keys = GetKeysForPattern(pattern);
                SaveState state = null;
                if (index >= 0 && index < keys.Count)
                {
                    state = _entries[keys[index]];
                    // A hit on the fast path requires the entry at position index to carry that
                    // tag; otherwise the scan below searches every key for a matching tag. Tags go
                    // stale after removals or filtered rebuilds, so position and tag can disagree.
                    if (state.Tag == index)
                    {
                        return state;
                    }
                }
                for (int i = 0; i < keys.Count; i++)
                {
                    state = _entries[keys[i]];
                    if (state.Tag == index)
                    {
                        return state;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Find a file information from the collection by the given name.
        /// </summary>
        [System.Runtime.CompilerServices.IndexerName("Item")]
        public SaveState this[string name]
        {
            get
            {
                if (_entries.ContainsKey(name))
                {
                    return _entries[name];
                }
                return null;
            }
        }

        /// <summary>
        /// Get all file names.
        /// </summary>
        public List<string> GetKeys()
        {
            // Names come from the dictionary, not _order, so they are not in the stored order.
            return new List<string>(_entries.Keys);
        }

        /// <summary>
        /// Get all file information.
        /// </summary>
        public List<SaveState> GetEntries()
        {
            List<SaveState> result = new List<SaveState>();
            for (int i = 0; i < _order.Count; i++)
            {
                result.Add(_entries[_order[i]]);
            }
            return result;
        }

        /// <summary>
        /// Clone the internal data to a dictionary.
        /// </summary>
        public Dictionary<string, SaveState> GetEntryMap()
        {
            return new Dictionary<string, SaveState>(_entries);
        }

        /// <summary>
        /// Return all items whose Enabled flag is set, or null if there are none.
        /// </summary>
        /// <returns></returns>
        public List<SaveState> GetFlaggedEntries()
        {
            List<SaveState> result = null;
            foreach (KeyValuePair<string, SaveState> pair in _entries)
            {
                if (pair.Value.Enabled)
                {
                    if (result == null)
                    {
                        result = new List<SaveState>();
                    }
                    result.Add(pair.Value);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the key list used for index lookups and rewrites every Tag to match it. A
        /// non-empty pattern other than "*" builds a filtered list once per distinct pattern, and
        /// tags become positions in that filtered list. Returning to "" or "*" renumbers all tags
        /// to their position in _order, but only if a filtered list existed.
        /// </summary>
        private List<string> GetKeysForPattern(string pattern)
        {
            if (pattern == "" || pattern == "*")
            {
                if (_filteredKeys != null)
                {
                    _currentPattern = "";
                    _filteredKeys = null;
                    for (int i = 0; i < _order.Count; i++)
                    {
                        _entries[_order[i]].Tag = i;
                    }
                }
                // This returns the live _order list, not a copy; callers must not modify it.
                return _order;
            }
            // The filtered list is reused while the pattern is unchanged, so entries added or
            // removed since then are not reflected until the pattern changes.
            if (_currentPattern != pattern)
            {
                _currentPattern = pattern;
                _filteredKeys = new List<string>();
                foreach (KeyValuePair<string, SaveState> pair in _entries)
                {
                    if (WildcardMatcher.IsMatchIgnoreCase(pair.Value.Title, _currentPattern, true))
                    {
                        _filteredKeys.Add(pair.Key);
                        pair.Value.Tag = _filteredKeys.Count - 1;
                    }
                }
            }
            return _filteredKeys;
        }

        private Dictionary<string, SaveState> _entries = new Dictionary<string, SaveState>();

        private List<string> _order = new List<string>();

        private System.DateTime _lastUpdated = System.DateTime.MinValue;

        private string _currentPattern = "*";

        private int _sequence;

        private List<string> _filteredKeys;
    }

    /// <summary>
    /// Cache collection of the folder file information.
    /// 
    /// This collection uses folder paths as keys, e.g. the root folder has a key "". The file lists are
    /// stored in Dictionaries. Because the files need to be sorted, Dictionaries cannot store
    /// any sorting information so that we use another List object to store the order. When multiple
    /// threads access the internal collection, the collection must be locked first.
    /// </summary>
    public class FileCache
    {
        private string _updatingFile;

        /// <summary>
        /// When the update thread is refreshing the file lists, this property stores the folder
        /// path that is currently refreshing.
        /// </summary>
        public string UpdatingFile
        {
            get
            {
                return _updatingFile;
            }
            // Setting null clears the owning thread id, and the finish message logs the path that
            // was being updated before it is cleared.
            set
            {
                if (value == null)
                {
                    _updatingThreadId = -1L;
                    Logger.Log(6, "[FileInfo] Finish updating '" + _updatingFile + "'.");
                }
                else
                {
                    _updatingThreadId = Thread.CurrentThread.ManagedThreadId;
                    Logger.Log(6, "[FileInfo] Start updating '" + value + "'.");
                }
                _updatingFile = value;
            }
        }

        /// <summary>
        /// Check if another thread is updating the given directory now.
        /// </summary>
        public bool IsBeingUpdated(string path)
        {
            // True only when a different thread is refreshing exactly this path; the refreshing
            // thread itself gets false.
            return _updatingFile != null && _updatingFile == path && Thread.CurrentThread.ManagedThreadId != _updatingThreadId;
        }

        /// <summary>
        /// Update a file to the collection. 
        /// </summary>
        public void SetEntry(string folder, string name, SaveState state)
        {
            lock (_directories)
            {
                DirectoryCache directory = null;
                if (!_directories.TryGetValue(folder, out directory))
                {
                    directory = new DirectoryCache();
                    _directories[folder] = directory;
                }
                directory.AddEntry(name, state);
            }
        }

        /// <summary>
        /// Remove a file from the collection.
        /// </summary>
        public void RemoveEntryFromDirectory(string folder, string name)
        {
            lock (_directories)
            {
                if (_directories.ContainsKey(folder))
                {
                    _directories[folder].RemoveEntry(name);
                }
                // Folder keys are the parent path plus name plus "/", e.g. folder "a/" and name
                // "b" drop the cached listing "a/b/".
                if (_directories.ContainsKey(folder + name + "/"))
                {
                    _directories.Remove(folder + name + "/");
                }
            }
        }

        /// <summary>
        /// Remove an entire file list in the collection.
        /// </summary>
        public void RemoveDirectory(string folder)
        {
            lock (_directories)
            {
                _directories.Remove(folder);
            }
        }

        /// <summary>
        /// Update a file list in the collection. This method also stores the
        /// changed paths so that the driver can know which files and folders
        /// were changed after that.
        /// </summary>
        public void DiffDirectory(string folder, Dictionary<string, SaveState> newEntries, ref List<string> added, ref List<string> changed, ref List<string> removed)
        {
            lock (_directories)
            {
                DirectoryCache directory = null;
                Dictionary<string, SaveState> oldEntries = new Dictionary<string, SaveState>();
                // An empty new listing skips the comparison, so nothing is reported as added or
                // removed and oldEntries stays empty.
                if (_directories.TryGetValue(folder, out directory) && newEntries.Count > 0)
                {
                    oldEntries = directory.GetEntryMap();
                    foreach (KeyValuePair<string, SaveState> newPair in newEntries)
                    {
                        if (!oldEntries.ContainsKey(newPair.Key))
                        {
                            added.Add(folder + newPair.Key);
                        }
                    }
                    foreach (KeyValuePair<string, SaveState> oldPair in oldEntries)
                    {
                        if (!newEntries.ContainsKey(oldPair.Key))
                        {
                            removed.Add(folder + oldPair.Key);
                            continue;
                        }
                        SaveState newState = newEntries[oldPair.Key];
                        SaveState oldState = oldEntries[oldPair.Key];
                        // Only entries hidden in both the old and the new listing are compared, by
                        // Serial; visible entries are never reported as changed here.
                        if (!newState.Visible && !oldState.Visible && newState.Serial != oldState.Serial)
                        {
                            changed.Add(folder + oldPair.Key);
                        }
                    }
                }
                // Cached subfolders under this folder whose path does not start with any old entry
                // name are reported as added, so their cached listings are dropped below. With
                // oldEntries empty, every deeper cached folder is reported.
                foreach (KeyValuePair<string, DirectoryCache> dirPair in _directories)
                {
                    if (dirPair.Key.Length > folder.Length && dirPair.Key.StartsWith(folder))
                    {
                        bool found = false;
                        foreach (KeyValuePair<string, SaveState> oldPair in oldEntries)
                        {
                            if (dirPair.Key.StartsWith(folder + oldPair.Key))
                            {
                                found = true;
                                break;
                            }
                        }
                        if (!found && !added.Contains(dirPair.Key))
                        {
                            added.Add(dirPair.Key);
                        }
                    }
                }
                // Every path in added, including new file paths, is removed from the cache keys, so a
                // stale listing under that path does not survive.
                foreach (string path in added)
                {
                    _directories.Remove(path);
                }
                // The folder always ends up cached with a fresh time stamp, even if it was not cached
                // before; its entries are not filled in here.
                if (directory == null)
                {
                    directory = new DirectoryCache();
                    _directories.Add(folder, directory);
                }
                directory.LastUpdated = System.DateTime.Now;
            }
        }

        /// <summary>
        /// Check if contains a file list with the given name.
        /// </summary>
        public bool ContainsDirectory(string folder)
        {
            lock (_directories)
            {
                return _directories.ContainsKey(folder);
            }
        }

        /// <summary>
        /// Check if the given folder is an empty folder, i.e. no file was stored
        /// in this folder.
        /// </summary>
        public bool IsDirectoryEmpty(string folder)
        {
            lock (_directories)
            {
                // The lock is taken again inside ContainsDirectory; Monitor locks are reentrant,
                // so this does not block.
                if (ContainsDirectory(folder))
                {
                    return _directories[folder].GetCount() == 0;
                }
                return true;
            }
        }

        /// <summary>
        /// Check if the file list of the given directory is missing or older than
        /// the given number of seconds.
        /// </summary>
        public bool IsDirectoryExpired(string folder, int seconds)
        {
            // A zero or negative limit always counts as expired, forcing a refresh.
            if (seconds <= 0)
            {
                return true;
            }
            lock (_directories)
            {
                DirectoryCache directory;
                if (_directories.TryGetValue(folder, out directory))
                {
                    TimeSpan age = System.DateTime.Now - directory.LastUpdated;
                    // Compares in milliseconds, e.g. 30 seconds expires once the age exceeds 30000
                    // ms. A folder never refreshed keeps DateTime.MinValue and so counts as
                    // expired.
                    return (long)age.TotalMilliseconds > seconds * 1000;
                }
                return true;
            }
        }

        /// <summary>
        /// Get the paths of all files stored in the given file list.
        /// </summary>
        public List<string> GetEntryKeys(string folder)
        {
            lock (_directories)
            {
                DirectoryCache directory;
                if (_directories.TryGetValue(folder, out directory))
                {
                    List<string> keys = directory.GetKeys();
                    for (int i = 0; i < keys.Count; i++)
                    {
                        // Names are prefixed with the folder key, e.g. "a/" and "x.txt" give
                        // "a/x.txt".
                        keys[i] = folder + keys[i];
                    }
                    return keys;
                }
                return new List<string>();
            }
        }

        /// <summary>
        /// Get all file information stored in the given file list, in their
        /// stored order.
        /// </summary>
        public List<SaveState> GetEntries(string folder)
        {
            lock (_directories)
            {
                DirectoryCache directory;
                if (_directories.TryGetValue(folder, out directory))
                {
                    return directory.GetEntries();
                }
                return new List<SaveState>();
            }
        }

        /// <summary>
        /// Clone the data of the given file list to a dictionary.
        /// </summary>
        public Dictionary<string, SaveState> GetEntryDictionary(string folder)
        {
            lock (_directories)
            {
                DirectoryCache directory;
                if (_directories.TryGetValue(folder, out directory))
                {
                    return directory.GetEntryMap();
                }
                return new Dictionary<string, SaveState>();
            }
        }

        /// <summary>
        /// Find a file from a file list and find it by the given index. Wildcard
        /// is allowed when finding the item.
        /// </summary>
        public SaveState GetEntryByIndex(string folder, int index, string pattern)
        {
            lock (_directories)
            {
                DirectoryCache directory = null;
                if (_directories.TryGetValue(folder, out directory))
                {
                    return directory[index, pattern];
                }
                return null;
            }
        }

        /// <summary>
        /// Find a file from a file list and find it by the given file name.
        /// </summary>
        public SaveState GetEntry(string folder, string name)
        {
            lock (_directories)
            {
                DirectoryCache directory = null;
                if (_directories.TryGetValue(folder, out directory))
                {
                    return directory[name];
                }
                return null;
            }
        }

        /// <summary>
        /// Get the sequence number of the given file list. It is changed every time
        /// a file is added.
        /// </summary>
        public int GetEntryCount(string folder)
        {
            lock (_directories)
            {
                DirectoryCache directory = null;
                if (_directories.TryGetValue(folder, out directory))
                {
                    return directory.GetSequence();
                }
                // Returns -1 when the folder is not cached, which is distinct from the 0 of a
                // cached folder with nothing added yet.
                return -1;
            }
        }

        /// <summary>
        /// Get all files with the Enabled flag set from the given file list.
        /// </summary>
        public List<SaveState> GetDirtyEntries(string folder)
        {
            lock (_directories)
            {
                DirectoryCache directory = null;
                if (_directories.TryGetValue(folder, out directory))
                {
                    return directory.GetFlaggedEntries();
                }
                // Null here, and from GetFlaggedEntries when no entry has Enabled set, rather than
                // an empty list.
                return null;
            }
        }

        private Dictionary<string, DirectoryCache> _directories = new Dictionary<string, DirectoryCache>();

        private long _updatingThreadId = -1L;
    }
}
