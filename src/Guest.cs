/*
 * Wraps the guest-operations SOAP calls of one connection so callers can browse, create, copy,
 * change and delete files inside a running VM's guest OS, and start or watch guest processes. Most
 * public methods come in pairs: one resolves a VM name and guid to a managed object reference
 * through the shared VMUtils, then hands off to the overload that takes the reference. An
 * operation typically builds name/password credentials, fetches the file or process manager from
 * the guest-operations manager, and calls the service. Some operations also check power and tools
 * state first. Failures come back as a false return plus a log entry, and usually a text kept for
 * GetLastErrorString.
 */
using System;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Threading;

namespace VISDKWrapper
{
    /// <summary>
    /// Keeps no per-call state apart from the last error text. Instances share the connection,
    /// logger and VMUtils passed in. Success never clears the error text, so it can still describe
    /// an earlier failure.
    /// </summary>
    internal class Guest
    {
        /// <summary>
        /// Supplies the SOAP service, the service content, the API version and the host name used
        /// by every guest call.
        /// </summary>
        private SvcConnection m_connection;
        private CVVSWrapperLibManaged.EvDebugWrapper m_logger;
        /// <summary>
        /// Set by failing calls to a short message for the caller. It stays null until the first
        /// failure that sets it.
        /// </summary>
        private string m_lastErrorString;
        /// <summary>
        /// Used to look a VM up by name and guid and to read properties such as guest, summary,
        /// fileManager and processManager.
        /// </summary>
        private VMUtils m_vmUtils = null;
        public Guest(SvcConnection _connection, CVVSWrapperLibManaged.EvDebugWrapper _logger, VMUtils _utils)
        {
            m_connection = _connection;
            m_logger = _logger;
            m_vmUtils = _utils;
        }

        /// <summary>
        /// Returns whatever the most recent failure stored. This is only meaningful right after a
        /// call on this instance returned false.
        /// </summary>
        public string GetLastErrorString()
        {
            return m_lastErrorString;
        }

        /// <summary>
        /// Looks the VM up by name plus guid. On no match it logs under the caller's function name,
        /// sets a generic not-found message and returns null, so callers can simply return false.
        /// </summary>
        public Vim25Api.ManagedObjectReference GetVMMoref(string strFunction, string strVMName, string strVMGuid)
        {
            Vim25Api.ManagedObjectReference vmMoref = m_vmUtils._GetMorefFromVMName(strVMName, strVMGuid);
            if (vmMoref == null)
            {
                m_logger.Error(strFunction, "Could not find VM [{0}]", strVMName);
                m_lastErrorString = "Virtual Machine was not found";
                return null;
            }
            return vmMoref;
        }

