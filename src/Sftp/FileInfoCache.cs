/*
 * Keeps an in-memory, lock-guarded map from folder path to a CacheNode holding that folder's
 * items, with a timestamp per folder that IsExpired compares against. Callers fill it through
 * AddItem, drop items or whole folders, and reconcile it with a fresh listing through
 * ComputeChanges, which also stamps the folder as refreshed. CurrentPath marks one path as being
 * updated by the thread that set it, so IsUpdatingElsewhere can tell other threads apart from that
 * one. Lookups give empty collections, null or -1 for folders not in the cache.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Threading;

#endregion

namespace Sftp{public class FileInfoCache{private bool ignoreCase;private string fileUploadTag;public bool IgnoreCase{get{return ignoreCase;}set{
// Replacing the dictionary drops every cached folder, and only nodes created afterwards take the
// new case rule, so this should be set before the cache is filled.
ignoreCase=value;if(ignoreCase)cache=new Dictionary<string,CacheNode>(StringComparer.OrdinalIgnoreCase);else
cache=new Dictionary<string,CacheNode>();}}public string CurrentPath{get{return fileUploadTag;}set{if(value==null){
// Setting null clears the owning thread, so IsUpdatingElsewhere returns false for every caller; a
// non-null path records the setting thread as its owner.
fileUploadThreadID=-1;AppLogger.Log(6,"[FileInfo] Finish updating '"+fileUploadTag+"'.");}else{
fileUploadThreadID=Thread.CurrentThread.ManagedThreadId;AppLogger.Log(6,"[FileInfo] Start updating '"+
value+"'.");}fileUploadTag=value;}}private Dictionary<string,CacheNode>cache=new Dictionary<string,CacheNode>();
/// <summary>
/// Only the thread that set CurrentPath gets false for that path and any other thread gets true;
/// any other path, or no CurrentPath at all, gives false.
/// </summary>
private long fileUploadThreadID=-1;public bool IsUpdatingElsewhere(string file){if(fileUploadTag!=null){if(ignoreCase?
StringHelper.EqualsIgnoreCase(file,fileUploadTag):file==fileUploadTag){return Thread.CurrentThread.ManagedThreadId!=
fileUploadThreadID;}}return false;}public void AddItem(string folder,string name,CacheItem file){CacheNode d;
// A folder's node is created on first use with the cache's current case rule. RemoveItem below
// also drops the entry keyed folder+name+"/", which matches a subfolder only when folder keys end
// in a slash.
lock(cache){d=null;if(!cache.TryGetValue(folder,out d)){d=new CacheNode();d.IgnoreCase=ignoreCase;cache[
folder]=d;}d.Add(name,file);}}public void RemoveItem(string folder,string name){lock(cache){if(cache.ContainsKey(
folder)){cache[folder].Remove(name);}if(cache.ContainsKey(folder+name+"/")){cache.Remove(folder+
name+"/");}}}public void RemoveEntry(string folder){lock(cache){cache.Remove(folder);}}public void ComputeChanges(
string folder,Dictionary<string,CacheItem>online,ref List<string>delete,ref List<string>update,ref List<
string>create){StringComparison c=ignoreCase?StringComparison.OrdinalIgnoreCase:StringComparison.
Ordinal;CacheNode files=null;Dictionary<string,CacheItem>cached=new Dictionary<string,
CacheItem>((IEqualityComparer<string>)(ignoreCase?StringComparer.OrdinalIgnoreCase:null));CacheItem
q,m;lock(cache){if(cache.TryGetValue(folder,out files)&&online.Count>0){cached=files.GetItemMap();foreach(KeyValuePair
<string,CacheItem>kvp in online){if(!cached.ContainsKey(kvp.Key)){delete.Add(folder+kvp.Key);}}foreach(
KeyValuePair<string,CacheItem>kvp in cached){if(!online.ContainsKey(kvp.Key)){create.Add(folder+kvp.Key);
}else{q=online[kvp.Key];m=cached[kvp.Key];if(!q.IsDirectory&&!m.IsDirectory&&q.Size!=m.Size){update.Add(folder+
kvp.Key);}}}}foreach(KeyValuePair<string,CacheNode>kvp in cache){if(kvp.Key.Length>folder.Length&&
kvp.Key.StartsWith(folder,c)){bool missing=false;foreach(KeyValuePair<string,CacheItem>entry in cached)
{if(kvp.Key.StartsWith(folder+entry.Key,c)){missing=true;break;}}if(!missing&&!delete.Contains(
kvp.Key)){delete.Add(kvp.Key);}}}foreach(string k in delete){cache.Remove(k);}if(files==null){
// By this point, names in online but not in the cached node went to delete, cached names missing
// from online went to create, and non-directory items whose sizes differ went to update. That
// comparison runs only when the folder is cached and online is non-empty; otherwise cached stays
// empty and every deeper cached folder key lands in delete. Each delete path is then removed from
// the cache, and the folder gets a node stamped now, restarting its IsExpired clock.
files=new CacheNode();files.IgnoreCase=ignoreCase;cache.Add(folder,files);}files.LastUpdated=DateTime.Now;}}public bool ContainsEntry(
string folder){bool b;lock(cache){b=cache.ContainsKey(folder);}return b;}public bool HasNoItems(string folder)
{lock(cache){if(ContainsEntry(folder))return cache[folder].GetItemCount()==0;return true;}}public bool IsExpired(string
folder,int seconds){if(seconds<=0)return true;CacheNode files;bool b;lock(cache){if(cache.TryGetValue(folder,
out files)){b=(long)(DateTime.Now-files.LastUpdated).TotalMilliseconds>seconds*1000;}else b=true;}return b;}public List
<string>GetItemKeys(string folder){CacheNode files;lock(cache){if(cache.TryGetValue(folder,out files)){List<
string>names=files.GetNames();for(int x=0;x<names.Count;x++){names[x]=folder+names[x];}return names;}
// An uncached folder gives an empty list here and an empty map from GetItemMap, so callers need no
// null check for these.
return new List<string>();}}public List<CacheItem>GetItems(string folder){CacheNode files;lock(cache){if(cache.
TryGetValue(folder,out files)){return files.GetItems();}return new List<CacheItem>();}}public Dictionary<string,
CacheItem>GetItemMap(string folder){CacheNode files;lock(cache){if(cache.TryGetValue(folder,out files)){return files.
GetItemMap();}return new Dictionary<string,CacheItem>();}}public CacheItem GetItemAt(string folder,int flags,string name){
// The flags value goes straight to the node's two-argument indexer; null means the folder itself
// is not cached.
CacheNode files;lock(cache){files=null;if(cache.TryGetValue(folder,out files)){return files[flags,name];
}return null;}}public CacheItem GetItemByName(string folder,string name){CacheNode files;lock(cache){files=null;if(cache.
TryGetValue(folder,out files)){return files[name];}return null;}}public int GetCount(string folder){
// A result of -1 means the folder is not cached, unlike a cached folder that has no items.
// GetChildItems returns null in that case.
CacheNode files;lock(cache){files=null;if(cache.TryGetValue(folder,out files)){return files.GetCount();}return-1;
}}public List<CacheItem>GetChildItems(string folder){CacheNode files;lock(cache){files=null;if(cache.TryGetValue(folder,
out files)){return files.GetChildItems();}return null;}}}}
