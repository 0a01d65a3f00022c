/*
 * Reads and sets vSphere tags on virtual machines through the REST tagging endpoints under
 * rest/com/vmware/cis/. It also resolves tag and category names or wildcard patterns into lists of
 * tagged objects. `_Connect` sends a Basic authorization header once to obtain a session id, and
 * every later GET or POST goes through `GetObj` or `PostUriToGetObj` on the same `HttpClient` with
 * only that session header set. Tag names are cached as an id-to-name map that is shared across
 * instances and persisted to a per-server file. A named system mutex guards the load, lookup and
 * dump sequence in `GetTagsListForTagName`. Pattern matching is done locally by
 * `GetFilterFunction`, so matching by name first fetches whole tag or category lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections;
using System.Reflection;
using System.Net;
using System.IO;
using System.Web.Script.Serialization;
using CVVSWrapperLibManaged;
using System.Net.Http;
using System.Threading;

namespace VISDKWrapper
{
    /// <summary>
    /// REST-based implementation of the `VMTags` operations; base members such as `m_connection`,
    /// `m_logger`, `m_connected`, `m_lastErrorString`, `Connect` and `VM_MOREF_ENTITY_TYPE` come
    /// from the base class.
    /// </summary>
    public class VMTagsRestAPI : VMTags
    {
        /// <summary>
        /// Replaced with a new named Mutex object on every `GetMutex` call; `GetTagsListForTagName`
        /// releases it only when acquisition succeeded.
        /// </summary>
        private Mutex m_tagCacheMutex;
        /// <summary>
        /// Single client for all calls; its `BaseAddress` and default headers are set in
        /// `_Connect`, so requests made before a successful connect have no base address to resolve
        /// against.
        /// </summary>
        private HttpClient m_httpClient = null;
        /// <summary>
        /// Used both to serialize request bodies and to deserialize every response into the
        /// `ValueIs*` wrapper types.
        /// </summary>
        private JavaScriptSerializer m_parser = null;

        /// <summary>
        /// Set by `InitCacheFilePath` from the server name, so each server gets its own cache file
        /// in the job results directory.
        /// </summary>
        private string m_IDToCacheFileName = "";
        private string m_IDToCacheFilePath = "";

        /// <summary>
        /// Ends with a slash so the relative paths below are appended to it rather than replacing
        /// its last segment when resolved against `BaseAddress`.
        /// </summary>
        private string REST_API_BASE = "rest/com/vmware/cis/";
        private string REST_API_SESSION = "session?~method=post";

        private string REST_API_CATEGORY = "tagging/category";
        private string REST_API_TAGS = "tagging/tag";

        private string REST_API_TAG_ASSOCIATION = "tagging/tag-association";
        /// <summary>
        /// Combined as path + `/id:` + id + `?~action=` + action; for example, category id c1 gives
        /// `tagging/tag/id:c1?~action=list-tags-for-category`.
        /// </summary>
        private string REST_API_ID = "/id:";
        private string REST_API_ACTION = "?~action=";
        private string REST_API_LIST_TAGS_CATEGORY = "list-tags-for-category";
        private string REST_API_LIST_ATTACHED_OBJS = "list-attached-objects";
        private string REST_API_LIST_ATTACHED_TAGS = "list-attached-tags";
        private string REST_API_ATTACH_MULTI_TAGS_TO_OBJ = "attach-multiple-tags-to-object";
        private string AUTH_HEADER = "Authorization";
        private string SESSION_HEADER = "vmware-api-session-id";

        /// <summary>
        /// Also used unprefixed as the file name of the older cache in the system directory, which
        /// `IsOldCacheFilePresent` and `HandleOldCacheFile` look for.
        /// </summary>
        private string CACHE_FILE_SUFFIX = "TagNameToID.cache";

        /// <summary>
        /// Static map from tag id to tag name, shared by every instance in the process; it is
        /// filled from the cache file, from `GetTagInfo(string)` and from the old file, and it is
        /// never cleared here.
        /// </summary>
        private static Dictionary<string, string> m_IDToNameCache = new Dictionary<string, string>();


        /// <summary>
        /// Only stores dependencies and builds the HTTP client; no network call happens until
        /// `_Connect`.
        /// </summary>
        public VMTagsRestAPI(SvcConnection _connection, EvDebugWrapper _logger, VMUtils _vmUtils)
        {
            m_connection = _connection;
            m_vmUtils = _vmUtils;
            m_logger = _logger;

            // Certificate checks for the REST calls are delegated to the same callback the
            // `SvcConnection` uses.
            HttpClientHandler handler = new HttpClientHandler()
            {
                ServerCertificateCustomValidationCallback = _connection.ServerCertificateValidationCallback
            };

            m_httpClient = new HttpClient(handler);
            m_parser = new JavaScriptSerializer();
        }

        /// <summary>
        /// Rewrites the cache file from the whole in-memory map, one "id,name" line per entry. A
        /// name containing a comma splits into more than two fields and is skipped by
        /// `LoadNameToIDCache`.
        /// </summary>
        private void DumpNameToIDCache()
        {
            string methodName = nameof(VMTagsRestAPI) + "::" + "DumpNameToIDCache";

            // Add exception handling to skip if the file is in use
            try
            {
                // An empty map leaves any existing file untouched instead of truncating it.
                if (m_IDToNameCache.Count == 0)
                {
                    // nothing to add
                    return;
                }

                // `StreamWriter` on a path overwrites the file, so entries not present in memory
                // are dropped from it.
                using (System.IO.StreamWriter file =
                    new System.IO.StreamWriter(m_IDToCacheFilePath))
                {
                    foreach (KeyValuePair<string, string> entry in m_IDToNameCache)
                    {
                        string line = entry.Key + "," + entry.Value;
                        file.WriteLine(line);
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger.Error(methodName, "Cannot write Tag Name to Id Cache, exception : {0}", ex.Message);
            }
        }

        /// <summary>
        /// Must run before any other cache file method, since they all read `m_IDToCacheFilePath`;
        /// the second credential output here is the Basic authorization string and is not used.
        /// </summary>
        private void InitCacheFilePath()
        {
            string methodName = nameof(VMTagsRestAPI) + "::" + "InitCacheFilePath";
            CVPIWrapper cvpWrapper = new CVPIWrapper();
            string dir = cvpWrapper.getJobResultsDirectory();

            string server, user;
            GetCredentials(out server, out user);

            // Example: a server named vc01 yields the file name vc01TagNameToID.cache.
            m_IDToCacheFileName = server + CACHE_FILE_SUFFIX;

            m_IDToCacheFilePath = System.IO.Path.Combine(dir, m_IDToCacheFileName);

            m_logger.DebugLvl(methodName, 5, "Cache file path is {0}", m_IDToCacheFilePath);
        }

        /// <summary>
        /// Deletes the cache file when `clearCache` is set or when the file's creation time is more
        /// than one day old. For example, a file created at 10:00 is deleted by any call after
        /// 10:00 the next day. Errors are logged and ignored.
        /// </summary>
        private void CheckAndInvalidateCacheFile(bool clearCache)
        {
            string methodName = nameof(VMTagsRestAPI) + "::" + "CheckAndInvalidateCacheFile";

            try
            {
                // The existence check comes first so `GetCreationTime` is only asked about a file
                // that exists.
                if (System.IO.File.Exists(m_IDToCacheFilePath) &&
                    (clearCache || DateTime.Now > System.IO.File.GetCreationTime(m_IDToCacheFilePath).AddDays(1)))
                {
                    m_logger.Debug(methodName, "Deleting cache file {0}, creation time {1}",
                        m_IDToCacheFilePath, System.IO.File.GetCreationTime(m_IDToCacheFilePath).ToString());
                    System.IO.File.Delete(m_IDToCacheFilePath);
                }
            }
            catch (Exception ex)
            {
                m_logger.Error(methodName, "Unable to delete cache file {0}, exception {1}", m_IDToCacheFilePath, ex.Message);
            }
        }

        /// <summary>
        /// Checks for the cache file under `System.Environment.SystemDirectory`, the location used
        /// before per-server files.
        /// </summary>
        private bool IsOldCacheFilePresent()
        {
            string oldCacheFilePath = System.IO.Path.Combine(System.Environment.SystemDirectory, CACHE_FILE_SUFFIX);
            return System.IO.File.Exists(oldCacheFilePath);
        }

        /// <summary>
        /// Merges the old system-directory cache into the in-memory map and then deletes it. Lines
        /// are read with their two fields in the opposite order from `LoadNameToIDCache`: the
        /// second field becomes the key.
        /// </summary>
        private void HandleOldCacheFile()
        {
            string methodName = "HandleOldCacheFile";
            string oldCacheFilePath = System.IO.Path.Combine(System.Environment.SystemDirectory, CACHE_FILE_SUFFIX);

            m_logger.DebugLvl(methodName, 2, "Looking for old file {0}", oldCacheFilePath);

            try
            {
                string[] cacheFileContents = System.IO.File.ReadAllLines(oldCacheFilePath);
                foreach (string line in cacheFileContents)
                {
                    // Lines that do not split into exactly two comma-separated fields are skipped.
                    string[] entry = line.Split(',');
                    if (entry.Length != 2)
                    {
                        continue;
                    }

                    m_IDToNameCache[entry[1]] = entry[0];
                }

                // Deletion happens only after every line was read; a read failure jumps to the
                // catch and leaves the old file in place.
                System.IO.File.Delete(oldCacheFilePath);
            }
            catch (Exception ex)
            {
                m_logger.Error(methodName, "Unable to move old cache file {0}", ex.ToString());
                return;
            }
        }

        /// <summary>
        /// Opens or creates the machine-wide mutex "TAGS_CACHE_MUTEX" and waits up to 300000 ms
        /// (five minutes) for it. It returns true when the mutex is owned.
        /// </summary>
        private bool GetMutex()
        {
            string methodName = nameof(VMTagsRestAPI) + "::" + "GetMutex";

            bool hasMutex = false;
            try
            {
                m_tagCacheMutex = new Mutex(false, "TAGS_CACHE_MUTEX");
                m_logger.DebugLvl(methodName, 2, "Waiting for mutex");
                // `WaitOne` returns false on timeout, which is logged and reported as failure.
                hasMutex = m_tagCacheMutex.WaitOne(/* 5 minutes */300000);
                m_logger.DebugLvl(methodName, 2, "Mutex acquisition {0}", hasMutex ? "succeeded" : "failed");
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex means the previous owner exited without releasing it; the
                // wait still grants ownership, so it counts as acquired.
                hasMutex = true;
            }

            if (!hasMutex)
            {
                m_logger.Error(methodName, "Mutex Acquisition failed! Unable to read cache ");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Adds every well-formed "id,name" line of the current cache file to the map, overwriting
        /// existing keys. A missing file adds nothing, and read errors are logged only.
        /// </summary>
        private void LoadNameToIDCache()
        {
            string methodName = nameof(VMTagsRestAPI) + "::" + "LoadNameToIDCache";

            try
            {
                if (System.IO.File.Exists(m_IDToCacheFilePath))
                {
                    string[] cacheFileContents = System.IO.File.ReadAllLines(m_IDToCacheFilePath);
                    foreach (string line in cacheFileContents)
                    {
                        string[] entry = line.Split(',');
                        if (entry.Length != 2)
                        {
                            continue;
                        }

                        // First field is the tag id (key), second the tag name, matching the
                        // format `DumpNameToIDCache` writes.
                        m_IDToNameCache[entry[0]] = entry[1];
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger.Error(methodName, "Cannot read Tag Name to Id Cache, exception : {0}", ex.Message);
            }
        }

        internal override bool _Connect()
        {

            string server, authorization;
            string methodName = nameof(VMTagsRestAPI) + "::" + "Connect";

            GetCredentials(out server, out authorization);

            // Port 443 is fixed, and the REST base path becomes the URI path.
            UriBuilder baseUri = new UriBuilder(Uri.UriSchemeHttps, server, 443, REST_API_BASE);
            m_httpClient.BaseAddress = baseUri.Uri;

            // `AddHeader` clears all default headers first, so this call and the later session
            // header each replace whatever was there before.
            AddHeader(AUTH_HEADER, authorization);

            ValueIsStr sessionStr = null;
            // `REST_API_SESSION` carries `~method=post` as a query string but is sent with GET
            // through `GetObj`; the response wraps the session id in `value`.
            if(!GetObj<ValueIsStr>(REST_API_SESSION, out sessionStr))
            {
                m_logger.Error(methodName, "Failed to connect to {0} for tags", server);
                return false;
            }

            // After this line only the session id header remains, and the Authorization header is
            // removed by the clear.
            AddHeader(SESSION_HEADER, sessionStr.value);

            m_connected = true;
            m_logger.DebugLvl(methodName, 5, "Connected to {0} for tags", server);
            return true;
        }

        /// <summary>
        /// Lists all category ids, then fetches each category's details. Categories whose detail
        /// request fails are left out instead of failing the whole call.
        /// </summary>
        internal override bool GetCategoryList(out List<STagCategoryInfoLib> categoryList)
        {
            categoryList = null;
            if (!Connect()) return false;

            List<string> categoryIdList;
            if (!GetCategoryIdList(out categoryIdList) || categoryIdList == null)
            {
                return false;
            }

            categoryList = new List<STagCategoryInfoLib>();
            foreach (string categoryId in categoryIdList)
            {
                STagCategoryInfoLib categoryInfo;
                // A failed lookup skips this category; the method still returns true with the
                // rest.
                if (!GetCategoryInfoForId(categoryId, out categoryInfo))
                {
                    continue;
                }

                categoryList.Add(categoryInfo);
            }

            return true;
        }

        /// <summary>
        /// Unlike `GetCategoryList`, a failure fetching any single tag's details aborts the whole
        /// call and returns false.
        /// </summary>
        internal override bool GetTagsForCategoryId(STagCategoryInfoLib categoryId, out List<STagInfoLib> tags)
        {
            tags = null;
            if (!Connect()) return false;

            List<string> tagIdList = new List<string>();
            if (!GetTagIDListForCategory(categoryId.id, out tagIdList))
            {
                return false;
            }

            tags = new List<STagInfoLib>();
            foreach (string tagId in tagIdList)
            {
                STagInfoLib tagInfo;
                // `tags` keeps the partial list built so far when this returns false.
                if (!GetTagInfo(tagId, out tagInfo))
                {
                    return false;
                }

                tags.Add(tagInfo);
            }

            return true;
        }

        /// <summary>
        /// Fetches every category and returns the first whose name equals `categoryName` exactly,
        /// which is a case-sensitive ordinal comparison with no wildcards. A failed fetch or no
        /// match returns false.
        /// </summary>
        private bool GetCategoryByName(string categoryName, out STagCategoryInfoLib categoryInfo)
        {
            string methodName = nameof(VMTagsRestAPI) + "::" + "GetCategoryByName";
            categoryInfo = null;

            List<STagCategoryInfoLib> categoryList = null;
            if (!GetCategoryList(out categoryList))
            {
                m_logger.Debug(methodName, "Couldn't fetch all categories");
                return false;
            }

            foreach (STagCategoryInfoLib category in categoryList)
            {
                // `==` on strings is exact, so "Env" does not match "env" here, unlike the pattern
                // matching used elsewhere.
                if (category.name == categoryName)
                {
                    categoryInfo = category;
                    m_logger.DebugLvl(methodName, 5, "Found category id [{0}] for name [{1}]", categoryInfo.id, categoryName);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Resolves a tag name to its id by finding the category by name, listing its tags, and
        /// returning the first exact name match. Any failure returns an empty string.
        /// </summary>
        private string GetIdForTagNameUnderCategory(STagCategoryInfoLib category, string tagName)
        {
            string methodName = nameof(VMTagsRestAPI) + "::" + "GetIdForTagNameUnderCategory";
            List<STagInfoLib> tags = null;

            STagCategoryInfoLib temp;
            if (!GetCategoryByName(category.name, out temp))
            {
                m_logger.Error(methodName, "Could not find any correct by the name [{0}]", category.name);
                return "";
            }

            // Writes the looked-up id back into the caller's category object, so the caller sees
            // the resolved id afterwards.
            category.id = temp.id;
            if (!GetTagsForCategoryId(category, out tags))
            {
                m_logger.Error(methodName, "Could not find any tags for category [{0}]", category.name);
                return "";
            }

            foreach (STagInfoLib tag in tags)
            {
                if (tag.name == tagName)
                {
                    m_logger.DebugLvl(methodName, 5, "Found tag id [{0}] for tag name [{1}]", tag.id, tagName);
                    return tag.id;
                }
            }

            m_logger.Error(methodName, "Could not find the correct tag by name [{0}]", tagName);
            return "";
        }

        /// <summary>
        /// Lists the ids of all tags on the server via GET `tagging/tag`.
        /// </summary>
        private bool GetTagIdList(out List<string> tagIdList)
        {
            string url = REST_API_TAGS;
            tagIdList = null;
            if (!Connect()) return false;

            ValueIsStrList tagObj;
            if (!GetObj<ValueIsStrList>(url, out tagObj) && tagObj == null)
            {
                return false;
            }

            tagIdList = tagObj.value;
            return true;
        }

        /// <summary>
        /// Builds id/name pairs for every tag, taking names from the shared cache where present.
        /// Otherwise it calls `GetTagInfo(string)`, which also adds the name to the cache. It
        /// returns null when the id list cannot be fetched.
        /// </summary>
        private List<STagInfoLib> GetTagList()
        {
            List<string> tagIdList = null;
            if (!GetTagIdList(out tagIdList)) return null;
            List<STagInfoLib> tagInfoList = new List<STagInfoLib>();

            foreach (string tagId in tagIdList)
            {
                // Cache hits avoid one GET per tag, which matters because this runs over every tag
                // on the server.
                if (m_IDToNameCache.ContainsKey(tagId))
                {
                    string tagName = m_IDToNameCache[tagId];

                    STagInfoLib tag = new STagInfoLib() { id = tagId, name = tagName };

                    tagInfoList.Add(tag);
                }
                else
                {
                    // This overload returns the fetched tag object and records its name in the
                    // shared map.
                    tagInfoList.Add(GetTagInfo(tagId));
                }
            }
            return tagInfoList;
        }

        /// <summary>
        /// Resolves the tag or category to one or more tag ids and appends the objects attached to
        /// each. A tag that already has an id is used directly; otherwise `ExtractTagIdList` tries
        /// the name and id strategies in order. Objects carrying several of the tags appear once
        /// per tag.
        /// </summary>
        internal override bool GetTaggedObjList(STagCategoryInfoLib category, STagInfoLib tag, out List<Vim25Api.ManagedObjectReference> taggedObjList)
        {
            string methodName = nameof(VMTagsRestAPI) + "::" + "GetTaggedObjList";
            taggedObjList = null;

            if (!Connect()) return false;
            List<string> tagIdList = new List<string>();

            // The shortcut skips all name lookups when a tag id is known, even if a category is
            // also given.
            if (tag != null && !string.IsNullOrEmpty(tag.id))
            {
                tagIdList.Add(tag.id);
            }
            else if (!ExtractTagIdList(category, tag, out tagIdList))
            {
                m_logger.Error(methodName, "Could not process category id [{0}] name [{1}] & tag id [{2}] name [{3}] to fetch VM list", category.id, category.name, tag?.id, tag?.name);
                return false;
            }

            taggedObjList = new List<Vim25Api.ManagedObjectReference>();
            // The first tag whose attached-object query fails ends the call with false.
            foreach (string tagId in tagIdList)
            {
                if (!_GetTaggedObjList(tagId, ref taggedObjList)) return false;
            }

            return true;
        }

        /// <summary>
        /// Tries the strategies in a fixed order and stops at the first success: tag name within
        /// category, category name, category id, then tag id. The out list from a failed attempt is
        /// replaced by the next attempt.
        /// </summary>
        private bool ExtractTagIdList(STagCategoryInfoLib category, STagInfoLib tag, out List<string> tagIdList)
        {
            if (ExtractTagIdListFromTagName(category, tag, out tagIdList)) return true;
            if (ExtractTagIdListFromCategoryName(category, out tagIdList)) return true;
            if (ExtractTagIdListFromCategoryId(category, out tagIdList)) return true;
            if (ExtractTagIdListFromTagId(tag, out tagIdList)) return true;
            return false;
        }

        /// <summary>
        /// Returns a one-element list holding the tag's id, or false if there is no tag or no id.
        /// </summary>
        private bool ExtractTagIdListFromTagId(STagInfoLib tag, out List<string> tagIdList)
        {
            tagIdList = new List<string>();
            if (tag != null && !string.IsNullOrEmpty(tag.id))
            {
                tagIdList.Add(tag.id);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Lists the ids of all tags in the category; false without a category id.
        /// </summary>
        private bool ExtractTagIdListFromCategoryId(STagCategoryInfoLib category, out List<string> tagIdList)
        {
            tagIdList = null;
            if (category != null && !string.IsNullOrEmpty(category.id))
            {
                return GetTagIDListForCategory(category.id, out tagIdList);
            }
            return false;
        }

        /// <summary>
        /// Looks the category up by exact name, stores the found id into `category`, and then lists
        /// that category's tags through `ExtractTagIdListFromCategoryId`.
        /// </summary>
        private bool ExtractTagIdListFromCategoryName(STagCategoryInfoLib category, out List<string> tagIdList)
        {
            string methodName = nameof(VMTagsRestAPI) + "::" + "ExtractTagIdListFromCategoryName";
            STagCategoryInfoLib categoryInfo = null;
            tagIdList = null;

            if (category == null) return false;

            if (!GetCategoryByName(category.name, out categoryInfo) || categoryInfo == null)
            {
                m_logger.Error(methodName, "Could not find the correct category by name [{0}]", category.name);
                return false;
            }
            // Mutating the caller's object lets `ExtractTagIdListFromCategoryId` reuse the id it
            // reads from the same object.
            category.id = categoryInfo.id;

            m_logger.DebugLvl(methodName, 5, "Found category id [{0}] for name [{1}]", category.id, category.name);

            return ExtractTagIdListFromCategoryId(category, out tagIdList);
        }

        /// <summary>
        /// Applies only when the tag has a name but no id. A name of "*" means every tag of the
        /// category, as resolved by the category's id. Any other name is looked up under the
        /// category and added as a single id.
        /// </summary>
        private bool ExtractTagIdListFromTagName(STagCategoryInfoLib category, STagInfoLib tag, out List<string> tagIdList)
        {
            tagIdList = new List<string>();

            if (tag != null && !string.IsNullOrEmpty(tag.name) && string.IsNullOrEmpty(tag.id))
            {
                // Only the literal "*" is treated as a wildcard here; other patterns such as
                // "prod*" are looked up as exact names.
                if (tag.name != "*")
                {
                    tagIdList.Add(GetIdForTagNameUnderCategory(category, tag.name));
                    return true;
                }
                // Uses `category.id` as it stands; if the category has no id yet, this returns
                // false.
                return ExtractTagIdListFromCategoryId(category, out tagIdList);
            }
            return false;
        }

        /// <summary>
        /// Posts the VM's object id to list-attached-tags, then fetches each returned tag. A tag
        /// that cannot be fetched is assumed deleted and is skipped. It returns true with an empty
        /// list when nothing is attached.
        /// </summary>
        internal override bool GetTagsForVM(string vmMoref, out List<SInventoryInfoLib> tagsList)
        {
            string methodName = nameof(VMTagsRestAPI) + "::" + "GetTagsForVM";
            string url = REST_API_TAG_ASSOCIATION + REST_API_ACTION + REST_API_LIST_ATTACHED_TAGS;
            tagsList = new List<SInventoryInfoLib>();

            // The request body has the form {"object_id":{"id":...,"type":...}} built from the
            // moref by `GetTagsVMObjIdForVMMoref`.
            string reqJson = GetTagsReqJsonFromVMMoref(vmMoref);

            ValueIsStrList attachedTagsResp;
            if (!PostUriToGetObj<ValueIsStrList>(url, reqJson, out attachedTagsResp))
            {
                m_logger.Error(methodName, "Could not fetch tags for VMMoref {0}", vmMoref);
                return false;
            }

            // `attachedTagsResp.value` is the list of tag id strings attached to the VM.
            foreach (string tagId in attachedTagsResp.value)
            {
                // Check if Tag exists, if it is deleted then continue without adding it
                STagInfoLib tagInfo;
                // One GET per attached tag; this path does not consult the name cache.
                if (!GetTagInfo(tagId, out tagInfo))
                {
                    m_logger.DebugLvl(methodName, 5, "Skipping non existant Tag {0}", tagId);
                    continue;
                }

                SInventoryInfoLib tag = new SInventoryInfoLib() { strGUID = tagId, strName = tagInfo.name, type = EInventoryTypeLib.Tag };
                tagsList.Add(tag);
            }
            m_logger.DebugLvl(methodName, 5, "{0} tags were found for VM with Moref {1}", tagsList.Count, vmMoref);
            return true;
        }

        private string GetTagsReqJsonFromVMMoref(string vmMoref)
        {
            Tags_VMObjID vm_obj_id = GetTagsVMObjIdForVMMoref(vmMoref);

            ListTagsReq req = new ListTagsReq() { object_id = vm_obj_id };

            return m_parser.Serialize(req);
        }

        /// <summary>
        /// Attaches the tags by id in one request. If that fails, it falls back to matching them by
        /// name unless the bRestoreTagsByName registry value turns this off. The value defaults to
        /// true when `getRegistryValue` leaves it unchanged.
        /// </summary>
        internal override bool AttachTagsToVM(string vmMoref, List<SInventoryInfoLib> tagsList)
        {
            string[] tagIdList = tagsList.Select(tag => tag.strGUID).ToArray();

            // Uses only each tag's `strGUID`; names are needed only by the fallback.
            bool success = PostToAttachTags(vmMoref, tagIdList);

            // Looks like newer vCenter does not allow tags to be attached, if the tag source is not vsphere or does not exist anymore.
            // Add a workaround to find the correct tag by its name.
            // Note : This will add further time for restore, hence adding decided to add flag in case user wants to turn it off.
            if (!success)
            {
                // The fallback costs extra lookups, which is why it is gated by a registry switch.
                CVPIWrapper cvpiWrapper = new CVPIWrapper();
                bool isRestoreByNameEnabled = true;
                // `isRestoreByNameEnabled` is passed by reference, so its preset true is the
                // default when the value is not set.
                cvpiWrapper.getRegistryValue("bRestoreTagsByName", ref isRestoreByNameEnabled);

                if (isRestoreByNameEnabled)
                    success = AttachTagsToVMByName(vmMoref, tagsList);
            }

            return success;
        }

        /// <summary>
        /// Posts all tag ids in one attach-multiple-tags-to-object request. Both transport failure
        /// and a response whose `value.success` is false return false. In the latter case the first
        /// error message, if any, is stored in `m_lastErrorString`.
        /// </summary>
        private bool PostToAttachTags(string vmMoref, string[] tagsList)
        {
            string methodName = MethodBase.GetCurrentMethod().Name;
            string error = "";
            string url = REST_API_TAG_ASSOCIATION + REST_API_ACTION + REST_API_ATTACH_MULTI_TAGS_TO_OBJ;
            string reqJson = GetAttachTagsReq(vmMoref, tagsList);

            ValueIsAttachTagsResp attachTagsResp;
            if (!PostUriToGetObj<ValueIsAttachTagsResp>(url, reqJson, out attachTagsResp))
            {
                m_logger.Error(methodName, "Could not get a response from vcenter for request to attach [{0}] tags to vm {1}", tagsList.Length, vmMoref);
                return false;
            }

            // An HTTP success can still carry `success` false in the body, so the body is checked
            // separately.
            if (!attachTagsResp.value.success)
            {
                if (attachTagsResp.value.error_messages != null && attachTagsResp.value.error_messages.Length > 0)
                    error = attachTagsResp.value.error_messages[0].default_message;
                m_logger.Error(methodName, "Attach tags request failed for vm [{0}] [{1}]", vmMoref, error);
                m_lastErrorString = error;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Re-attaches by name the tags that are not yet on the VM, comparing by GUID against its
        /// current tags. A name resolves only when exactly one tag matches it; no match skips
        /// silently, and several matches are logged and skipped. The remaining ids go out in a
        /// single attach request.
        /// </summary>
        private bool AttachTagsToVMByName(string vmMoref, List<SInventoryInfoLib> tagsList)
        {
            string methodName = MethodBase.GetCurrentMethod().Name;
            List<SInventoryInfoLib> currentTags;

            if (!GetTagsForVM(vmMoref, out currentTags))
            {
                return false;
            }

            // Example: requested GUIDs {a, b, c} with {a} already attached leaves {b, c} to
            // resolve by name.
            IEnumerable<SInventoryInfoLib> remaining_tags = tagsList.Where(x => !currentTags.Any(y => y.strGUID == x.strGUID));
            List<string> tagsForAttach = new List<string>();

            foreach (SInventoryInfoLib tag in remaining_tags)
            {
                // check if we can find this tag by name, workaround for cases where vcenter cannot find it using id & type.
                List<STagInfoLib> matchingTags;
                // Goes through the shared name cache and mutex; `strName` may also be matched as a
                // wildcard pattern when it is not found in the cache exactly.
                GetTagsListForTagName(tag.strName, out matchingTags, false);
                if (matchingTags.Count == 1)
                    tagsForAttach.Add(matchingTags.First().id);
                else if (matchingTags.Count > 1)
                    m_logger.Error(methodName, "More than one tag found by name [{0}], not restoring due to ambiguity", tag.strName);
            }

            // The request is sent even when no names resolved, with an empty id array.
            return PostToAttachTags(vmMoref, tagsForAttach.ToArray());
        }

        /// <summary>
        /// Serializes {"object_id":{...},"tag_ids":[...]} for the attach request.
        /// </summary>
        private string GetAttachTagsReq(string vmMoref, string[] tagIds)
        {
            Tags_VMObjID vm_obj_id = GetTagsVMObjIdForVMMoref(vmMoref);

            AttachTagsReq req = new AttachTagsReq() { object_id = vm_obj_id, tag_ids = tagIds };

            return m_parser.Serialize(req);
        }

        /// <summary>
        /// Splits a VM moref into the REST object id and type. Every occurrence of
        /// `VM_MOREF_ENTITY_TYPE` is removed from the moref to form the id.
        /// </summary>
        private Tags_VMObjID GetTagsVMObjIdForVMMoref(string vmMoref)
        {
            string objectId = vmMoref.Replace(VM_MOREF_ENTITY_TYPE, "");
            // The type is `VM_MOREF_ENTITY_TYPE` minus its last character.
            Tags_VMObjID vm_obj_id = new Tags_VMObjID { id = objectId, type = VM_MOREF_ENTITY_TYPE.Substring(0, VM_MOREF_ENTITY_TYPE.Length - 1) };
            return vm_obj_id;
        }

        /// <summary>
        /// Posts list-attached-objects for one tag and appends each returned association to the
        /// caller's list as a ManagedObjectReference with the same type and id. The list is passed
        /// by ref and accumulates across calls.
        /// </summary>
        private bool _GetTaggedObjList(string tagId, ref List<Vim25Api.ManagedObjectReference> taggedObjList)
        {
            string methodName = MethodBase.GetCurrentMethod().Name;
            // Example: tag id t1 gives
            // `tagging/tag-association/id:t1?~action=list-attached-objects`, sent as a POST with
            // no body.
            string url = REST_API_TAG_ASSOCIATION + REST_API_ID + tagId + REST_API_ACTION + REST_API_LIST_ATTACHED_OBJS;
            ValueIsTagAssociationList tagAssocList;

            if (!PostUriToGetObj<ValueIsTagAssociationList>(url, out tagAssocList))
            {
                return false;
            }

            foreach (TagAssociationInfo tagAssoc in tagAssocList.value)
            {
                Vim25Api.ManagedObjectReference tagObj = new Vim25Api.ManagedObjectReference();
                tagObj.type = tagAssoc.type;
                tagObj.Value = tagAssoc.id;
                m_logger.DebugLvl(methodName, 10, "Tagged object type [{0}] id [{1}]", tagAssoc.type, tagAssoc.id);
                taggedObjList.Add(tagObj);
            }
            return true;
        }

        /// <summary>
        /// GETs one tag's details; on failure `tagObj` is null and false is returned.
        /// </summary>
        private bool GetTagInfo(string tagId, out STagInfoLib tagObj)
        {
            tagObj = null;
            string url = REST_API_TAGS + REST_API_ID + tagId;

            ValueIsTagInfo tagIdObj;
            if (!GetObj<ValueIsTagInfo>(url, out tagIdObj))
            {
                return false;
            }

            tagObj = tagIdObj.value;
            return true;
        }

        /// <summary>
        /// Fetches a tag and records its name in the shared id-to-name cache; `GetTagList` relies
        /// on this to fill the cache.
        /// </summary>
        private STagInfoLib GetTagInfo(string tagId)
        {
            STagInfoLib tagInfo;
            GetTagInfo(tagId, out tagInfo);
            m_IDToNameCache[tagId] = tagInfo.name;

            return tagInfo;
        }

        /// <summary>
        /// Posts list-tags-for-category for the category id and returns the tag id strings from the
        /// response's `value`.
        /// </summary>
        private bool GetTagIDListForCategory(string categoryId, out List<string> tagIdList)
        {
            tagIdList = null;
            // Example: category c1 gives `tagging/tag/id:c1?~action=list-tags-for-category`.
            string url = REST_API_TAGS + REST_API_ID + categoryId + REST_API_ACTION + REST_API_LIST_TAGS_CATEGORY;

            ValueIsStrList tagObj;
            if (!PostUriToGetObj<ValueIsStrList>(url, out tagObj) && tagObj == null)
            {
                return false;
            }

            tagIdList = tagObj.value;
            return true;
        }

        /// <summary>
        /// GETs one category's details; on failure the out value is an empty `STagCategoryInfoLib`,
        /// not null.
        /// </summary>
        private bool GetCategoryInfoForId(string categoryId, out STagCategoryInfoLib categoryInfo)
        {
            categoryInfo = new STagCategoryInfoLib();
            ValueIsCategoryInfo respObj;
            string url = REST_API_CATEGORY + REST_API_ID + categoryId;

            if (!GetObj<ValueIsCategoryInfo>(url, out respObj))
            {
                return false;
            }

            categoryInfo = respObj.value;
            return true;
        }

        /// <summary>
        /// GETs `tagging/category`, which returns the ids of all categories.
        /// </summary>
        private bool GetCategoryIdList(out List<string> categoryIdList)
        {
            categoryIdList = new List<string>();
            ValueIsStrList respObj;
            if (!GetObj<ValueIsStrList>(REST_API_CATEGORY, out respObj))
            {
                return false;
            }

            categoryIdList = respObj.value;
            return true;
        }

        /// <summary>
        /// Gets the server, user and password from the connection and returns the server plus a
        /// Basic authorization value.
        /// </summary>
        private void GetCredentials(out string server, out string authorization)
        {
            string user, password;

            m_connection.GetCredentials(out server, out user, out password);

            // Basic scheme: base64 of the UTF-8 bytes of "user:password".
            authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
        }

        /// <summary>
        /// Sends a GET relative to `BaseAddress`, blocking on `.Result`, and deserializes the JSON
        /// body into `T`. A non-success status, a network error or a parse error is logged and
        /// returns false with `resultObj` at its default.
        /// </summary>
        private bool GetObj<T>(string uri, out T resultObj)
        {
            resultObj = default(T);

            string methodName = nameof(VMTagsRestAPI) + "::" + "GetObj";

            try
            {
                // `.Result` blocks the calling thread until the response arrives.
                var response = m_httpClient.GetAsync(uri).Result;
                if (!response.IsSuccessStatusCode)
                {
                    m_logger.Error(methodName, "For {0} response was {1} - {2}", uri, response.StatusCode, response.ReasonPhrase);
                    return false;
                }
                string responseStr = response.Content.ReadAsStringAsync().Result;

                resultObj = m_parser.Deserialize<T>(responseStr);
            }
            catch (Exception ex)
            {
                m_logger.Error(methodName, "Error while fetching {0}", ex.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// POST with no body, used by the list-* actions that take their parameters in the URL.
        /// </summary>
        private bool PostUriToGetObj<T>(string uri, out T resultObj)
        {
            resultObj = default(T);
            return PostUriToGetObj<T>(uri, null, out resultObj);
        }

        /// <summary>
        /// Same contract as `GetObj` but for POST. A non-null `request` is sent as UTF-8
        /// application/json; a null request sends no content. Requests and responses are logged at
        /// debug level 10.
        /// </summary>
        private bool PostUriToGetObj<T>(string uri, string request, out T resultObj)
        {
            resultObj = default(T);

            string methodName = nameof(VMTagsRestAPI) + "::" + "PostUriToGetObj";

            StringContent reqContent = null;
            // With no request, `reqContent` stays null and `PostAsync` sends a POST without a
            // body.
            if (request != null)
                reqContent = new StringContent(request, Encoding.UTF8, "application/json");

            try
            {
                // Blocks on the async call like `GetObj`; exceptions from the send or the parse
                // end in the catch below.
                var response = m_httpClient.PostAsync(uri, reqContent).Result;
                if (!response.IsSuccessStatusCode)
                {
                    m_logger.Error(methodName, "For {0} response was {1} - {2}", uri, response.StatusCode, response.ReasonPhrase);
                    return false;
                }
                string responseStr = response.Content.ReadAsStringAsync().Result;

                m_logger.DebugLvl(methodName, 10, "POST: {0}", uri);
                if (request != null)
                    m_logger.DebugLvl(methodName, 10, "request: {0}", request);
                m_logger.DebugLvl(methodName, 10, "response: {0}", responseStr);

                resultObj = m_parser.Deserialize<T>(responseStr);
            }
            catch (Exception ex)
            {
                m_logger.Error(methodName, "Error while fetching {0}", ex.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sets exactly one default header on the client.
        /// </summary>
        private void AddHeader(string key, string value)
        {
            // Clearing first is why the session header replaces the Authorization header instead
            // of adding to it.
            m_httpClient.DefaultRequestHeaders.Clear();
            m_httpClient.DefaultRequestHeaders.Add(key, value);
        }

        /// <summary>
        /// Collects the objects tagged by tags in one category. An empty `tagName` takes every tag
        /// of the category. Otherwise each tag's details are fetched and filtered by the `tagName`
        /// pattern, and no match leaves an empty tag list and an empty result that still returns
        /// true. Results are gathered into a HashSet before being returned as a list.
        /// </summary>
        private bool GetVMInfoListForCategoryIdAndTagName(string categoryId, string tagName, out List<Vim25Api.ManagedObjectReference> morefList)
        {
            morefList = null;
            string methodName = MethodBase.GetCurrentMethod().Name;
            HashSet<Vim25Api.ManagedObjectReference> conflictFreeVMList = new HashSet<Vim25Api.ManagedObjectReference>();

            List<string> tagIdList = null;
            if (!GetTagIDListForCategory(categoryId, out tagIdList))
            {
                m_logger.Error(methodName, "Found no tags for category [{0}]", categoryId);
                return false;
            }

            // Filtering by name needs each tag's name, which costs one GET per tag in the
            // category.
            if (!String.IsNullOrEmpty(tagName))
            {
                List<STagInfoLib> allTagObjects = new List<STagInfoLib>();

                // Although there is an API for list-tags-for-category
                // It doesnt show whether Used By something or not, an extra check is required, so fetching all tags and then finding whether it's being used or not
                foreach (string tagId in tagIdList)
                {
                    STagInfoLib tagObj;
                    // Any single tag fetch failure aborts the whole category with false.
                    if (!GetTagInfo(tagId, out tagObj)) return false;
                    allTagObjects.Add(tagObj);
                }

                List<STagInfoLib> matchingTagObjs;
                // Example: pattern "prod*" against tags "Prod-A", "prod-b" and "test" keeps the
                // first two, since prefix matching ignores case.
                if (GetMatchingTags(tagName, allTagObjects, out matchingTagObjs))
                    tagIdList = matchingTagObjs.Select(t => t.id).ToList();
                else
                    tagIdList.Clear();
            }

            m_logger.DebugLvl(methodName, 2, "Found [{0}] tags for category [{1}] and tag name [{2}]", tagIdList.Count, categoryId, tagName);

            morefList = new List<Vim25Api.ManagedObjectReference>();

            // Each tag's attached objects are queried separately and merged.
            foreach (string tagId in tagIdList)
            {
                List<Vim25Api.ManagedObjectReference> taggedObjList = null;
                if (!GetVMInfoListForTagId(tagId, out taggedObjList) && taggedObjList.Count != 0)
                {
                    m_logger.Error(methodName, "Found no tagged objects for tag [{0}] under pattern [{1}]", tagId, categoryId);
                    continue;
                }
                m_logger.DebugLvl(methodName, 2, "Found [{0}] tagged objects for tag [{1}] under pattern [{2}]", taggedObjList.Count, tagId, categoryId);

                // `UnionWith` merges through the HashSet, so repeats are dropped only as far as
                // ManagedObjectReference equality recognizes them.
                conflictFreeVMList.UnionWith(taggedObjList);
            }

            morefList = conflictFreeVMList.ToList();

            return true;
        }

        /// <summary>
        /// Matches `categoryName` as a pattern against all categories and merges the tagged objects
        /// of each match, filtered by `tagName`. Categories whose lookup fails are logged and
        /// skipped. It returns false only when no category matches.
        /// </summary>
        private bool GetVMInfoListForCategoryAndTagName(string categoryName, string tagName, out List<Vim25Api.ManagedObjectReference> morefList)
        {
            morefList = null;
            string methodName = MethodBase.GetCurrentMethod().Name;
            HashSet<Vim25Api.ManagedObjectReference> conflictFreeVMList = new HashSet<Vim25Api.ManagedObjectReference>();

            List<STagCategoryInfoLib> matchingCategories = new List<STagCategoryInfoLib>();
            // `GetMatchingCategories` fetches every category and filters locally, so each call
            // costs one GET per category.
            if (!GetMatchingCategories(categoryName, out matchingCategories))
            {
                m_logger.Error(methodName, "Found no matches for category [{0}]", categoryName);
                return false;
            }
            m_logger.DebugLvl(methodName, 2, "Found [{0}] matches for category [{1}]", matchingCategories.Count, categoryName);

            morefList = new List<Vim25Api.ManagedObjectReference>();

            // Example: "Env*" matching categories "Env-Prod" and "env-test" queries both and
            // unions their objects.
            foreach (STagCategoryInfoLib categoryInfo in matchingCategories)
            {
                List<Vim25Api.ManagedObjectReference> taggedObjList = null;
                if (!GetVMInfoListForCategoryIdAndTagName(categoryInfo.id, tagName, out taggedObjList))
                {
                    m_logger.Error(methodName, "Found no tagged objects for category [{0}] under pattern [{1}]", categoryInfo.name, categoryName);
                    continue;
                }

                m_logger.DebugLvl(methodName, 2, "Found [{0}] tagged objects for category [{1}] under pattern [{2}]", taggedObjList.Count, categoryInfo.name, categoryName);

                conflictFreeVMList.UnionWith(taggedObjList);
            }

            morefList = conflictFreeVMList.ToList();
            return true;
        }

        /// <summary>
        /// Returns the categories whose `ToString()` text matches `categoryName`; false when none
        /// match or the list cannot be fetched.
        /// </summary>
        private bool GetMatchingCategories(string categoryName, out List<STagCategoryInfoLib> categoryList)
        {
            List<STagCategoryInfoLib> allCategories = null;
            categoryList = null;
            if (!GetCategoryList(out allCategories)) return false;
            categoryList = GetMatchingObjects<STagCategoryInfoLib>(categoryName, allCategories);

            return (categoryList.Count != 0);
        }

        /// <summary>
        /// Returns the objects attached to one tag id, in a list that starts empty.
        /// </summary>
        private bool GetVMInfoListForTagId(string TagId, out List<Vim25Api.ManagedObjectReference> morefList)
        {
            morefList = new List<Vim25Api.ManagedObjectReference>();
            return _GetTaggedObjList(TagId, ref morefList);
        }

        /// <summary>
        /// Resolves a tag name or pattern to tags through the cached lookup, then merges the
        /// objects attached to each tag. Tags whose query fails are logged and skipped.
        /// </summary>
        private bool GetVMInfoListForTagName(string TagName, out List<Vim25Api.ManagedObjectReference> morefList)
        {
            morefList = null;
            string methodName = MethodBase.GetCurrentMethod().Name;
            HashSet<Vim25Api.ManagedObjectReference> conflictFreeVMList = new HashSet<Vim25Api.ManagedObjectReference>();

            List<STagInfoLib> tagList;
            // Returns false when no tag matches; `morefList` is then null.
            if (!GetTagsListForTagName(TagName, out tagList)) return false;

            m_logger.DebugLvl(methodName, 2, "Found [{0}] matches for tag [{1}]", tagList.Count, TagName);

            morefList = new List<Vim25Api.ManagedObjectReference>();

            foreach (STagInfoLib tagInfo in tagList)
            {
                List<Vim25Api.ManagedObjectReference> taggedObjList = null;
                if (!GetVMInfoListForTagId(tagInfo.id, out taggedObjList))
                {
                    m_logger.Error(methodName, "Found no tagged objects for tag [{0}] under pattern [{1}]", tagInfo.name, TagName);
                    continue;
                }

                m_logger.DebugLvl(methodName, 2, "Found [{0}] tagged objects for tag [{1}] under pattern [{2}]", taggedObjList.Count, tagInfo.name, TagName);

                conflictFreeVMList.UnionWith(taggedObjList);
            }

            morefList = conflictFreeVMList.ToList();
            return true;
        }

        /// <summary>
        /// Resolves a tag name to tags under the cross-process mutex. It prepares and loads the
        /// per-server cache file and first tries an exact name match against the cached names.
        /// Otherwise it falls back to pattern matching over all server tags, which fills the cache.
        /// In the `finally`, the cache is written back and the mutex released, but only if the
        /// mutex was acquired.
        /// </summary>
        private bool GetTagsListForTagName(string TagName, out List<STagInfoLib> tagList, bool clearCache = false)
        {
            tagList = new List<STagInfoLib>();
            string methodName = MethodBase.GetCurrentMethod().Name;
            bool hasMutex = false;
            try
            {
                // Create cache file path
                InitCacheFilePath();

                // If acquisition fails, the method still continues using only what is already in
                // memory, and it neither writes the file nor releases the mutex.
                hasMutex = GetMutex();

                if (hasMutex)
                {
                    // Invalidation runs before loading so a file older than a day, or one
                    // `clearCache` asks to drop, is not read back in.
                    CheckAndInvalidateCacheFile(clearCache);

                    // When the old system-directory file exists, it is merged instead of the
                    // current cache file being loaded.
                    if (IsOldCacheFilePresent())
                    {
                        HandleOldCacheFile();
                    }
                    else
                    {
                        LoadNameToIDCache();
                    }
                }

                // The cache hit is an exact, case-sensitive match on the name, so a pattern such
                // as "prod*" only hits if a tag is literally named that.
                if (m_IDToNameCache.ContainsValue(TagName))
                {
                    foreach (KeyValuePair<string, string> tagInfo in m_IDToNameCache.Where(x => x.Value == TagName).Select(x => x))
                    {
                        STagInfoLib tag = new STagInfoLib() { name = TagName, id = tagInfo.Key };
                        tagList.Add(tag);

                        m_logger.DebugLvl(methodName, 2, "Found Tag id [{0}] for Tag name {1} in cache", tagInfo.Key, TagName);
                    }
                }
                else
                {
                    // Fetches every tag, using cached names where possible, and matches `TagName`
                    // as a pattern; the lookups add new names to the shared map.
                    if (!GetMatchingTags(TagName, out tagList))
                    {
                        m_logger.Error(methodName, "Found no matches for tag [{0}]", TagName);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger.Error(methodName, "Failed to process tag name {0} {1}", TagName, ex.Message);
                return false;
            }
            finally
            {
                // Reached on every exit, including the early `return false` and exceptions, so the
                // dump and release happen whenever the mutex was held.
                if (hasMutex)
                {
                    DumpNameToIDCache();

                    m_logger.DebugLvl(methodName, 2, "Mutex is released");
                    m_tagCacheMutex.ReleaseMutex();
                }
            }

            return true;
        }

        /// <summary>
        /// Pattern-matches against every tag on the server as built by `GetTagList`.
        /// </summary>
        private bool GetMatchingTags(string tagName, out List<STagInfoLib> tagList)
        {
            List<STagInfoLib> allTags = GetTagList();
            return GetMatchingTags(tagName, allTags, out tagList);
        }

        /// <summary>
        /// Returns false for a null or empty tag list or when nothing matches; `tagList` is null
        /// only in the first case.
        /// </summary>
        private bool GetMatchingTags(string tagName, List<STagInfoLib> allTags, out List<STagInfoLib> tagList)
        {
            tagList = null;
            if (allTags == null || allTags.Count == 0) return false;

            tagList = GetMatchingObjects<STagInfoLib>(tagName, allTags);

            return (tagList.Count != 0);
        }

        /// <summary>
        /// Filters `objList` with the predicate built from `expression`, keeping the original
        /// order.
        /// </summary>
        private List<T> GetMatchingObjects<T>(string expression, List<T> objList)
        {
            Func<T, bool> filterFunc = GetFilterFunction<T>(expression);
            return objList.Where(filterFunc).ToList();
        }

        /// <summary>
        /// Builds a case-insensitive match on each object's `ToString()` text. "*x*" means contains
        /// x, "*x" ends with x, "x*" starts with x, and anything else is a full equality match. The
        /// checks run in this order, so "*" alone becomes "ends with the empty string" and matches
        /// every object.
        /// </summary>
        private Func<T, bool> GetFilterFunction<T>(string expression)
        {
            // Length > 1 keeps a lone "*" out of this branch, where `Substring(1, -1)` would fail;
            // "*ab*" searches for "AB" in the upper-cased text.
            if (expression.Length > 1 && expression.StartsWith("*") && expression.EndsWith("*")) return x => x.ToString().ToUpper().Contains(expression.Substring(1, expression.Length - 2).ToUpper());
            // Example: "*prod" keeps "MyProd" because `EndsWith` with ignoreCase true compares
            // "prod" against the tail.
            if (expression.StartsWith("*")) return x => x.ToString().EndsWith(expression.Substring(1, expression.Length - 1), true, null);
            // Example: "prod*" keeps "Prod-Web" and drops "myprod".
            if (expression.EndsWith("*")) return x => x.ToString().StartsWith(expression.Substring(0, expression.Length - 1), true, null);
            // Without a star, the text must equal the expression ignoring case.
            return x => string.Equals(x.ToString(), expression, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the objects carrying a tag. An id containing "InventoryServiceTag" is queried
        /// directly. Otherwise `name` is treated as a pattern, either "Category/Tag" or a tag
        /// pattern alone.
        /// </summary>
        internal override bool GetVMInfoListForTag(string name, string id, out List<Vim25Api.ManagedObjectReference> morefList)
        {
            morefList = null;
            if (!Connect()) return false;
            bool isNameRegEx = false;

            // Tag ID cannot be deterministic here, when pattern is used its ID is looked up from its Name as ID (from Tag-CreateId) is non-deterministic
            // Using that ID for match will hence fail, so we will use Tag-Name with Regex in this case.
            if (String.IsNullOrEmpty(id) || !id.Contains("InventoryServiceTag"))
                isNameRegEx = true;

            if (isNameRegEx)
            {
                // Splits at the first slash only: "Env/prod*" becomes category "Env" and tag
                // "prod*", while a name with no slash stays one element and is used as a tag
                // pattern.
                string[] CatTagComponent = name.Split(new char[] { '/' }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (CatTagComponent.Length == 2)
                {
                    // This is <CategoryPattern> / <TagPattern> check
                    return GetVMInfoListForCategoryAndTagName(CatTagComponent[0], CatTagComponent[1], out morefList);
                }
                else
                {
                    // This is only <TagPattern> check
                    return GetVMInfoListForTagName(name, out morefList);
                }
            }

            // Reached only for ids containing "InventoryServiceTag".
            return GetVMInfoListForTagId(id, out morefList);
        }

        /// <summary>
        /// Returns the objects carrying any tag of a category. An id containing
        /// "InventoryServiceCategory" is used directly; otherwise `name` is matched as a category
        /// pattern.
        /// </summary>
        internal override bool GetVMInfoListForCategory(string name, string id, out List<Vim25Api.ManagedObjectReference> morefList)
        {
            morefList = null;
            if (!Connect()) return false;
            bool isNameRegEx = false;

            // Tag ID cannot be deterministic here, when pattern is used its ID is looked up from its Name as ID (from cat-CreateId) is non-deterministic
            // Using that ID for match will hence fail, so we will use Cat-Name with Regex in this case.
            if (String.IsNullOrEmpty(id) || !id.Contains("InventoryServiceCategory"))
                isNameRegEx = true;

            // The empty tag name makes the per-category lookup take every tag in each matching
            // category.
            if (isNameRegEx)
                return GetVMInfoListForCategoryAndTagName(name, "", out morefList);

            return GetVMInfoListForCategoryIdAndTagName(id, "", out morefList);
        }
    }
}