        /// <summary>
        /// Adds up used space over every disk the guest tools report. For example, a disk with
        /// capacity 100 and free space 40 plus a disk with capacity 50 and free space 10 gives 100.
        /// The VM must be powered on with tools installed. guestSize starts at 0, and a false
        /// return means the value must not be used.
        /// </summary>
        public bool ComputeGuestSize(string strVMName, string strVMGuid, out ulong guestSize)
        {
            string strFunction = "ComputeGuestSize";
            guestSize = 0;

            try
            {
                Vim25Api.ManagedObjectReference vmMoref = GetVMMoref(strFunction, strVMName, strVMGuid);
                if (vmMoref == null)
                    return false;

                // The power and tools check runs before reading guest info, because disk details
                // come from the running tools.
                if (!CheckVMToolsStatus(vmMoref))
                    return false;

                Vim25Api.GuestInfo guestInfo = (Vim25Api.GuestInfo)m_vmUtils._GetPropFromMoref(vmMoref, "guest");
                if (guestInfo == null)
                {
                    m_logger.error("GuestInfo is null for vm [{0}]", strVMName);
                    m_lastErrorString = "Guest info not available";
                    return false;
                }

                // A VM without disk details fails here rather than reporting a size of 0.
                if (guestInfo.disk == null)
                {
                    m_logger.error("GuestInfo disk list is null for vm [{0}]", strVMName);
                    m_lastErrorString = "Guest disk info not available";
                    return false;
                }

                foreach (Vim25Api.GuestDiskInfo diskInfo in guestInfo.disk)
                {
                    // Used space for one disk is its capacity minus its free space, converted to
                    // ulong before being added to the total.
                    ulong size = (ulong)(diskInfo.capacity - diskInfo.freeSpace);
                    guestSize += size;
                }

                return true;
            }
            catch (Exception e)
            {
                m_logger.error("Exception computing guest size for vm {0} - {1}", strVMName, e.ToString());
                m_lastErrorString = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Maps the guest API's type text with a case-sensitive comparison. Any other value, null
        /// included, becomes Other, which never matches a File, Directory or Symlink filter.
        /// </summary>
        private EGuestFileTypeLib ConvertGuestFileType(string vmGuestFileType)
        {
            if (String.Compare(vmGuestFileType, "file") == 0)
                return EGuestFileTypeLib.File;
            else if (String.Compare(vmGuestFileType, "directory") == 0)
                return EGuestFileTypeLib.Directory;
            else if (String.Compare(vmGuestFileType, "symlink") == 0)
                return EGuestFileTypeLib.Symlink;

            return EGuestFileTypeLib.Other;
        }

        /// <summary>
        /// Handles a browse of the root. For drive-based guests it returns one Directory entry per
        /// reported disk path, sorted by name, and sets browseComplete so the caller stops there.
        /// For POSIX guests it rewrites guestPath to "/" and leaves browseComplete false, so the
        /// caller lists "/" through the file manager. guestFiles stays null whenever no drive list
        /// is built.
        /// </summary>
        private bool _BrowseGuestRoot(Vim25Api.ManagedObjectReference vmMoref, ref string guestPath, out List<SGuestFileLib> guestFiles, out bool browseComplete)
        {
            guestFiles = null;
            browseComplete = false;

            //  Root folder lists all the logical drives.
            Vim25Api.GuestInfo guestInfo = (Vim25Api.GuestInfo)m_vmUtils._GetPropFromMoref(vmMoref, "guest");
            // A missing guest info fails the root browse without setting the error text.
            if (guestInfo == null)
            {
                m_logger.error("GuestInfo is null for vm [{0}]", vmMoref.Value.ToString());
                return false;
            }
            if (guestInfo.disk == null)
            {
                // A Linux guest without disk details still gets a normal listing of "/".
                if (guestInfo.guestFamily == "linuxGuest")
                {
                    guestPath = "/";
                    browseComplete = false;
                    return true;
                }
                else
                {
                    m_logger.error("GuestInfo disk list is null for vm [{0}] [{1}] [{2}]", vmMoref.Value.ToString(), guestInfo.guestFamily, guestInfo.guestId);
                    return false;
                }
            }
            guestFiles = new List<SGuestFileLib>();
            foreach (Vim25Api.GuestDiskInfo diskInfo in guestInfo.disk)
            {
                SGuestFileLib guestFileLib = new SGuestFileLib();
                guestFileLib.type = EGuestFileTypeLib.Directory;
                guestFileLib.size = 0;

                // One disk path beginning with "/" switches the whole result to a listing of "/".
                // Drive entries added before it are dropped, so disks "C:\" then "/" yield no
                // drive entries.
                if (diskInfo.diskPath.StartsWith("/"))
                {
                    guestFiles.Clear();
                    guestPath = "/";
                    browseComplete = false;
                    return true;
                }
                // A disk path such as "C:\" becomes the name "\C:\". When that name is browsed
                // later, _BrowseGuest strips the leading backslash and lists "C:\".
                guestFileLib.name = "\\" + diskInfo.diskPath;
                guestFiles.Add(guestFileLib);

            }
            // The drive list is sorted with the culture-sensitive String.Compare before being
            // returned as a complete answer.
            guestFiles.Sort((x, y) => String.Compare(x.name, y.name));
            browseComplete = true;
            return true;
        }


        /// <summary>
        /// Resolves the VM by name and guid, then runs the reference-based browse.
        /// </summary>
        private bool _BrowseGuest(string strVMName, string strVMGuid, string guestPath, string guestUser, string guestPassword, string guestFilter, EGuestFileTypeLib guestFileTypeFilter, out List<SGuestFileLib> guestFiles)
        {
            string strFunction = "_BrowseGuest";
            guestFiles = null;

            Vim25Api.ManagedObjectReference vmMoref = GetVMMoref(strFunction, strVMName, strVMGuid);
            if (vmMoref == null)
                return false;

            return _BrowseGuest(vmMoref, guestPath, guestUser, guestPassword, guestFilter, guestFileTypeFilter, out guestFiles);
        }

        /// <summary>
        /// Lists a guest folder page by page through ListFilesInGuest, at most 50 entries per
        /// request, until the server reports nothing remaining. It applies the local type filter
        /// and passes guestFilter as the server-side name pattern. guestFiles is null on failures
        /// before listing starts. A failure between pages returns false with a partial list, so
        /// callers must go by the return value.
        /// </summary>
        private bool _BrowseGuest(Vim25Api.ManagedObjectReference vmMoref, string guestPath, string guestUser, string guestPassword, string guestFilter, EGuestFileTypeLib guestFileTypeFilter, out List<SGuestFileLib> guestFiles)
        {
            // The call fails once the collected list grows past 32768 entries. The check runs
            // after each page and counts only kept entries, so entries dropped by the filters do
            // not count.
            int maxFileCount = 32768;
            // Set when the root was rewritten to "/". Each entry name then gets that path as
            // prefix, so "etc" becomes "/etc".
            bool isRoot = false;

            // Null guestfiles is indication of failure 
            guestFiles = null;
            string strFunction = "_BrowseGuest";

            try
            {
                string strVMName;
                // Also fetches the VM name, which is used only in the file-count error log.
                if (!CheckVMToolsStatus(vmMoref, out strVMName))
                    return false;

                //  Browsing guest root folder is a bit special
                if ((guestPath == "\\" || guestPath == "/") || guestPath.Length == 0)
                {
                    bool browseComplete;
                    // guestPath is passed by reference because a POSIX root comes back as "/" and
                    // is then listed below.
                    if (!_BrowseGuestRoot(vmMoref, ref guestPath, out guestFiles, out browseComplete))
                        return false;

                    // A drive-letter root is fully answered by the disk list, so no file-manager
                    // call is made.
                    if (browseComplete)
                        return true;

                    isRoot = true;
                }

                //  absolute path doesn't correspond to proper guest path in vSphere, so 
                //  manually trim it here
                if (guestPath.StartsWith("\\"))
                    guestPath = guestPath.Substring(1);

                Vim25Api.NamePasswordAuthentication authentication = InitGuestAuthentication(guestUser, guestPassword);
                // Returns null, with the error text already set, when the API version is below 500
                // or the service exposes no guest-operations manager.
                Vim25Api.ManagedObjectReference fileManager = GetFileManager();
                if (fileManager == null)
                {
                    m_logger.Error(strFunction, "Could not Get Guest File Manager [{0}]", vmMoref.Value.ToString());
                    return false;
                }

                // index is the offset of the first entry to fetch. It starts at 0 and moves
                // forward by the size of each page received.
                int index = 0;
                guestFiles = new List<SGuestFileLib>();
                bool hasMoreFiles = false;
                do
                {
                    hasMoreFiles = false;
                    Vim25Api.GuestListFileInfo fileInfo = null;
                    try
                    {
                        // The two true arguments mark the optional index and page-size values as
                        // present, as the generated proxy needs. An empty guestFilter sends an
                        // empty pattern.
                        fileInfo = m_connection.Service.ListFilesInGuest(fileManager, vmMoref, authentication, guestPath, index, true, 50, true, guestFilter);
                    }
                    catch (System.Web.Services.Protocols.SoapException soapEx)
                    {
                        // The first element of the SOAP fault detail names the fault type. A
                        // missing path is reported to the caller without a log entry.
                        if (soapEx.Detail.FirstChild.LocalName.Equals("FileNotFoundFault"))
                        {
                            m_lastErrorString = "'" + guestPath + "' Not Found";
                            return false;
                        }
                        m_logger.Error(strFunction, "ListFilesInGuest failed {0}", soapEx.Message);
                        if (soapEx.Detail.FirstChild.LocalName.Equals("NotSupportedFault"))
                        {
                            // A NotSupportedFault is reported as a host that is too old for guest
                            // file operations.
                            m_lastErrorString = "Host version is too low";
                        }
                        else if (soapEx.Detail.FirstChild.LocalName.Equals("CannotAccessFileFault"))
                        {
                            // A CannotAccessFileFault keeps the server text and adds a hint about
                            // permissions.
                            m_lastErrorString = soapEx.Message + ", Check permissions";
                        }
                        else
                        {
                            m_lastErrorString = soapEx.Message;
                        }
                        return false;
                    }

                    foreach (Vim25Api.GuestFileInfo fileInfoItem in fileInfo.files)
                    {
                        //  VMware server sometimes posts '.' and '..', so skip them
                        EGuestFileTypeLib fileType = ConvertGuestFileType(fileInfoItem.type);
                        // Unknown means no type filter. Otherwise only entries whose converted
                        // type equals the filter are kept, so a Directory filter also drops
                        // symlinks that point to folders.
                        if (guestFileTypeFilter != EGuestFileTypeLib.Unknown && !fileType.Equals(guestFileTypeFilter))
                            continue;

                        // The "." and ".." entries are skipped after the type filter, so they
                        // never reach the list under any filter.
                        if (fileInfoItem.path == "." || fileInfoItem.path == "..")
                            continue;

                        SGuestFileLib guestFile = new SGuestFileLib();
                        // Root listings carry the full path, while listings of other folders keep
                        // the bare names the server sends.
                        if (isRoot)
                            guestFile.name = guestPath + fileInfoItem.path;
                        else
                            guestFile.name = fileInfoItem.path;
                        guestFile.size = fileInfoItem.size;
                        guestFile.type = fileType;
                        // Times are taken as the server reports them in the entry attributes.
                        guestFile.modifiedTime = fileInfoItem.attributes.modificationTime;
                        guestFile.accessTime = fileInfoItem.attributes.accessTime;
                        guestFiles.Add(guestFile);
                    }
                    if (guestFiles.Count > maxFileCount)
                    {
                        m_logger.Error(strFunction, "Exceeded max file count browsing [{0}] path [{1}]", strVMName, guestPath);
                        m_lastErrorString = "Exceeded maximum file count";
                        return false;
                    }
                    // remaining counts the entries still on the server. For a 120-entry folder the
                    // pages start at 0, 50 and 100; the third page returns 20 entries with
                    // remaining 0, which ends the loop.
                    if (fileInfo.remaining > 0)
                    {
                        hasMoreFiles = true;
                        index += fileInfo.files.Length;
                    }

                }
                while (hasMoreFiles);

            }
            catch (Exception e)
            {
                m_logger.Error(strFunction, "Exception - {0}", e.ToString());
                m_lastErrorString = e.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Lists every entry type with no name pattern.
        /// </summary>
        public bool BrowseGuest(string strVMName, string strVMGuid, string guestPath, string guestUser, string guestPassword, out List<SGuestFileLib> guestFiles)
        {
            return _BrowseGuest(strVMName, strVMGuid, guestPath, guestUser, guestPassword, "", EGuestFileTypeLib.Unknown, out guestFiles);
        }

        /// <summary>
        /// Lists only entries whose type converts to Directory.
        /// </summary>
        public bool BrowseGuestFolders(string strVMName, string strVMGuid, string guestPath, string guestUser, string guestPassword, out List<SGuestFileLib> guestFolders)
        {
            return _BrowseGuest(strVMName, strVMGuid, guestPath, guestUser, guestPassword, "", EGuestFileTypeLib.Directory, out guestFolders);
        }

        /// <summary>
        /// Same folder-only listing for a VM already resolved to a reference.
        /// GetGuestWindowsTempFolder uses this overload.
        /// </summary>
        public bool BrowseGuestFolders(Vim25Api.ManagedObjectReference vmMoref, string guestPath, string guestUser, string guestPassword, out List<SGuestFileLib> guestFolders)
        {
            return _BrowseGuest(vmMoref, guestPath, guestUser, guestPassword, "", EGuestFileTypeLib.Directory, out guestFolders);
        }

        /// <summary>
        /// Resolves the VM by name and guid, then creates the folder.
        /// </summary>
        public bool CreateGuestFolder(string strVMName, string strVMGuid, string guestPath, string guestUser, string guestPassword)
        {
            string strFunction = "CreateGuestFolder";
            Vim25Api.ManagedObjectReference vmMoref = GetVMMoref(strFunction, strVMName, strVMGuid);
            if (vmMoref == null)
                return false;

            return CreateGuestFolder(vmMoref, guestPath, guestUser, guestPassword);
        }

        /// <summary>
        /// Creates the folder together with any missing parents, which is what the final true
        /// argument requests. A folder that already exists counts as success. No power or tools
        /// check runs first.
        /// </summary>
        public bool CreateGuestFolder(Vim25Api.ManagedObjectReference vmMoref, string guestPath, string guestUser, string guestPassword)
        {
            string strFunction = "CreateGuestFolder";

            try
            {
                Vim25Api.NamePasswordAuthentication authentication = InitGuestAuthentication(guestUser, guestPassword);
                Vim25Api.ManagedObjectReference fileManager = GetFileManager();
                if (fileManager == null)
                {
                    m_logger.Error(strFunction, "Could not Get Guest File Manager [{0}]", vmMoref.Value.ToString());
                    return false;
                }

                try
                {
                    m_connection.Service.MakeDirectoryInGuest(fileManager, vmMoref, authentication, guestPath, true);
                }
                catch (System.Web.Services.Protocols.SoapException soapEx)
                {
                    // FileAlreadyExistsFault is treated as success, so callers can call this
                    // before every upload.
                    if (soapEx.Detail.FirstChild.LocalName.Equals("FileAlreadyExistsFault"))
                    {
                        return true;
                    }
                    m_logger.Error(strFunction, "MakeDirectoryInGuest failed {0}", soapEx.Message);
                    m_lastErrorString = soapEx.Message;
                    return false;
                }
            }
            catch (Exception e)
            {
                m_logger.Error(strFunction, "Exception - {0}", e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Deletes a single guest file. Unlike the copy methods, the credentials come before the
        /// path. SOAP faults set the error text, while other exceptions are only logged.
        /// </summary>
        public bool DeleteGuestFile(Vim25Api.ManagedObjectReference vmMoref, string guestUser, string guestPassword, string guestPath)
        {
            string strFunction = "DeleteGuestFile";
            try
            {
                Vim25Api.NamePasswordAuthentication authentication = InitGuestAuthentication(guestUser, guestPassword);
                Vim25Api.ManagedObjectReference fileManager = GetFileManager();
                if (fileManager == null)
                {
                    m_logger.Error(strFunction, "Could not Get Guest File Manager [{0}]", vmMoref.Value.ToString());
                    return false;
                }
                try
                {
                    m_connection.Service.DeleteFileInGuest(fileManager, vmMoref, authentication, guestPath);
                }
                catch (System.Web.Services.Protocols.SoapException soapEx)
                {
                    m_logger.Error(strFunction, "MakeDirectoryInGuest failed {0}", soapEx.Message);
                    m_lastErrorString = soapEx.Message;
                    return false;
                }
            }
            catch (Exception e)
            {
                m_logger.Error(strFunction, "Exception - {0}", e.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Resolves the VM by name and guid, then downloads the file.
        /// </summary>
        public bool CopyFileFromGuest(string strVMName, string strVMGuid, string localFile, string guestFile, string guestUser, string guestPassword)
        {
            string strFunction = "CopyFileFromGuest";

            Vim25Api.ManagedObjectReference vmMoref = GetVMMoref(strFunction, strVMName, strVMGuid);
            if (vmMoref == null)
                return false;

            return CopyFileFromGuest(vmMoref, localFile, guestFile, guestUser, guestPassword);
        }

        /// <summary>
        /// Downloads in two steps. The guest API first returns an HTTP URL for the file, and
        /// WebClient then writes its body to localFile. A download failure is logged without
        /// changing the error text.
        /// </summary>
        public bool CopyFileFromGuest(Vim25Api.ManagedObjectReference vmMoref, string localFile, string guestFile, string guestUser, string guestPassword)
        {
            string strFunction = "CopyFileFromGuest";
            try
            {
                Vim25Api.NamePasswordAuthentication authentication = InitGuestAuthentication(guestUser, guestPassword);
                Vim25Api.ManagedObjectReference fileManager = GetFileManager();
                if (fileManager == null)
                {
                    m_logger.Error(strFunction, "Could not Get Guest File Manager [{0}]", vmMoref.Value.ToString());
                    return false;
                }

                Vim25Api.FileTransferInformation fileTransferInfo;
                string url;
                try
                {
                    fileTransferInfo = m_connection.Service.InitiateFileTransferFromGuest(fileManager, vmMoref,
                            authentication, guestFile);
                    // A null transfer answer fails the call without setting the error text.
                    if (fileTransferInfo == null)
                    {
                        m_logger.Error(strFunction, "InitiateFileTransferFromGuest failed");
                        return false;
                    }
                    // The URL can name the host as "*", which is replaced just before the
                    // download.
                    url = fileTransferInfo.url;
                }
                catch (Exception e)
                {
                    m_logger.Error(strFunction, "InitiateFileTransferFromGuest failed {0}", e.Message);
                    m_lastErrorString = e.Message;
                    return false;
                }

                m_logger.debug("Downloading [{0}] from [{1}]", localFile, url);
                try
                {
                    // A plain WebClient with default timeouts is used here. The upload path
                    // instead uses GuestWebClient.
                    WebClient client = new WebClient();
                    // As on the upload path, the server's "*" host is replaced by ours.
                    client.DownloadFile(url.Replace("/*", "/" + m_connection.GetHost()), localFile);
                }
                catch (Exception e)
                {
                    m_logger.Error(strFunction, "Exception - {0}", e.ToString());
                    return false;
                }

            }
            catch (Exception e)
            {
                m_logger.Error(strFunction, "Exception - {0}", e.ToString());
                return false;
            }


            return true;
        }

        /// <summary>
        /// Resolves the VM by name and guid, then uploads. strVMName is passed on only for log
        /// messages.
        /// </summary>
        public bool CopyFileToGuest(string strVMName, string strVMGuid, string localFile, string guestFile, string guestUser, string guestPassword, bool overwrite)
        {
            string strFunction = "CopyFileToGuest";

            Vim25Api.ManagedObjectReference vmMoref = GetVMMoref(strFunction, strVMName, strVMGuid);
            if (vmMoref == null)
                return false;

            return CopyFileToGuest(vmMoref, strVMName, localFile, guestFile, guestUser, guestPassword, overwrite);
        }

        /// <summary>
        /// Uploads localFile into the guest. It first requests an upload URL, creating the parent
        /// folder and retrying once if the guest rejects the path. It then PUTs the file, and for a
        /// single-level POSIX target it moves the file into place afterwards.
        /// </summary>
        public bool CopyFileToGuest(Vim25Api.ManagedObjectReference vmMoref, string strVMName, string inLocalFile, string guestFile,
                                     string guestUser, string guestPassword, bool overwrite)
        {
            string strFunction = "CopyFileToGuest";
            // Non-empty only for a single-level POSIX target such as "/run.sh". It then holds the
            // final path, while the upload goes to a temporary name and is moved afterwards.
            string intermediateGuestFile = "";
            try
            {
                string localFile = inLocalFile;
                // Only paths with a single "/", at the start, qualify: "/run.sh" does,
                // "/tmp/run.sh" does not.
                if (guestFile.StartsWith("/") && guestFile.IndexOf('/', 1) == -1)
                {
                    intermediateGuestFile = guestFile;
                    // The upload target becomes /var/spool plus the name plus a ticks suffix, for
                    // example "/var/spool/run.sh.<ticks>". This keeps repeated uploads from
                    // colliding.
                    guestFile = "/var/spool" + guestFile + "." + System.DateTime.Now.Ticks.ToString();
                }
                Vim25Api.NamePasswordAuthentication authentication = InitGuestAuthentication(guestUser, guestPassword);
                Vim25Api.ManagedObjectReference fileManager = GetFileManager();
                if (fileManager == null)
                {
                    m_logger.Error(strFunction, "Could not Get Guest File Manager [{0}]", strVMName);
                    return false;
                }
                // The local file's size and times feed the transfer request. A missing local file
                // surfaces when Length is read for the request, inside the loop's catch, which
                // then fails with the exception message.
                System.IO.FileInfo infoFile = new System.IO.FileInfo(localFile);
                // The guest file gets the local file's last write and last access times.
                Vim25Api.GuestFileAttributes fileAttributes = new Vim25Api.GuestFileAttributes();
                fileAttributes.modificationTime = infoFile.LastWriteTime;
                fileAttributes.modificationTimeSpecified = true;
                fileAttributes.accessTime = infoFile.LastAccessTime;
                fileAttributes.accessTimeSpecified = true;

                string pathUrl = "";
                // createFolder asks for one more pass of the loop, and folderCreated makes sure
                // the folder creation and retry happen at most once.
                bool createFolder = false;
                bool folderCreated = false;

                // The loop repeats only when an InvalidArgumentFault led to a successful
                // CreateGuestFolder, and only once: a second InvalidArgumentFault fails the call,
                // also when the folder already existed.
                do
                {
                    createFolder = false;
                    try
                    {
                        // The overwrite flag decides whether an existing guest file may be
                        // replaced. The returned URL can contain "*" in place of the host name.
                        pathUrl = m_connection.Service.InitiateFileTransferToGuest(fileManager, vmMoref,
                                authentication, guestFile, fileAttributes, infoFile.Length, overwrite);

                        if (pathUrl.Length == 0)
                        {
                            m_logger.Error(strFunction, "InitiateFileTransferToGuest returned empty URL");
                            return false;
                        }

                        // Only a value of 1 read from nUseHostnameForTransferToGuest turns on the
                        // host-name rewrite; any other value leaves the server's URL host alone.
                        int nTransferOption = 0;
                        CVVSWrapperLibManaged.CVPIWrapper wrapper = new CVVSWrapperLibManaged.CVPIWrapper();
                        wrapper.getRegistryValue("nUseHostnameForTransferToGuest", ref nTransferOption, Int32.MinValue, Int32.MaxValue);

                        if(nTransferOption == 1)
                        {
                            m_logger.Debug(strFunction, "[nUseHostnameForTransferToGuest] registry key is set. We will try to replace the hostname in URL : [{0}]", pathUrl.ToString());
                            //
                            //It was observed that ESX/vCenter would sometime set an erroneous hostname in the URL. We would rather use the hostname 
                            //associated with the HostMoref in such cases to perform Guest OPs
                            //
                            Vim25Api.ManagedObjectReference vmhostMoref = m_vmUtils.GetHostMorefFromVMMoref(vmMoref);
                            // If the host of the VM cannot be found, the URL is kept as the server
                            // returned it.
                            if (vmhostMoref != null)
                            {
                                string hostname = m_vmUtils.GetHostNameFromHostMoref(vmhostMoref);
                                m_logger.Debug(strFunction, "VM : [{0}] Hostname : [{1}]", strVMName.ToString(), hostname.ToString());
                                UriBuilder builder = new UriBuilder(pathUrl);
                                m_logger.Debug(strFunction, "Replacing host name : [{0}] with host name : [{1}]",builder.Host.ToString(),hostname.ToString());
                                builder.Host = hostname;
                                pathUrl = builder.ToString();
                            }
                            else
                            {
                                m_logger.Debug(strFunction, "Failed to get Host for VM : [{0}]", vmMoref.ToString());
                            }
                        }


                        string strHostName = m_connection.GetHost();
                        pathUrl = pathUrl.Replace("/*", "/" + strHostName);
                    }
                    catch (Exception e)
                    {
                        m_logger.Error(strFunction, "InitiateFileTransferToGuest failed {0}", e.Message);
                        // Cleared so the checks below can tell whether a fault-specific text was
                        // set.
                        m_lastErrorString = "";
                        if (e is System.Web.Services.Protocols.SoapException)
                        {
                            System.Web.Services.Protocols.SoapException soapEx = e as System.Web.Services.Protocols.SoapException;
                            if (soapEx.Detail.FirstChild.LocalName.Equals("InvalidArgumentFault"))
                            {
                                // The separator follows the target's style. The folder is the text
                                // before the last separator: "C:\Temp\x\run.bat" gives "C:\Temp\x"
                                // and "/tmp/a/run.sh" gives "/tmp/a".
                                char c = '\\';
                                if (guestFile.StartsWith("/")) c = '/';
                                string folder = guestFile.Substring(0, guestFile.LastIndexOf(c));
                                // A top-level Windows path such as "\run.bat" yields an empty
                                // folder, so nothing is created and the fault ends the call.
                                if (!string.IsNullOrEmpty(folder))
                                {
                                    // A failed CreateGuestFolder leaves createFolder false, so the
                                    // original fault message is returned below.
                                    if (!folderCreated && CreateGuestFolder(vmMoref, folder, guestUser, guestPassword))
                                    {
                                        createFolder = true;
                                        folderCreated = true;
                                    }
                                }
                            }
                            else if (soapEx.Detail.FirstChild.LocalName.Equals("NotSupportedFault"))
                            {
                                m_lastErrorString = "Host version is too low";
                            }
                            else if (soapEx.Detail.FirstChild.LocalName.Equals("CannotAccessFileFault"))
                            {
                                m_lastErrorString = e.Message + ", Check permissions";
                            }
                        }
                        // With no retry and no specific text, the exception message becomes the
                        // error. When a NotSupported or CannotAccessFile text was set, the loop
                        // ends instead, and because the failed request left pathUrl empty, the
                        // check below returns false.
                        if (!createFolder && m_lastErrorString.Length == 0)
                        {
                            m_lastErrorString = e.Message;
                            return false;
                        }
                    }
                }
                while (createFolder == true);

                // Catches the exits from the loop that did not produce a URL.
                if (string.IsNullOrEmpty(pathUrl))
                {
                    return false;
                }
                m_logger.debug("Uploading [{0}] to [{1}]", localFile, pathUrl);
                try
                {
                    // The file body is sent with PUT to the transfer URL. A failed upload is
                    // logged without changing the error text.
                    GuestWebClient wc = new GuestWebClient(m_logger);
                    wc.Timeout = -1;                             // For no time out
                    wc.AllowWriteStreamBuffering = false;        // For not buffering, by default it buffers 64K, there is an issue in uploading larges files
                    //If we do UploadFile and URI is not able to resolve it goes to ServerToken path
                    wc.UploadFile(pathUrl, "PUT", localFile);
                }
                catch (WebException webEx)
                {
                    // The WebException status is logged on its own line, separately from the full
                    // exception text.
                    m_logger.Error(strFunction, "WebException - [{0}]", webEx.ToString());
                    m_logger.Error(strFunction, "WebException status - [{0}]", webEx.Status);
                    return false;
                }
                catch (Exception e)
                {
                    m_logger.Error(strFunction, "Exception - {0}", e.ToString());
                    return false;
                }

                // The single-level POSIX case moves the uploaded temporary file to the path the
                // caller asked for.
                if (!string.IsNullOrEmpty(intermediateGuestFile))
                {
                    int exitcode;
                    // Each path is wrapped in single quotes, and any embedded quote becomes '\''
                    // so it stays one shell word. For example, it's becomes 'it'\''s'.
                    string strArgs = string.Format(@"'{0}' '{1}'", guestFile.Replace("'", "'\\''"), intermediateGuestFile.Replace("'", "'\\''"));
                    // A timeout of 0 only starts the move and ignores its result, so this method
                    // can return true before the file has its final name.
                    ExecuteProcessInGuest(vmMoref, guestUser, guestPassword, "/bin/mv", strArgs, "", 0, out exitcode);
                }
            }
            catch (Exception e)
            {
                m_logger.Error(strFunction, "Exception - {0}", e.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Resolves the VM by name and guid, then changes the attributes.
        /// </summary>
        public bool ChangeGuestFileAttributes(string strVMName, string strVMGuid, string guestFile, string guestUser, string guestPassword, SGuestFileLib attributes)
        {
            string strFunction = "ChangeGuestFileAttributes";

            Vim25Api.ManagedObjectReference vmMoref = GetVMMoref(strFunction, strVMName, strVMGuid);
            if (vmMoref == null)
                return false;

            return ChangeGuestFileAttributes(vmMoref, guestFile, guestUser, guestPassword, attributes);
        }

        /// <summary>
        /// Picks the attribute type from which fields are set. A create time selects Windows
        /// attributes; otherwise a non-zero unixMode selects POSIX attributes; otherwise the base
        /// type is used. Modification and access times are then added to whichever was chosen.
        /// DateTime.MinValue and 0 count as unset, and a create time wins over unixMode when both
        /// are given.
        /// </summary>
        public bool ChangeGuestFileAttributes(Vim25Api.ManagedObjectReference vmMoref, string guestFile, string guestUser, string guestPassword, SGuestFileLib attributes)
        {
            string strFunction = "ChangeGuestFileAttributes";
            try
            {
                Vim25Api.NamePasswordAuthentication authentication = InitGuestAuthentication(guestUser, guestPassword);
                Vim25Api.ManagedObjectReference fileManager = GetFileManager();
                if (fileManager == null)
                {
                    m_logger.Error(strFunction, "Could not Get Guest File Manager [{0}]", vmMoref.Value.ToString());
                    return false;
                }
                Vim25Api.GuestFileAttributes fileAttributes;

                if (attributes.createTime != DateTime.MinValue)
                {
                    Vim25Api.GuestWindowsFileAttributes windowsFileAttrs = new Vim25Api.GuestWindowsFileAttributes();
                    fileAttributes = windowsFileAttrs;
                    if (attributes.createTime != DateTime.MinValue)
                    {
                        windowsFileAttrs.createTime = attributes.createTime;
                        windowsFileAttrs.createTimeSpecified = true;
                    }
                }
                else if (attributes.unixMode != 0)
                {
                    Vim25Api.GuestPosixFileAttributes posixFileAttrs = new Vim25Api.GuestPosixFileAttributes();
                    fileAttributes = posixFileAttrs;
                    // Owner and group are sent only when given; 0 leaves them unchanged.
                    posixFileAttrs.ownerId = attributes.unixUserId;
                    // A specified flag tells the proxy to send the matching value; a false flag
                    // leaves it out of the request.
                    posixFileAttrs.ownerIdSpecified = attributes.unixUserId != 0;
                    posixFileAttrs.groupId = attributes.unixGroupId;
                    posixFileAttrs.groupIdSpecified = attributes.unixGroupId != 0;
                    // Permissions are sent as the integer mode, so 448 means octal 0700.
                    posixFileAttrs.permissions = attributes.unixMode;
                    posixFileAttrs.permissionsSpecified = true;
                }
                else
                {
                    fileAttributes = new Vim25Api.GuestFileAttributes();
                }
                // Only times that were set are sent, so unset times stay as they are in the guest.
                if (attributes.modifiedTime != DateTime.MinValue)
                {
                    fileAttributes.modificationTime = attributes.modifiedTime;
                    fileAttributes.modificationTimeSpecified = true;
                }
                if (attributes.accessTime != DateTime.MinValue)
                {
                    fileAttributes.accessTime = attributes.accessTime;
                    fileAttributes.accessTimeSpecified = true;
                }

                try
                {
                    // With no field set, the base attribute object goes out empty.
                    m_connection.Service.ChangeFileAttributesInGuest(fileManager, vmMoref,
                                                                    authentication, guestFile, fileAttributes);
                }
                catch (Exception e)
                {
                    m_logger.Error(strFunction, "ChangeFileAttributesInGuest failed {0}", e.Message);
                    m_lastErrorString = e.Message;
                    return false;
                }
            }
            catch (Exception e)
            {
                m_logger.Error(strFunction, "Exception - {0}", e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// A new credential object is built for every call and never cached. interactiveSession
        /// false requests a non-interactive guest session.
        /// </summary>
        private Vim25Api.NamePasswordAuthentication InitGuestAuthentication(string guestUser, string guestPassword)
        {
            Vim25Api.NamePasswordAuthentication authentication = new Vim25Api.NamePasswordAuthentication();
            authentication.username = guestUser;
            authentication.password = guestPassword;
            authentication.interactiveSession = false;
            return authentication;
        }

        /// <summary>
        /// Guest operations need API version 500 or later and a guestOperationsManager in the
        /// service content; otherwise this sets the error text and returns null. The fileManager
        /// property is read again on every call.
        /// </summary>
        private Vim25Api.ManagedObjectReference GetFileManager()
        {
            if (m_connection.GetConnectionVersion() < 500 || m_connection.ServiceContent.guestOperationsManager == null)
            {
                m_lastErrorString = "Host version is too low";
                return null;
            }

            Vim25Api.ManagedObjectReference fileManager = (Vim25Api.ManagedObjectReference)m_vmUtils._GetPropFromMoref(m_connection.ServiceContent.guestOperationsManager, "fileManager");
            return fileManager;
        }

        /// <summary>
        /// Same version and manager check as GetFileManager, but it reads the processManager
        /// property instead.
        /// </summary>
        private Vim25Api.ManagedObjectReference GetProcessManager()
        {
            if (m_connection.GetConnectionVersion() < 500 || m_connection.ServiceContent.guestOperationsManager == null)
            {
                m_lastErrorString = "Host version is too low";
                return null;
            }
            Vim25Api.ManagedObjectReference procManager = (Vim25Api.ManagedObjectReference)m_vmUtils._GetPropFromMoref(m_connection.ServiceContent.guestOperationsManager, "processManager");

            return procManager;
        }

        // Check if VMTools are running in guest. Necessary to  
        // determine if File Transfer/Process Execution can be performed
        private bool CheckVMToolsStatus(Vim25Api.ManagedObjectReference vmMoref)
        {
            string strVMName;
            return CheckVMToolsStatus(vmMoref, out strVMName);
        }
        /// <summary>
        /// Reads the VM summary and passes only when the VM is powered on and its tools are not
        /// reported as not installed. Other tools states pass this check. On success vmName gets
        /// the configured name. An exception returns false without changing the error text.
        /// </summary>
        private bool CheckVMToolsStatus(Vim25Api.ManagedObjectReference vmMoref, out string vmName)
        {
            string strFunction = "CheckVMToolsStatus";
            vmName = "";
            try
            {
                Vim25Api.VirtualMachineSummary vmSummary = (Vim25Api.VirtualMachineSummary)m_vmUtils._GetPropFromMoref(vmMoref, "summary");
                if (vmSummary == null)
                {
                    m_logger.Error(strFunction, "Could not get summary for VM [{0}]", vmMoref.Value.ToString());
                    m_lastErrorString = "Virtual Machine summary is not available";
                    return false;
                }

                // The power state is checked before the tools state, so a powered-off VM always
                // reports the power message.
                if (vmSummary.runtime.powerState != Vim25Api.VirtualMachinePowerState.poweredOn)
                {
                    m_logger.Error(strFunction, "Virtual Machine is not powered on");
                    m_lastErrorString = "Virtual Machine is not powered on";
                    return false;
                }
                if (vmSummary.guest.toolsStatus == Vim25Api.VirtualMachineToolsStatus.toolsNotInstalled)
                {
                    m_logger.Error(strFunction, "VM Tools are not installed");
                    m_lastErrorString = "VM Tools are not installed";
                    return false;
                }
                vmName = vmSummary.config.name;
            }
            catch (Exception e)
            {
                m_logger.Error(strFunction, "Exception - {0}", e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Polls the full guest process list until the pid shows an end time or an exit code, or
        /// until timeout seconds have passed. Returns true only when the process finished;
        /// otherwise exitcode stays -1. Service exceptions are not caught here and reach the
        /// caller's handlers.
        /// </summary>
        private bool _WaitForGuestProcessToComplete(Vim25Api.ManagedObjectReference vmMoref, Vim25Api.GuestAuthentication guestAuth, long pid, int timeout, out int exitcode)
        {
            bool processFinished = false;
            string strFunction = "_WaitForProcessToComplete";
            exitcode = -1;
            Vim25Api.ManagedObjectReference procManager = GetProcessManager();
            if (procManager == null)
            {
                m_logger.Error(strFunction, "Could not Get Guest Process Manager");
                return false;
            }

            // Elapsed time is measured from here, after the process manager lookup.
            System.DateTime startTime = System.DateTime.Now;
            m_logger.Debug(strFunction, "Waiting [{0}] seconds for process [{1}] to complete", timeout, pid);
            // Counts polling rounds, and sets how long to sleep after each unfinished round.
            int wakeCount = 0;
            do
            {
                wakeCount++;
                //
                // While waiting for process to finish, the vmtools of the guest machine might go down. So its 
                // better to check if vmtools are still running before querying the process for it's completion
                // 
                if (!CheckVMToolsStatus(vmMoref))
                    return false; 
                

                Vim25Api.GuestProcessInfo[] processes;
                // An empty pid array requests every process, and the loop below picks out the
                // wanted pid.
                long[] pids = { };
                processes = m_connection.Service.ListProcessesInGuest(procManager, vmMoref, guestAuth, pids);
                if (processes != null && processes.Length != 0)
                {
                    foreach (Vim25Api.GuestProcessInfo process in processes)
                    {
                        if (process.pid == pid)
                        {
                            // A process is still running while it has neither an end time nor an
                            // exit code.
                            if (!process.endTimeSpecified && !process.exitCodeSpecified)
                            {
                                m_logger.DebugLvl(strFunction, 2, "Waiting for process [{0}] to complete", pid);
                            }
                            else
                            {
                                processFinished = true;
                                exitcode = process.exitCode;
                                //
                                // The Exit Code of the process maps to 'Variant' which can actually contain the Exception 
                                // that was fired within the process. So if the Exit Code is non zero, we should log it the way 
                                // it was rendered. 
                                // Don't log Exit Code as error; this is just the process result; a non-zero result isn't always 
                                // an error, and in MergeRecoveryScript it's expected
                                m_logger.Debug(strFunction, "Process [{0}] executed in Guest with cmdline [{1}] exitcode [{2}]", pid, process.cmdLine, exitcode);
                                break;
                            }
                        }
                    }
                }
                if (!processFinished)
                {
                    // The timeout is checked before sleeping. After the last sleep one more poll
                    // runs, so the real wait can exceed timeout by up to ten seconds plus one
                    // round.
                    if ((System.DateTime.Now - startTime).TotalSeconds > timeout)
                    {
                        m_logger.Error(strFunction, "Timeout exceeded for executing process [{0}]", pid);
                        return false;
                    }
                    // VMware SOAP server rate limits how often you can query process status (every 2s?) 
                    // so slow down after a while
                    Thread.Sleep(1000 * Math.Min(wakeCount, 10));
                }
            } while (!processFinished);

            return processFinished;
        }

        /// <summary>
        /// Resolves the VM by name and guid, then starts the process.
        /// </summary>
        public bool ExecuteProcessInGuest(string strVMName, string strVMGuid, string guestUser, string guestPassword,
                                                                string process, string arguments, string workingFolder, int timeout, out int exitCode)
        {
            string strFunction = "ExecuteProcessInGuest";

            exitCode = -1;
            Vim25Api.ManagedObjectReference vmMoref = GetVMMoref(strFunction, strVMName, strVMGuid);
            if (vmMoref == null)
                return false;

            return ExecuteProcessInGuest(vmMoref, guestUser, guestPassword, process, arguments, workingFolder, timeout, out exitCode);
        }
        /// <summary>
        /// Starts the program through the process manager and waits for it when timeout is
        /// positive. With a timeout of 0 or less it returns true as soon as a pid is obtained,
        /// leaving exitCode at -1. SOAP faults log the message and the fault name but do not set
        /// the error text.
        /// </summary>
        public bool ExecuteProcessInGuest(Vim25Api.ManagedObjectReference vmMoref, string guestUser, string guestPassword,
                                         string process, string arguments, string workingFolder, int timeout, out int exitCode)
        {
            string strFunction = "ExecuteProcessInGuest";

            exitCode = -1;
            // The power and tools check runs outside the try. Its own failures set the error text,
            // except for exceptions.
            if (!CheckVMToolsStatus(vmMoref))
                return false;

            Vim25Api.ManagedObjectReference procManager = GetProcessManager();
            if (procManager == null)
            {
                m_logger.Error(strFunction, "Could not Get Guest Process Manager [{0}]", vmMoref.Value.ToString());
                return false;
            }

            try
            {
                Vim25Api.NamePasswordAuthentication authentication = InitGuestAuthentication(guestUser, guestPassword);

                Vim25Api.GuestProgramSpec programSpec = new Vim25Api.GuestProgramSpec();
                programSpec.programPath = process;
                programSpec.arguments = arguments;
                programSpec.workingDirectory = workingFolder;
                // No environment variables are passed to the guest program.
                programSpec.envVariables = null;
                long pid = m_connection.Service.StartProgramInGuest(procManager, vmMoref, authentication, programSpec);

                // A pid of 0 is treated as a failed start.
                if (pid == 0)
                {
                    m_logger.Error(strFunction, "Error starting script in Guest OS");
                    return false;
                }

                m_logger.Debug(strFunction, "Script execution started in Guest PID: {0}", pid);
                if (timeout > 0)
                {
                    return _WaitForGuestProcessToComplete(vmMoref, authentication, pid, timeout, out exitCode);
                }
            }
            catch (System.Web.Services.Protocols.SoapException soapEx)
            {
                m_logger.Error(strFunction, soapEx.Message);
                m_logger.Error(strFunction, soapEx.Detail.FirstChild.LocalName);
                return false;
            }
            catch (Exception e)
            {
                m_logger.Error(strFunction, e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies a local script into a guest folder under a randomized name and makes it
        /// executable on Linux. It then runs it with optional output redirection, fetches and
        /// deletes the log, and finally deletes the script. Without a guestFolder, Windows uses the
        /// temp folder found by browsing and Linux uses /tmp. Other families keep the given folder
        /// with a backslash separator.
        /// </summary>
        public bool ExecuteScriptInGuest(string strVMName, string strVMGuid, string guestUser, string guestPassword, string scriptLoc,
                                         string scriptArguments, string guestFolder, int timeoutSecs, string scriptLogFile, out int exitCode)
        {
            string strFunction = "ExecuteScriptInGuest";
            string dirSep = "\\";
            exitCode = -1;

            Vim25Api.ManagedObjectReference vmMoref = GetVMMoref(strFunction, strVMName, strVMGuid);
            if (vmMoref == null)
                return false;

            // The power and tools check runs before guest info is read, so the guest family below
            // comes from running tools.
            if (!CheckVMToolsStatus(vmMoref))
                return false;

            // Copy script to guest
            Vim25Api.GuestInfo guestInfo = (Vim25Api.GuestInfo)m_vmUtils._GetPropFromMoref(vmMoref, "guest");
            if (guestInfo == null)
            {
                m_logger.error("GuestInfo is null for vm [{0}]", vmMoref.Value.ToString());
                return false;
            }

            if (guestInfo.guestFamily == "windowsGuest")
            {
                if (String.IsNullOrEmpty(guestFolder))
                    guestFolder = GetGuestWindowsTempFolder(vmMoref, guestUser, guestPassword, guestInfo);
                dirSep = "\\";
            }
            else if (guestInfo.guestFamily == "linuxGuest")
            {
                if (String.IsNullOrEmpty(guestFolder))
                    guestFolder = "/tmp";
                dirSep = "/";
            }
            // The folder is created if missing; an existing folder passes.
            if (!CreateGuestFolder(vmMoref, guestFolder, guestUser, guestPassword))
                return false;

            // A fresh Random per call adds a number to the script name, so that concurrent runs do
            // not collide.
            Random random = new Random();
            // For example, scriptLoc "prep.sh", folder "/tmp" and random 12345 give
            // "/tmp/prep12345.sh". That path has more than one "/", so the /var/spool detour in
            // CopyFileToGuest is not taken.
            string fullGuestScriptPath = guestFolder + dirSep + Path.GetFileNameWithoutExtension(scriptLoc) + random.Next().ToString() + Path.GetExtension(scriptLoc);
            string fullGuestOutputPath = "";
            if (!String.IsNullOrEmpty(scriptLogFile))
                fullGuestOutputPath = Path.ChangeExtension(fullGuestScriptPath, "log");
            // The upload allows overwriting, in case a file with the random name already exists.
            if (!CopyFileToGuest(vmMoref, strVMName, scriptLoc, fullGuestScriptPath, guestUser, guestPassword, true))
            {
                m_logger.Error(strFunction, "Error Copying Script [{0}] to Guest [{1}]", scriptLoc, strVMName);
                return false;
            }
            if (guestInfo.guestFamily == "linuxGuest")
            {
                SGuestFileLib attributes = new SGuestFileLib();
                attributes.unixMode = 448; // octal 0700
                // The result of the mode change is ignored, so a failure shows up only when the
                // script is run.
                ChangeGuestFileAttributes(vmMoref, fullGuestScriptPath, guestUser, guestPassword, attributes);
            }

            // The copied script itself is the program to run; arguments and any redirection go in
            // the argument string.
            string strProcessName = fullGuestScriptPath;
            string strArgs = "";
            if (!String.IsNullOrEmpty(scriptArguments))
                strArgs += scriptArguments;
            if (!String.IsNullOrEmpty(fullGuestOutputPath))
            {
                // The redirection is added only when a log file is wanted.
                strArgs += " > \"" + fullGuestOutputPath + "\" 2>&1";
            }


            // Execute Script in Guest
            bool ret = ExecuteProcessInGuest(vmMoref, guestUser, guestPassword, strProcessName, strArgs, guestFolder, timeoutSecs, out exitCode);

            // Only fetch log file  if we are successful
            if (ret && !String.IsNullOrEmpty(fullGuestOutputPath))
            {
                // Copy and delete results are ignored, so a missing log does not change the
                // returned result.
                CopyFileFromGuest(vmMoref, scriptLogFile, fullGuestOutputPath, guestUser, guestPassword);
                DeleteGuestFile(vmMoref, guestUser, guestPassword, fullGuestOutputPath);
            }
            // The script is deleted whether or not it ran successfully.
            DeleteGuestFile(vmMoref, guestUser, guestPassword, fullGuestScriptPath);

            return ret;
        }

        /// <summary>
        /// Resolves the VM by name and guid, then checks the process.
        /// </summary>
        public bool IsProcessRunningInGuest(string strVMName, string strVMGuid, string guestUser, string guestPassword,
                                            string process, long pid, out bool running)
        {
            string strFunction = "IsProcessRunningInGuest";
            running = false;
            Vim25Api.ManagedObjectReference vmMoref = GetVMMoref(strFunction, strVMName, strVMGuid);
            if (vmMoref == null)
                return false;

            return IsProcessRunningInGuest(vmMoref, guestUser, guestPassword, process, pid, out running);
        }

        /// <summary>
        /// Returns true when the process query worked, whatever the answer. running becomes true at
        /// the first live match. Matching is by pid when pid is positive, or by exact,
        /// culture-sensitive name.
        /// </summary>
        public bool IsProcessRunningInGuest(Vim25Api.ManagedObjectReference vmMoref, string guestUser, string guestPassword,
                                            string process, long pid, out bool running)
        {
            string strFunction = "ExecuteProcessInGuest";
            running = false;

            // The power and tools check runs before the manager lookup, so a stopped VM reports
            // the power message and not a version message.
            if (!CheckVMToolsStatus(vmMoref))
                return false;

            Vim25Api.ManagedObjectReference procManager = GetProcessManager();
            if (procManager == null)
            {
                m_logger.Error(strFunction, "Could not Get Guest Process Manager [{0}]", vmMoref.Value.ToString());
                return false;
            }
            try
            {
                Vim25Api.NamePasswordAuthentication authentication = InitGuestAuthentication(guestUser, guestPassword);

                Vim25Api.GuestProcessInfo[] processes;
                long[] pids = { };
                // An empty pid array requests every guest process, and the matching happens
                // locally.
                processes = m_connection.Service.ListProcessesInGuest(procManager, vmMoref, authentication, pids);
                if (processes != null && processes.Length != 0)
                {
                    foreach (Vim25Api.GuestProcessInfo guestProcess in processes)
                    {
                        // Because && binds tighter than ||, a name match counts even when a
                        // different positive pid was given. With pid 0, only the name is compared.
                        if (pid > 0 && guestProcess.pid == pid ||
                            guestProcess.name.CompareTo(process) == 0)
                        {
                            // A matching process that has ended is skipped, and the search goes on
                            // in case another live match exists.
                            if (!guestProcess.endTimeSpecified && !guestProcess.exitCodeSpecified)
                            {
                                m_logger.DebugLvl(strFunction, 2, "Process [{0}][{1}] is running", guestProcess.name, guestProcess.pid);
                                running = true;
                                break;
                            }
                        }
                    }
                }
            }
            catch (System.Web.Services.Protocols.SoapException soapEx)
            {
                m_logger.Error(strFunction, soapEx.Message);
                m_logger.Error(strFunction, soapEx.Detail.FirstChild.LocalName);
                return false;
            }
            catch (Exception e)
            {
                m_logger.Error(strFunction, e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true once guest info was read, even for guest families other than Windows and
        /// Linux. For those the folder stays empty.
        /// </summary>
        public bool GetGuestTempFolder(string strVMName, string strVMGuid, string guestUser, string guestPassword, ref string guestTempFolder)
        {
            string strFunction = "GetGuestTempFolder";
            guestTempFolder = "";

            Vim25Api.ManagedObjectReference vmMoref = GetVMMoref(strFunction, strVMName, strVMGuid);
            if (vmMoref == null)
                return false;

            Vim25Api.GuestInfo guestInfo = (Vim25Api.GuestInfo)m_vmUtils._GetPropFromMoref(vmMoref, "guest");
            if (guestInfo == null)
            {
                m_logger.error("GuestInfo is null for vm [{0}]", vmMoref.Value.ToString());
                return false;
            }

            if (guestInfo.guestFamily == "windowsGuest")
            {                
                // The Windows folder is found by browsing the guest drives with the given
                // credentials.
                guestTempFolder = GetGuestWindowsTempFolder(vmMoref, guestUser, guestPassword, guestInfo);
            }
            else if (guestInfo.guestFamily == "linuxGuest")
            {                
                guestTempFolder = "/tmp";
            }

            return true;
        }

        /// <summary>
        /// Browses each disk root for a folder named Windows, ignoring case, then inside it for
        /// Temp. The first drive that has Windows decides the result, built as disk path plus
        /// Windows plus "\" plus the Temp name, so "C:\" gives "C:\Windows\Temp". If no drive has
        /// it, or disk info is missing, it falls back to C:\Windows\Temp.
        /// </summary>
        private string GetGuestWindowsTempFolder(Vim25Api.ManagedObjectReference vmMoref, string guestUser, string guestPassword, Vim25Api.GuestInfo guestInfo)
        {

            string guestTempFolder = "";
            if (guestInfo.disk != null)
            {
                List<SGuestFileLib> foundGuestFolders = new List<SGuestFileLib>();
                List<SGuestFileLib> foundFromFoundGuestFolders = new List<SGuestFileLib>();
                //We are looping through disks, the important disk that we are calling as main disk(has the par of windows directoryu etc.)
                //is not gettinf filtered out.
                foreach (Vim25Api.GuestDiskInfo diskInfo in guestInfo.disk)
                {
                    if (foundGuestFolders != null) foundGuestFolders.Clear();
                    string guestPath = diskInfo.diskPath;
                    // Browse failures are not checked. A null list is handled on the next line,
                    // and a partial list is searched as it is.
                    BrowseGuestFolders(vmMoref, guestPath, guestUser, guestPassword, out foundGuestFolders);
                    string winDir = (foundGuestFolders == null) ? null : foundGuestFolders.Find(item => string.Equals(item.name, "Windows", StringComparison.OrdinalIgnoreCase)).name;

                    if (!string.IsNullOrEmpty(winDir))
                    {
                        m_logger.debugLvl(2, "Found Windows installation directory in Drive: {0}", guestPath);
                        foundFromFoundGuestFolders.Clear();
                        // Disk paths end in a separator, so "C:\" plus "Windows" gives
                        // "C:\Windows".
                        string windowsPath = guestPath + winDir;
                        BrowseGuestFolders(vmMoref, windowsPath, guestUser, guestPassword, out foundFromFoundGuestFolders);
                        string winTempDir = (foundFromFoundGuestFolders == null) ? null : foundFromFoundGuestFolders.Find(item => string.Equals(item.name, "Temp", StringComparison.OrdinalIgnoreCase)).name;
                        guestTempFolder = windowsPath + "\\" + winTempDir;
                        // Stops at the first drive with a Windows folder, even if another drive
                        // also has one.
                        break;
                    }
                    else
                    {
                        m_logger.debugLvl(2, "Windows Installation Path not found on drive [{0}]", guestPath);
                    }
                }
            }
            else
            {
                m_logger.error("GuestInfo disk list is null for vm [{0}] [{1}] [{2}]", vmMoref.Value.ToString(), guestInfo.guestFamily, guestInfo.guestId);                
            }
            // Any empty result, for example from missing disk info, falls back to the default
            // Windows temp path.
            if (string.IsNullOrEmpty(guestTempFolder))
            {
                m_logger.error("Windows installation path was not found for vm [{0}]", vmMoref.Value.ToString());
                guestTempFolder = "C:\\Windows\\Temp";
            }
            return guestTempFolder;
        }
        /// <summary>
        /// Resolves the VM by name and guid, then deletes the folder.
        /// </summary>
        public bool DeleteDirectoryInGuest(string strVMName, string strVMGuid, string guestUser, string guestPassword, string guestFolder)
        {
            string strFunction = "DeleteDirectoryInGuest";
            Vim25Api.ManagedObjectReference vmMoref = GetVMMoref(strFunction, strVMName, strVMGuid);
            if (vmMoref == null)
                return false;

            return DeleteDirectoryInGuest(vmMoref, guestUser, guestPassword, guestFolder);
        }

        /// <summary>
        /// Deletes the folder with the recursive flag set, so its contents are removed too. No
        /// power or tools check runs first, and any failure sets the error text to the exception
        /// message.
        /// </summary>
        public bool DeleteDirectoryInGuest(Vim25Api.ManagedObjectReference vmMoref, string guestUser, string guestPassword, string guestFolder)
        {
            string strFunction = "DeleteDirectoryInGuest";

            try
            {
                Vim25Api.NamePasswordAuthentication authentication = InitGuestAuthentication(guestUser, guestPassword);
                Vim25Api.ManagedObjectReference fileManager = GetFileManager();
                if (fileManager == null)
                {
                    m_logger.Error(strFunction, "Could not Get Guest File Manager [{0}]", vmMoref.Value.ToString());
                    return false;
                }
                m_connection.Service.DeleteDirectoryInGuest(fileManager, vmMoref,
                                                                authentication, guestFolder, true);
            }
            catch (Exception e)
            {
                m_logger.Error(strFunction, "DeleteDirectoryInGuest failed {0}", e.Message);
                m_lastErrorString = e.Message;
                return false;
            }

            return true;
        }

        /// <summary>
        /// A WebClient whose requests get the configured timeout and, for HTTP requests, the
        /// buffering setting. The defaults of 100000 ms and buffering on match the request
        /// defaults; CopyFileToGuest changes both.
        /// </summary>
        public class GuestWebClient : WebClient
        {
            public int Timeout { get; set; }
            public bool AllowWriteStreamBuffering { get; set; }
            public CVVSWrapperLibManaged.EvDebugWrapper m_logger;
            public GuestWebClient(CVVSWrapperLibManaged.EvDebugWrapper logger)
            {
                m_logger = logger;
                Timeout = 100000;
                AllowWriteStreamBuffering = true;
            }

            /// <summary>
            /// WebClient calls this for every request it creates, so settings changed after
            /// construction still apply to the next request. A Timeout of -1 means the request
            /// never times out.
            /// </summary>
            protected override WebRequest GetWebRequest(Uri address)
            {
                WebRequest wr = base.GetWebRequest(address);

                if (wr != null)
                {
                    wr.Timeout = Timeout;
                    HttpWebRequest webrequest = wr as HttpWebRequest;
                    if (webrequest != null)
                    {
                        // Only HttpWebRequest has this setting, so other request types keep just
                        // the timeout.
                        webrequest.AllowWriteStreamBuffering = AllowWriteStreamBuffering;
                    }
                }
                return wr;
            }
        }
    }
}
