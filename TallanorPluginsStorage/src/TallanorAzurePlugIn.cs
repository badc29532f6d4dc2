/*
 * Serves a storage session's file and directory requests against Azure Blob storage through signed
 * REST calls, resolving each URI through the factory's GetAzurePlugin into an account, a
 * hex-encoded container and a blob prefix. Directories are either containers or blob-name
 * prefixes, and an otherwise empty subdirectory is kept by a placeholder blob whose name ends in
 * emptydir, which listings hide and moves carry along. Reads take two calls: OpenFileForRead
 * issues a ranged GET and keeps the response stream, then Read pushes it to the session context in
 * chunks. Writes are OpenFileForWrite followed by Write calls that buffer up to 128 KB, upload
 * each buffer as a block and commit the block list once the declared length has been sent. Moves
 * are server-side copies followed by deleting the source, and directory or container moves go
 * ahead only when the source's first listing page holds at most the placeholder.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Text;
using System.Xml;
using System.IO;
using System.Diagnostics;
using System.Net;
using Tallanor.Plugin;
using Tallanor.Plugins.Storage;
using Tallanor.Plugins.Utils;

namespace Tallanor.Plugins.Storage
{
	/// <summary>
	/// Holds one session's state between calls, namely the buffered block upload and the open
	/// download stream, so Write must follow OpenFileForWrite and Read must follow OpenFileForRead
	/// on the same instance.
	/// </summary>
	public class TallanorAzurePlugIn: IStoragePluginRequestHandler
	{
        /// <summary>
        /// Size of the first read from a download, and the unit of the upload timeout: UploadData
        /// allows 5 seconds per whole 8192 bytes.
        /// </summary>
        private const int m_BufferSize = 8192;

        /// <summary>
        /// Name suffix of the placeholder blob: CreateDirectory writes prefix/emptydir,
        /// ParseDirListingFromResponse hides any blob ending in it, and Move treats a destination
        /// containing it as a plain copy rather than a directory move.
        /// </summary>
        private const string m_EmptyDirPlaceHolder = "emptydir";

		/// <summary>
		/// Keeps the session context, which receives listing items, read data and completion, and
		/// the factory, which resolves every URI to account, container, prefix and keys.
		/// </summary>
		public TallanorAzurePlugIn(IStorageSessionCtx Context, TallanorAzurePlugInFactory Factory)
		{
			m_Context = Context;
			m_Factory = Factory;
		}
		private void TraceWriteLine(string Msg)
		{
            // Every trace line carries the local time and the plugin tag ahead of the message.
            System.Diagnostics.Trace.WriteLine(System.DateTime.Now + "[Azure Plugin]" + Msg); 
		}

		/// <summary>
		/// Receives listing entries through AddDirectoryItem and EndDirList, read chunks through
		/// OnReadData and upload completion through OnOperationComplete; its VendorData byte also
		/// steers IsDirectoryMove.
		/// </summary>
		IStorageSessionCtx m_Context;
		TallanorAzurePlugInFactory m_Factory;

        #region Requests
		/// <summary>
		/// Clears only the write-transfer fields; buffer and response stream objects left from
		/// before stay for EndRequest to close.
		/// </summary>
		public GladResult BeginRequest()
		{
            TraceWriteLine("[Azure Plugin] BEGIN REQUEST");
			m_BytesLeft = 0; m_Length = 0; m_WriteUri = null; m_BlockIds = null; m_BlockNum = 0;
			return GladResult.Success;
		}
		/// <summary>
		/// Resets the transfer fields, drops the context and factory and closes both streams.
		/// </summary>
		public GladResult EndRequest()
		{
            TraceWriteLine("[Azure Plugin] END REQUEST");
			// BeginRequest does not set these two again, so after EndRequest this instance takes
			// no further request that resolves a URI or reports to the session.
			m_Context = null;
			m_Factory = null;
			m_BytesLeft = 0; m_Length = 0; m_WriteUri = null; m_BlockIds = null; m_BlockNum = 0;
			// Closing releases the pending write buffer and the download stream kept by
			// DownloadData; any unread response data is dropped.
			if (m_MemStream != null)
				m_MemStream.Close();
			if (m_responseStream != null)
				m_responseStream.Close();
			return GladResult.Success;
		}
        #endregion

        #region DownloadRelated
        /// <summary>
        /// Sends a signed GET for the blob, optionally ranged and conditional, and on 200 or 206
        /// keeps the response stream in m_responseStream and its length in m_Length for Read; the
        /// returned code compares the server's length with the requested one.
        /// </summary>
        private GladResult DownloadData(string blobName, string eTagIfNoneMatch, string eTagIfMatch, long offset, long length, 
            NameValueCollection nvc, ref bool localModified, out long ContentLength)
        {
            string PrimaryKey = null, AccountName = null, SecondaryKey = null;
            string containerName = null, prefix = null;
            GladResult resultCode = GladResult.Fail;

            TraceWriteLine("DownloadData(): Entered with Uri = " + blobName);

            string azurePluginUri = m_Factory.GetAzurePlugin(blobName, out AccountName, out containerName,
                out prefix, out PrimaryKey, out SecondaryKey);
            System.Uri routeToBlobService = new System.Uri(azurePluginUri);

            // 2 minutes default timeout
            int minutes = 2;
            // The timeout grows with the requested length at 2 minutes per whole MiB: length
            // 5242880 gives 5 * 2 = 10 minutes, while 1048576 or less keeps the 2-minute default.
            if (length > 1024 * 1024)
                minutes = ((int)length / (1024 * 1024)) * 2;
            TimeSpan timeout = new TimeSpan(0, minutes, 0);

            // Container names go on the wire in this hex-encoded form;
            // ListContainersResultFromResponse decodes them back for display.
            containerName = Utilities.HexEncode(containerName.ToCharArray());

            ContentLength = 0;
            
            ResourceUriComponents uriComponents;
            // OpenFileForRead passes null for nvc, so a plain read adds no extra query variables.
            Uri requestUri = Utilities.CreateRequestUri(routeToBlobService, false, AccountName, containerName, prefix, timeout, nvc, out uriComponents); //returns a Uri
            HttpWebRequest webRequest = Utilities.MakeWebRequest(requestUri, "GET", timeout);

            // OpenFileForRead passes null for both ETags, so neither conditional header is sent on
            // that path.
            if (eTagIfNoneMatch != null)
                webRequest.Headers.Add("If-None-Match", eTagIfNoneMatch);
            if (eTagIfNoneMatch != null)
                webRequest.Headers.Add("If-Match", eTagIfNoneMatch);

            // The range is inclusive: offset 100 and length 50 give bytes=100-149, while offset 0
            // with length 0 sends no range and fetches the whole blob.
            if (offset != 0 || length != 0)
            {
                string rangeHdr = string.Format(CultureInfo.InvariantCulture, "bytes={0}-{1}", offset, offset + length - 1);
                webRequest.Headers.Add("x-ms-range", rangeHdr);
            }

            // Signing comes after every header is added, so they are all on the request when
            // SignRequest reads it.
            SharedKeyCreds Creds = new SharedKeyCreds(AccountName, PrimaryKey);
            Creds.SignRequest(webRequest, uriComponents);

            try
            {
                HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse();
                ContentLength = webResponse.ContentLength;
                // Only 200 and 206 are accepted here; HttpWebRequest raises a WebException for
                // error statuses, which the handlers below catch.
                if (webResponse.StatusCode == HttpStatusCode.OK || webResponse.StatusCode == HttpStatusCode.PartialContent)
                {
                    // The code compares what the server sent with what was asked: length 0 gives
                    // PartialContent; asking for 100 and getting 80 gives NoEnoughData, 120 gives
                    // Success and exactly 100 gives PartialContent. OpenFileForRead maps these
                    // back.
                    if (length == 0)
                        resultCode = GladResult.PartialContent;
                    else
                    {
                        if (webResponse.ContentLength < length)
                            resultCode = GladResult.NoEnoughData;
                        else if (webResponse.ContentLength > length)
                            resultCode = GladResult.Success;
                        else
                            resultCode = GladResult.PartialContent;
                    }

                    // The response is left open so Read can stream it later; EndRequest closes it.
                    m_responseStream = webResponse.GetResponseStream();
                    // m_Length is shared with the write path, so a download replaces the length
                    // OpenFileForWrite stored, and Read sizes its first read from it.
                    m_Length = (uint)webResponse.ContentLength;
                    return resultCode;
                }
                else
                {
                    TraceWriteLine("DownloadData(): Unexpected Error Code");
                    return GladResult.Fail;
                }
            }
            catch (System.IO.IOException e)
            {
                // Network and timeout failures are only traced and fall through to Fail below,
                // leaving ContentLength at 0 and localModified unchanged.
                TraceWriteLine("The connection may be lost");
                TraceWriteLine(e.ToString());
            }
            catch (System.TimeoutException e)
            {
                TraceWriteLine("Timeout during blob download");
                TraceWriteLine(e.ToString());
            }
            catch (System.Net.WebException wExc)
            {
                // localModified is cleared only for a conditional request with eTagIfNoneMatch set
                // that the server answered with 412 or 304; every other web failure keeps it and
                // returns Fail.
                if (wExc.Response != null)
                {
                    HttpWebResponse resp = (HttpWebResponse)wExc.Response;
                    if (eTagIfNoneMatch != null)
                    {
                        if (resp.StatusCode == HttpStatusCode.PreconditionFailed || resp.StatusCode == HttpStatusCode.NotModified)
                        {
                            localModified = false;
                            return GladResult.Fail;
                        }
                    }
                }
            }
            return GladResult.Fail;
        }

        #endregion

        #region Directory
        /// <summary>
        /// A plain listing with no destination and no move, so every page is parsed into the
        /// session context.
        /// </summary>
        public GladResult ListDirectory(string Uri)
        {
            return ListDirectoryWorker(Uri, null, false, false, false);
        }

        /// <summary>
        /// Lists only the first page of SrcUri and, through MoveDirIfEmpty, moves it to DstUri when
        /// it holds nothing but the placeholder; IsContainerMove chooses whether an empty source is
        /// recreated as a container.
        /// </summary>
        public GladResult ListDirAndMoveIfEmpty(string SrcUri, string DstUri, bool Overwrite, bool IsContainerMove)
        {
            return ListDirectoryWorker(SrcUri, DstUri, Overwrite, true, IsContainerMove);
        }

        #region listContainers and listBlobs
        /// <summary>
        /// Builds the query for one listing page: comp=list always, plus marker when paging. With
        /// no container only those are set, which lists containers; otherwise prefix dir/,
        /// delimiter / and 250 add prefix=dir/, delimiter=/ and maxresults=250.
        /// </summary>
        internal NameValueCollection CreateRequestUriForListing(string ContainerName, string prefix, string fromMarker,
            string delimiter, int maxResults)
        {
            NameValueCollection queryVars = new NameValueCollection();

            // Set up the QueryVars for the request uri.
            queryVars.Add("comp", "list");
            if (!String.IsNullOrEmpty(fromMarker))
                queryVars.Add("marker", fromMarker);

            // If ContainerName isn't set, user will list all containers
            if (ContainerName == null)
                return queryVars;

            if (ContainerName == "")
                return queryVars;

            if (!String.IsNullOrEmpty(prefix))
                queryVars.Add("prefix", prefix);
            if (!String.IsNullOrEmpty(delimiter))
                queryVars.Add("delimiter", delimiter);
            // The delimiter makes the service group names past the next / into common prefixes,
            // which ParseDirListingFromResponse reports as subdirectories.
            queryVars.Add("maxresults", maxResults.ToString(CultureInfo.InvariantCulture));

            return queryVars;
        }

        /// <summary>
        /// Receives one listing page of the source. Any common prefix means the source holds
        /// subdirectories, and the move is refused.
        /// </summary>
        private GladResult MoveDirIfEmpty(Stream responseBody, string SrcUri, string DstUri, bool Overwrite, bool IsContainerMove)
        {
            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver the parser fetches no external DTDs or entities while loading the
            // service response.
            xmlDoc.XmlResolver = null;
            try
            {
                xmlDoc.Load(responseBody);
            }
            catch (XmlException e)
            {
                TraceWriteLine("The result of a ListBlobs operation could not be parsed");
                TraceWriteLine(e.ToString());
            }

            XmlNodeList Prefix = xmlDoc.SelectNodes(QueryHelper.CommonPrefixQuery);
            if (Prefix.Count > 0)
            {
                return GladResult.Fail;
            }
            XmlNodeList Blobs = xmlDoc.SelectNodes(QueryHelper.BlobQuery);
            GladResult returnResult;
            // A container move with no blobs recreates the container at DstUri and deletes the
            // source container only when creation returned Success; a 409 from CreateDirectory
            // gives Fail and keeps the source.
            if ((IsContainerMove) && (Blobs.Count == 0))
            {
                //Container is empty, delete empty container
                returnResult = CreateDirectory(DstUri);
                if (returnResult.ResultCode == GladResult.Success.ResultCode)
                {
                    RemoveDirectory(SrcUri);
                }
                return returnResult;

            }
            else if (Blobs.Count == 1)
            {
                // One blob is accepted only when it is the placeholder: it is copied to
                // DstUri/emptydir through Move, which deletes it from the source on success, and
                // then the source directory itself is removed.
                foreach (XmlNode Entry in Blobs)
                {
                    string name = QueryHelper.LoadChildStringValue(Entry, "Name", true);
                    if (name.EndsWith(m_EmptyDirPlaceHolder))
                    {
                        //Move "emptydir" to destination folder
                        returnResult = Move(SrcUri + "/" + m_EmptyDirPlaceHolder, DstUri + "/" + m_EmptyDirPlaceHolder, Overwrite);
                        if (returnResult.ResultCode == GladResult.Success.ResultCode)
                        {
                            RemoveDirectory(SrcUri);
                        }
                        return returnResult;
                    }
                }
            }
            else if (Blobs.Count == 0)
            {
                //It must be an empty directory.  
                returnResult = Move(SrcUri, DstUri + "/" + m_EmptyDirPlaceHolder, Overwrite);
                if (returnResult.ResultCode == GladResult.Success.ResultCode)
                {
                    RemoveDirectory(SrcUri);
                }
                return returnResult;
            }
            else
            {
                // More than one blob means files besides any placeholder, so the directory is not
                // empty and nothing moves.
                return GladResult.Fail;
            }
            // The single blob is an ordinary file, so the folder is not empty.
            return GladResult.Fail;
        }

        //Remove / or \ from the string end
        private string RemoveTrailingSlash(string str)
        {
            // Drops one trailing slash or backslash: dir/sub/ becomes dir/sub, a name ending in
            // two slashes keeps one, and an empty string stays empty.
            if (str.EndsWith("/") || str.EndsWith("\\"))
                return str.Remove(str.Length - 1, 1);
            return str;
        }

        /// <summary>
        /// Parses one page of a container listing, adding each container as a directory entry, and
        /// returns the page's NextMarker text so ListDirectoryWorker can request the next page.
        /// </summary>
        private string ListContainersResultFromResponse(Stream responseBody)
        {
            string nextMarker = null;

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            try
            {
                xmlDoc.Load(responseBody);
            }
            catch (XmlException e)
            {
                TraceWriteLine("The result of a ListContainers operation could not be parsed");
                TraceWriteLine(e.ToString());
            }
            XmlNodeList Containers = xmlDoc.SelectNodes(QueryHelper.ContainerQuery);
            foreach (XmlNode Entry in Containers)
            {
                DateTime? lastModified = QueryHelper.LoadChildDateTimeValue(Entry, "LastModified", false);
                string eTag = QueryHelper.LoadChildStringValue(Entry, "Etag", false);
                string uri = QueryHelper.LoadChildStringValue(Entry, "Url", true);
                string name = QueryHelper.LoadChildStringValue(Entry, "Name", true);

                // Only containers whose name changes under HexDecode are listed, and they are
                // listed under the decoded name; a name that decodes to itself adds no entry.
                string decodedName = Utilities.HexDecode(name.ToCharArray());
                if (decodedName != name)
                {
                    name = decodedName;
                    //Remove trailing /, or \ from the name
                    name = RemoveTrailingSlash(name);
                    GladNodeInfo nodeInfo = new GladNodeInfo(name);
                    nodeInfo.Attributes = FileAttributes.Directory;
                    nodeInfo.LastWriteTimeUtc = lastModified.Value;
                    // 0x10 equals FileAttributes.Directory, and IsDirectoryMove tests VendorData
                    // for this same byte.
                    byte[] VendorInfo = new byte[1];
                    VendorInfo[0] = 0x10;
                    TraceWriteLine("Adding container " + nodeInfo.Name);
                    m_Context.AddDirectoryItem(nodeInfo, 0, VendorInfo);
                }
            }
            XmlNode marker = xmlDoc.SelectSingleNode(QueryHelper.NextMarkerQuery);
            if (marker != null)
            {
                // An empty NextMarker element has no child text node, so nextMarker stays null and
                // this page counts as the last.
                if (marker.FirstChild != null)
                    nextMarker = marker.FirstChild.Value;
            }
            // EndDirList is called once per listing, after its last page, the one with no marker.
            if (String.IsNullOrEmpty(nextMarker))
                m_Context.EndDirList();
            return nextMarker;
        }

        /// <summary>
        /// Parses one page of a blob listing: common prefixes become directory entries and blobs
        /// become file entries with size and time, both with DirPrefix stripped and placeholders
        /// left out; returns the page's NextMarker text.
        /// </summary>
        private string ParseDirListingFromResponse(Stream responseBody, string DirPrefix)
        {
            // dirPrefix is non-null if a directory structure has been listed
            // and the prefix needs to be removed from the list
            string dirPrefix = DirPrefix;

            string nextMarker = null;
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            try
            {
                xmlDoc.Load(responseBody);
            }
            catch (XmlException e)
            {
                TraceWriteLine("The result of a ListBlobs operation could not be parsed");
                TraceWriteLine(e.ToString());
            }
            XmlNodeList Prefix = xmlDoc.SelectNodes(QueryHelper.CommonPrefixQuery);
            foreach (XmlNode Entry in Prefix)
            {
                string name = QueryHelper.LoadChildStringValue(Entry, "Name", false);
                //Remove trailing /, or \ from the name
                name = RemoveTrailingSlash(name);
                    
                // Names are made relative to the listed directory: with DirPrefix dir/, the prefix
                // dir/sub/ becomes dir/sub after trimming and then sub.
                if (((dirPrefix != null) && name.StartsWith(dirPrefix)))
                {
                    name = name.Remove(0, dirPrefix.Length);
                }
                GladNodeInfo nodeInfo = new GladNodeInfo(name);
                nodeInfo.Attributes = FileAttributes.Directory;
                byte[] VendorInfo = new byte[1];
                // Directory entries get the same 0x10 vendor byte as containers, so
                // IsDirectoryMove treats them as directories.
                VendorInfo[0] = 0x10;
                TraceWriteLine("Adding directory prefix item " + nodeInfo.Name);
                m_Context.AddDirectoryItem(nodeInfo, 0, VendorInfo);
            }

            // Size, time and name feed each file entry; a blob without LastModified keeps the
            // entry's default time.
            XmlNodeList Blobs = xmlDoc.SelectNodes(QueryHelper.BlobQuery);
            foreach (XmlNode Entry in Blobs)
            {
                DateTime? lastModified = QueryHelper.LoadChildDateTimeValue(Entry, "LastModified", false);
                string eTag = QueryHelper.LoadChildStringValue(Entry, "Etag", false);
                string contentType = QueryHelper.LoadChildStringValue(Entry, "ContentType", false);
                string contentEncoding = QueryHelper.LoadChildStringValue(Entry, "ContentEncoding", false);
                string contentLanguage = QueryHelper.LoadChildStringValue(Entry, "ContentLanguage", false);
                Int64? length = QueryHelper.LoadChildLongValue(Entry, "Size", false);
                string uri = QueryHelper.LoadChildStringValue(Entry, "Url", true);
                string name = QueryHelper.LoadChildStringValue(Entry, "Name", true);

                //Remove trailing /, or \ from the name
                name = RemoveTrailingSlash(name);

                // Placeholder blobs only keep an otherwise empty directory in place and are never
                // listed as files; any blob whose name ends in emptydir is hidden by this test.
                if (!name.EndsWith(m_EmptyDirPlaceHolder))
                {
                    if (((dirPrefix != null) && name.StartsWith(dirPrefix)))
                    {
                        name = name.Remove(0, dirPrefix.Length);
                    }

                    GladNodeInfo nodeInfo = new GladNodeInfo(name);
                    nodeInfo.Attributes = FileAttributes.Normal;
                    if (lastModified.HasValue)
                        nodeInfo.LastWriteTimeUtc = lastModified.Value;

                    byte[] VendorInfo = new byte[1];
                    // 0x80 equals FileAttributes.Normal, and IsDirectoryMove treats any first byte
                    // other than 0x10 as a file.
                    VendorInfo[0] = 0x80;
                    TraceWriteLine("Adding Directory Item " + nodeInfo.Name);
                    m_Context.AddDirectoryItem(nodeInfo, (ulong)length.Value, VendorInfo);
                }
            }
            XmlNode marker = xmlDoc.SelectSingleNode(QueryHelper.NextMarkerQuery);
            if (marker != null)
            {
                if (marker.FirstChild != null)
                    nextMarker = marker.FirstChild.Value;
            }
            if (String.IsNullOrEmpty(nextMarker))
                m_Context.EndDirList();
            return nextMarker;
        }

        /// <summary>
        /// Pages through a listing of Uri at up to 250 results a page, following NextMarker until
        /// none comes back; in move mode it instead hands the first page to MoveDirIfEmpty and
        /// returns its result at once.
        /// </summary>
        public GladResult ListDirectoryWorker(string Uri, string MoveUri, bool Overwrite, bool ListDirectoryAndMoveIfEmpty, bool IsContainerMove)
        {
            string containerName;
            string PrimaryKey = null, AccountName = null, SecondaryKey = null;
            string prefix;
            // Starts as empty rather than null, so the loop runs once and the first request
            // carries no marker.
            string nextMarker = "";
            bool listContainers = false;

            TraceWriteLine("ListDirectory(): Entered with Uri = " + Uri);
            string azurePluginUri = m_Factory.GetAzurePlugin(Uri, out AccountName, out containerName,
                out prefix, out PrimaryKey, out SecondaryKey);
            System.Uri routeToBlobService = new System.Uri(azurePluginUri);

            // 60 seconds server timeout
            TimeSpan timeout = new TimeSpan(0, 0, 60);
            // Only this flag decides between Success and False at the end.
            bool listSuccessful = false;

            //Append "/" to prefix because there we want both the directory and the containing items in the Uri. 
            //example of prefix when browsing 1)container, 2)directory, 3)sub-directory: ""   "dir/" "dir/subdir/" 
            if (prefix != null)
                prefix += "/";

            //If containerName is empty we are using the root container and list all containers
            if ((containerName == null) || (containerName == ""))
            {
                // With no container the request targets the account, and the entries that come
                // back are containers rather than blobs.
                listContainers = true;
            }
            else
            {
                //Hex-Encode Containername
                containerName = Utilities.HexEncode(containerName.ToCharArray());
            }

            while (nextMarker != null)
            {
                // prepares request
                // Max Result is 250
                NameValueCollection queryVars = CreateRequestUriForListing(containerName, prefix, nextMarker, "/", 250);

                ResourceUriComponents uriComponents;
                // The container is the resource here; prefix, delimiter and paging travel in
                // queryVars.
                Uri requestUri = Utilities.CreateRequestUri(routeToBlobService, false, AccountName, containerName, null, timeout, queryVars, out uriComponents); //returns a Uri
                HttpWebRequest webRequest = Utilities.MakeWebRequest(requestUri, "GET", timeout);

                // Each page is signed anew because its marker changes the request URI.
                SharedKeyCreds Creds = new SharedKeyCreds(AccountName, PrimaryKey);
                Creds.SignRequest(webRequest, uriComponents);

                TraceWriteLine("ListDirectory: Sending RequestUri: " + webRequest.RequestUri.ToString());

                try
                {
                    using (HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse())
                    {
                        if (webResponse.StatusCode == HttpStatusCode.OK)
                        {
                            using (Stream responseBody = webResponse.GetResponseStream())
                            {
                                // Set before parsing, so a page that yields no entries still
                                // counts as a successful listing.
                                listSuccessful = true;
                                //If ListDirectoryAndMoveIfEmpty flag is true, list Directory, and if the directory is empty, move to DstUri
                                if (ListDirectoryAndMoveIfEmpty)
                                {
                                    // Move mode looks only at this first page, and later pages are
                                    // never requested.
                                    return MoveDirIfEmpty(responseBody, Uri, MoveUri, Overwrite, IsContainerMove);
                                }

                                if (listContainers)
                                {
                                    nextMarker = ListContainersResultFromResponse(responseBody);
                                }
                                else
                                    nextMarker = ParseDirListingFromResponse(responseBody, prefix);

                                // An empty marker from a parser ends the loop just as null does.
                                if (nextMarker == "")
                                {
                                    nextMarker = null;
                                }
                            }
                        }
                        else
                        {
                            // A non-200 reply ends paging, and listSuccessful keeps whatever
                            // earlier pages set.
                            nextMarker = null;
                            TraceWriteLine("ListDirectory: Unexpected Status Code from GetResponse");
                        }
                        webResponse.Close();
                    }
                }
                catch (System.Net.WebException wExc)
                {
                    TraceWriteLine("ListDirectoryWorker: Exiting after web exception");
                    nextMarker = null;
                    // A web exception on any page, such as a 409, returns False, so a listing cut
                    // short is not reported as complete. Any other exception type returns an
                    // exception result at once.
                    if (wExc.Response != null && ((HttpWebResponse)wExc.Response).StatusCode == HttpStatusCode.Conflict)
                    {
                        listSuccessful = false;
                    }
                    else
                    {
                        TraceWriteLine("ListDirectory: Unexpected web exception from GetResponse");
                        listSuccessful = false;
                    }
                }
                catch (Exception ex)
                {
                    TraceWriteLine("ListDirectoryWorker: Exiting after general exception");
                    nextMarker = null;
                    return GladResult.ExceptionResult(ex);
                }
            }

            TraceWriteLine("ListDirectoryWorker: Exiting...");
            if (listSuccessful)
                return GladResult.Success;

            return GladResult.False;
        }
        #endregion

        /// <summary>
        /// Creates a container when the URI has no prefix, or a placeholder blob prefix/emptydir
        /// that forms a directory inside one; only 201 Created gives Success.
        /// </summary>
        public GladResult CreateDirectory(string Uri)
        {
            string containerName;
            string PrimaryKey = null, AccountName = null, SecondaryKey = null;
            string prefix;
            NameValueCollection metaDataHash = null;

            TraceWriteLine("CreateDirectory(): Entered with Uri = " + Uri);
            string azurePluginUri = m_Factory.GetAzurePlugin(Uri, out AccountName, out containerName,
                out prefix, out PrimaryKey, out SecondaryKey);
            System.Uri routeToBlobService = new System.Uri(azurePluginUri);

            // The 3 to 63 character limit below applies to this encoded form, not to the name as
            // written in the URI.
            containerName = Utilities.HexEncode(containerName.ToCharArray());

            //Container Name must be between 3 and 63 characters (It returns 400 Invalid Object if does not meat this condition)
            if ((containerName.Length < 3) || (containerName.Length > 63))
                return GladResult.Fail;

            // A directory is a placeholder blob: prefix dir becomes dir/emptydir and the PUT
            // creates that blob, while with no prefix the PUT creates the container itself.
            if (prefix != null)
                prefix += "/" + m_EmptyDirPlaceHolder;

            // 30 seconds server timeout
            TimeSpan timeout = new TimeSpan(0, 0, 0, 30);
            bool directoryCreateSuccessful = false;

            // prepares request
            ResourceUriComponents uriComponents;
            Uri requestUri = Utilities.CreateRequestUri(routeToBlobService, false, AccountName, containerName, prefix, timeout, new NameValueCollection(), out uriComponents); //returns a Uri
            HttpWebRequest webRequest = Utilities.MakeWebRequest(requestUri, "PUT", timeout);
            if (metaDataHash != null)
            {
                Utilities.AddMetadataHeaders(webRequest, metaDataHash);
            }

            SharedKeyCreds Creds = new SharedKeyCreds(AccountName, PrimaryKey);
            Creds.SignRequest(webRequest, uriComponents);

            TraceWriteLine("CreateDirectory: Sending RequestUri: " + webRequest.RequestUri.ToString());

            try
            {
                using (HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse())
                {
                    if (webResponse.StatusCode == HttpStatusCode.Created)
                    {
                        directoryCreateSuccessful = true;
                    }
                    else if (webResponse.StatusCode == HttpStatusCode.Conflict)
                    {
                        directoryCreateSuccessful = false;
                    }
                    else
                    {
                        TraceWriteLine("CreateDirectory: Unexpected Status Code from GetResponse");
                    }

                    webResponse.Close();
                }
            }
            catch (System.Net.WebException wExc)
            {
                // A 409 Conflict, as for a container that already exists, gives Fail, and
                // MoveDirIfEmpty then keeps its source container.
                if (wExc.Response != null && ((HttpWebResponse)wExc.Response).StatusCode == HttpStatusCode.Conflict)
                {
                    directoryCreateSuccessful = false;
                }
                else
                    TraceWriteLine("CreateDirectory: Unexpected web exception from GetResponse");
            }
            catch (Exception ex)
            {
                return GladResult.ExceptionResult(ex);
            }

            if (directoryCreateSuccessful)
                return GladResult.Success;
            else
                return GladResult.Fail;
        }

        /// <summary>
        /// Sends DELETE for the resolved resource, which is the whole container when the URI has no
        /// prefix and otherwise the blob named by the prefix; 200 or 202 gives Success.
        /// </summary>
        public GladResult RemoveDirectory(string Uri)
        {
            string containerName;
            string PrimaryKey = null, AccountName = null, SecondaryKey = null;
            string prefix;
            NameValueCollection metaDataHash = null;

            TraceWriteLine("RemoveDirectory(): Entered with Uri = " + Uri);
            string azurePluginUri = m_Factory.GetAzurePlugin(Uri, out AccountName, out containerName,
                out prefix, out PrimaryKey, out SecondaryKey);
            System.Uri routeToBlobService = new System.Uri(azurePluginUri);

            containerName = Utilities.HexEncode(containerName.ToCharArray());

            // 30 seconds server timeout
            TimeSpan timeout = new TimeSpan(0, 0, 0, 30);
            bool directoryDeleteSuccessful = false;

            // prepares request
            ResourceUriComponents uriComponents;
            Uri requestUri = Utilities.CreateRequestUri(routeToBlobService, false, AccountName, containerName, prefix, timeout, new NameValueCollection(), out uriComponents); //returns a Uri
            HttpWebRequest webRequest = Utilities.MakeWebRequest(requestUri, "DELETE", timeout);
            if (metaDataHash != null)
            {
                Utilities.AddMetadataHeaders(webRequest, metaDataHash);
            }

            SharedKeyCreds Creds = new SharedKeyCreds(AccountName, PrimaryKey);
            Creds.SignRequest(webRequest, uriComponents);

            TraceWriteLine("RemoveDirectory: Sending RequestUri: " + webRequest.RequestUri.ToString());

            try
            {
                using (HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse())
                {
                    if ((webResponse.StatusCode == HttpStatusCode.OK) || (webResponse.StatusCode == HttpStatusCode.Accepted))
                    {
                        directoryDeleteSuccessful = true;
                    }
                    else
                    {
                        directoryDeleteSuccessful = false;
                    }
                    webResponse.Close();
                }
            }
            catch (System.Net.WebException wExc)
            {
                if (wExc.Response != null && ((HttpWebResponse)wExc.Response).StatusCode == HttpStatusCode.Conflict)
                {
                    //Container is not empty
                    directoryDeleteSuccessful = false;
                }
                else
                    TraceWriteLine("RemoveDirectory: Unexpected web exception from GetResponse");
            }
            catch (Exception ex)
            {
                return GladResult.ExceptionResult(ex);
            }

            if (directoryDeleteSuccessful)
                return GladResult.Success;
            else
                return GladResult.Fail;
        }

        /// <summary>
        /// Files and directories share one DELETE path, so a URI without a blob part deletes its
        /// container.
        /// </summary>
        public GladResult DeleteFile(string Uri)
        {
            return RemoveDirectory(Uri);
        }

        //Check whether it is directory move or container move
        private bool IsDirectoryMove(string SrcUri, string DstUri)
        {
            // Decides from the session's vendor byte alone, not from its arguments: no vendor data
            // counts as a directory, and so does the 0x10 that listings attach to directories;
            // anything else, such as the 0x80 given to files, does not.
            if (m_Context.VendorData == null)
                return true;

            if (m_Context.VendorData[0] == 0x10)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Copies SrcUri to DstUri on the server and deletes the source once the copy succeeds; a
        /// directory or container destination is routed to the list-and-move-if-empty path instead.
        /// </summary>
        public GladResult Move(string SrcUri, string DstUri, bool Overwrite)
        {
            string containerName;
            string PrimaryKey = null, AccountName = null, SecondaryKey = null;
            string prefix;
            NameValueCollection metaDataHash = null;

            TraceWriteLine("Move(): Entered with Uri = " + DstUri);
            // The destination is resolved first, and its container and prefix name the blob the
            // PUT creates.
            string azurePluginUri = m_Factory.GetAzurePlugin(DstUri, out AccountName, out containerName,
                out prefix, out PrimaryKey, out SecondaryKey);
            System.Uri routeToBlobService = new System.Uri(azurePluginUri);

            if ((AccountName == null) || (containerName == null))
                return GladResult.Fail;

            //Check if you are renaming container. If DstUri is a container, call ListDir(Source) method to 
            //check if the container is empty, if it is empty, create Directory
            if ((prefix != null) && (!prefix.Contains(m_EmptyDirPlaceHolder)) && IsDirectoryMove(SrcUri, DstUri))
            {
                // A destination with a plain prefix is a directory move when the vendor byte says
                // directory; a prefix containing emptydir comes from MoveDirIfEmpty's placeholder
                // copy and skips this branch, so that nested Move does not list again.
                return ListDirAndMoveIfEmpty(SrcUri, DstUri, Overwrite, false);
            }
            else if (prefix == null)
            {
                // A destination with no prefix is a container, so the source is handled as a
                // container move.
                return ListDirAndMoveIfEmpty(SrcUri, DstUri, Overwrite, true);
            }

            // This reuses the instance's write state (m_WriteUri, m_BlockIds and the buffer), so
            // it replaces any write session open on the same instance.
            if (Overwrite && prefix.Contains(m_EmptyDirPlaceHolder))
            {
                //Check if we are renaming "emptydir".  If we are, create an empty directory with new name. 
                //Without overwrite the guarded copy below creates it, and would fail on this byte.
                byte[] data = new byte[1];
                data[0] = 35;
                // Declaring a length of 1 makes the single Write below both upload the block and
                // commit the block list.
                OpenFileForWrite(DstUri, false, 0, (uint)data.Length);
                Write(data, (uint)data.Length);
            }

            containerName = Utilities.HexEncode(containerName.ToCharArray());

            // 30 seconds server timeout
            TimeSpan timeout = new TimeSpan(0, 0, 0, 30);
            bool moveSuccessful = false;

            // prepares request
            ResourceUriComponents uriComponents;
            // The request URI and its components come from the destination, before resolving the
            // source overwrites the names.
            Uri requestUri = Utilities.CreateRequestUri(routeToBlobService, false, AccountName, containerName, prefix, timeout, new NameValueCollection(), out uriComponents); //returns a Uri
            HttpWebRequest webRequest = Utilities.MakeWebRequest(requestUri, "PUT", timeout);
            if (metaDataHash != null)
            {
                Utilities.AddMetadataHeaders(webRequest, metaDataHash);
            }

            // Resolving SrcUri overwrites AccountName, containerName, prefix and both keys, so the
            // copy source and the signing key below come from the source.
            azurePluginUri = m_Factory.GetAzurePlugin(SrcUri, out AccountName, out containerName,
                out prefix, out PrimaryKey, out SecondaryKey);
            if ((AccountName == null) || (containerName == null))
                return GladResult.Fail;
            containerName = Utilities.HexEncode(containerName.ToCharArray());

            webRequest.Headers.Add("x-ms-version", "2009-04-14");
            // The copy source is /account/container with /blob when there is a prefix: account
            // acct, encoded container c and prefix dir/a give /acct/c/dir/a.
            string copySource = @"/" + AccountName + @"/" + containerName;
            if (prefix != null)
                copySource += (@"/" + prefix);
            webRequest.Headers.Add("x-ms-copy-source", copySource);

            // Without Overwrite the copy is conditional on the destination not existing yet.
            if (Overwrite == false)
                webRequest.Headers.Add("If-None-Match", "*");

            // Signed with the source account's key, after every header is set.
            SharedKeyCreds Creds = new SharedKeyCreds(AccountName, PrimaryKey);
            Creds.SignRequest(webRequest, uriComponents);

            TraceWriteLine("Move: Sending RequestUri: " + webRequest.RequestUri.ToString());

            try
            {
                using (HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse())
                {
                    if (webResponse.StatusCode == HttpStatusCode.Created || webResponse.StatusCode == HttpStatusCode.PreconditionFailed)
                    {
                        moveSuccessful = true;
                    }
                    else
                    {
                        moveSuccessful = false;
                    }
                    webResponse.Close();
                }
            }
            catch (System.Net.WebException wExc)
            {
                if (wExc.Response != null && ((HttpWebResponse)wExc.Response).StatusCode == HttpStatusCode.Conflict)
                {
                    moveSuccessful = false;
                }
                else
                    TraceWriteLine("Move: Unexpected web exception from GetResponse");
            }
            catch (Exception ex)
            {
                return GladResult.ExceptionResult(ex);
            }

            // The source is deleted only after a successful copy, so a failed copy leaves it in
            // place.
            if (moveSuccessful)
            {
                DeleteFile(SrcUri);
                return GladResult.Success;
            }
            else
                return GladResult.Fail;
        }
        #endregion

        /// <summary>
        /// Pending bytes of the current block; its capacity, MD_WRITE_BUFFER, caps the size of each
        /// block.
        /// </summary>
        MemoryStream m_MemStream;
        /// <summary>
        /// File bytes declared by OpenFileForWrite that are not uploaded yet; reaching 0 triggers
        /// the block-list commit.
        /// </summary>
        uint m_BytesLeft;
		/// <summary>
		/// Declared write length, and also the downloaded content length after DownloadData, since
		/// both paths share it.
		/// </summary>
		uint m_Length;
		/// <summary>
		/// Target blob of the current write; every block and the block list go to it.
		/// </summary>
		string m_WriteUri;
		static object m_Locker = new object();
		/// <summary>
		/// IDs of uploaded blocks in upload order; the committed list keeps this order, which
		/// becomes the blob's byte order.
		/// </summary>
		List<string> m_BlockIds;
		/// <summary>
		/// Counter behind the block IDs, incremented before each upload and rolled back when an
		/// upload fails.
		/// </summary>
		uint m_BlockNum;
		#region FileWrite

		/// <summary>
		/// Starts a block-upload session of Length bytes to Uri; nothing is sent until Write fills
		/// the buffer or receives the last bytes.
		/// </summary>
		public GladResult OpenFileForWrite(string Uri, bool Overwrite, uint Offset, uint Length)
		{
			TraceWriteLine("OpenForWrite: Called for" + Uri.ToString());

            m_Length = Length;
            m_BytesLeft = m_Length;

            m_BlockIds = new List<string>();
			m_BlockNum = 0;

			try
			{
				m_WriteUri = Uri;
				
				m_MemStream = new MemoryStream(MD_WRITE_BUFFER);

				if (m_MemStream == null)
					return GladResult.Failed("Create stream failed");
			}
			catch (System.Exception exception)
			{
				TraceWriteLine("OpenForWrite: Exiting with exception " + exception.ToString() + " for Uri " + Uri.ToString());
				return GladResult.ExceptionResult(exception);
			}

            TraceWriteLine("OpenFileForWrite(): Succeeded");
			return GladResult.Success;
		}

		/// <summary>
		/// Adds Data to the buffer and uploads the buffer as a block when it is full, when it holds
		/// the file's last bytes, or when Data would not fit; after the last block it commits the
		/// list. E.g. 307200 bytes in 65536-byte writes upload 131072-byte blocks after writes 2
		/// and 4 and a 45056-byte block after write 5, which also commits.
		/// </summary>
		public GladResult Write(byte[] Data, uint DataSize)
		{
			GladResult returnResult = GladResult.Fail;
			bool doUpload = false;
			bool willOverflowMemStream = false;

            System.Threading.Thread.Sleep(100);
            TraceWriteLine("Write(): Entered");
            
			try
			{
                //Check if there is enough room to write into m_MemStream without an upload.
                if (DataSize <= m_MemStream.Capacity - m_MemStream.Length)
                {
                    // Data fits, so it is buffered now and the checks below decide whether this
                    // call uploads.
                    m_MemStream.Write(Data, 0, (int)DataSize);
                    // The buffer counts as full once it is within one byte of capacity.
                    if (m_MemStream.Position >=  m_MemStream.Capacity - 1)
                    {
                        TraceWriteLine("Write(): m_MemStream is full. Time for an upload");
                        doUpload = true;
                    }
                    else if (m_BytesLeft == m_MemStream.Length)
                    {
                        // The buffer holds exactly what is left of the file, so these are the
                        // final bytes.
                        TraceWriteLine("Write(): Last bytes of file written to m_MemStream. Time for an upload");
                        doUpload = true;
                    }
                    else
                    {
                        TraceWriteLine("Write(): Not time for an upload");
                        doUpload = false;
                    }
                   
                }
                else
                {
                    TraceWriteLine("Write(): Next write would overflow m_MemStream. Upload, reset m_MemStream, write, then continue.");
                    // Data is not buffered yet: the current buffer goes up alone and Data is
                    // written into the fresh buffer after the upload.
                    willOverflowMemStream = true;
                    doUpload = true;
                }

                
                if ((!(doUpload)) && (!(willOverflowMemStream)))
                {
                    TraceWriteLine("Write(): The write completed with no need for an upload");
                    return GladResult.Success;
                }

                // Block IDs are Base64 of the 4-byte counter, e.g. block 1 is AQAAAA== on a
                // little-endian machine; every ID has 8 characters, so all IDs of one blob have
                // equal length.
                String blockId = Convert.ToBase64String(BitConverter.GetBytes(++m_BlockNum));
                m_BlockIds.Add(blockId);

                // Prepare request Uri.
                NameValueCollection blockQueryVars = new NameValueCollection();
                // comp=block with blockid stages the bytes as an uncommitted block, and they
                // become part of the blob only through the block list below.
                blockQueryVars.Add("comp", "block");
                blockQueryVars.Add("blockid", blockId);

                TraceWriteLine("Write(): Writing " + m_MemStream.Length.ToString() + " bytes to " + m_WriteUri + "(" + m_Length.ToString() + " bytes)");
                
                // UploadData rewinds m_MemStream to 0 before sending, because the writes leave it
                // at its end.
                bool isSuccessful = UploadData(m_WriteUri, m_MemStream, m_MemStream.Length, blockQueryVars, true);
                if (isSuccessful)
                {
                    //Reset the stream
                    m_BytesLeft -= (uint)m_MemStream.Length;
                    // The buffer is replaced with one of the same capacity, so the next block has
                    // the same maximum size.
                    int originalCapacity = m_MemStream.Capacity;
                    m_MemStream.Close();
                    m_MemStream = new MemoryStream(originalCapacity);
                    // In the overflow case the incoming data was not buffered before the upload,
                    // so it goes into the fresh stream now and is uploaded with a later block, or
                    // at once, with the commit, when it holds the file's last bytes.
                    if (willOverflowMemStream)
                    {
                        m_MemStream.Write(Data, 0, (int)DataSize);
                        // If the carried-over Data is all that remains, a zero-byte Write recurses
                        // once: it fits trivially, finds the buffer equal to the bytes left,
                        // uploads it as the final block and commits.
                        if (m_BytesLeft == m_MemStream.Length)
                            return Write(Data, 0);
                    }
                    TraceWriteLine("Write(): SUCCESSFULLY uploaded block #" + m_BlockNum.ToString());
                    returnResult = GladResult.Success;
                }
                else
                {
                    // Rolling back the counter and ID lets the next attempt reuse the same block
                    // number, and m_BytesLeft is untouched, so no bytes count as sent.
                    m_BlockNum--;
                    m_BlockIds.Remove(blockId);
                    TraceWriteLine("Write(): FAILED to upload BLOCK #" + m_BlockNum.ToString());
                    return GladResult.Fail;
                }

                // m_BytesLeft reaches 0 only after the block holding the file's last bytes is
                // uploaded, which triggers the commit.
                if (m_BytesLeft == 0)
                {
                    using (MemoryStream blockListStream = new MemoryStream())
                    {
                        // The list is a UTF-8 document of the form BlockList containing one Block
                        // element per ID, in upload order.
                        XmlTextWriter writer = 
                            new XmlTextWriter(blockListStream, System.Text.Encoding.UTF8);
                        writer.WriteStartDocument();
                        writer.WriteStartElement("BlockList");
                        foreach (String blockID in m_BlockIds)
                        {
                            writer.WriteElementString("Block", blockID);
                        }
                        writer.WriteEndElement();
                        writer.WriteEndDocument();
                        writer.Flush();
                        blockListStream.Position = 0;

                        NameValueCollection blockListQueryVars = new NameValueCollection();
                        // comp=blocklist commits the listed blocks as the blob's content,
                        // replacing whatever the blob held before.
                        blockListQueryVars.Add("comp", "blocklist");

                        if (UploadData(m_WriteUri, blockListStream, blockListStream.Length, blockListQueryVars, true))
                        {
                            TraceWriteLine("Write(): SUCCESSFULLY ASSEMBLED BLOCKS FOR BLOB" + m_WriteUri);
                            // Only a committed blob is reported to the session as a completed
                            // operation.
                            m_Context.OnOperationComplete(GladResult.Success, null);
                            return GladResult.Success;
                        }
                        else
                        {
                            TraceWriteLine("Write(): FAILED TO ASSEMBLE BLOCKS FOR BLOB" + m_WriteUri);
                            return GladResult.Fail;
                        }
                    }
                }

            } 
            catch (System.Exception exception)
            {
                TraceWriteLine("Write: Exiting after exception" + exception.ToString());
                
                // An exception after this call's block upload succeeded keeps the Success already
                // recorded; an earlier one is returned as an exception result.
                if(!(returnResult.ResultCode == GladResult.Success.ResultCode))
                    return GladResult.ExceptionResult(exception);
                else
                    return returnResult;
            }

			TraceWriteLine("Write(): Exiting...");
			return returnResult;
		}

		/// <summary>
		/// Releases the write buffer; it neither uploads the remaining bytes nor commits a block
		/// list.
		/// </summary>
		public GladResult CloseWrite()
		{
			if(m_MemStream != null)
				m_MemStream.Close();

			return GladResult.Success;
		}

		#endregion

		#region FileRead
		/// <summary>
		/// Opens a ranged download and reports a status and size, leaving the stream for Read; it
		/// passes no ETags, so the conditional branches of DownloadData never apply here.
		/// </summary>
		public OpenReadResult OpenFileForRead(string Uri, uint Offset, uint Length)
		{
			long ContentLength = 0;
			bool localModified = false;
			GladResult ret = DownloadData(Uri, null, null, Offset, Length, null, ref localModified, out ContentLength);
            // Length 0 asks for the whole blob, and any response DownloadData accepted becomes
            // Success with the server's length.
            if (Length == 0)
            {
                if ((ret.Succeeded) || (ret.ResultCode == GladResult.PartialContent.ResultCode))
                    return new OpenReadResult(GladResult.Success, (int)ContentLength);
            }

            // When fewer bytes than requested are available, the reported size is m_Length, which
            // DownloadData set from the response: it counts only the bytes from Offset on.
            if ((ContentLength < Length) && (ret.ResultCode == GladResult.NoEnoughData.ResultCode))
                return new OpenReadResult(GladResult.NoEnoughData, (int)m_Length);
            else if (ContentLength > Length && ret.Succeeded)
                return new OpenReadResult(GladResult.Success, (int)ContentLength);
            else if (ContentLength == Length && ret.ResultCode == GladResult.PartialContent.ResultCode)
                return new OpenReadResult(GladResult.PartialContent, (int)Length);
            else
                return new OpenReadResult(GladResult.Fail, -1);
		}
		/// <summary>
		/// Response body kept open between OpenFileForRead and Read, and closed by EndRequest.
		/// </summary>
		private Stream m_responseStream;

        /// <summary>
        /// Write buffer capacity of 131072 bytes, which is also the largest block Write uploads.
        /// </summary>
        private const int MD_WRITE_BUFFER = 128 * 1024;


        /// <summary>
        /// Pushes the download opened by OpenFileForRead to the session through OnReadData, one
        /// chunk at a time, until the stream reports 0 bytes; a rejected chunk stops the read with
        /// Fail.
        /// </summary>
        public GladResult Read()
        {
            int count = 0;
            try
            {
                byte[] buffer = new byte[m_BufferSize];

                // The first read asks for at most the content length, e.g. 3000 bytes for a
                // 3000-byte body; otherwise it asks for 8192.
                if (m_Length <= m_BufferSize)
                {
                    count = m_responseStream.Read(buffer, 0, (int)m_Length);
                }
                else
                {
                    count = m_responseStream.Read(buffer, 0, m_BufferSize);                
                }

                while (count > 0)
                {
                    if (!m_Context.OnReadData(buffer, (uint)count).Succeeded)
                        return (GladResult.Fail);

                    count = m_responseStream.Read(buffer, 0, 256);            
                }
            }
            catch (Exception exception)
            {
                return GladResult.ExceptionResult(exception);
            }

            return GladResult.Success;
        }
		#endregion


        #region UploadHelpers
        /// <summary>
        /// PUTs length bytes from stream to the blob named by Uri, with nvc as the query (a block
        /// or a block list); it returns true only on 201 Created, and every error or exception
        /// gives false.
        /// </summary>
        private bool UploadData(string Uri, Stream stream, long length, NameValueCollection nvc, bool overwrite)
        {
            string containerName;
            string PrimaryKey = null, AccountName = null, SecondaryKey = null;
            string blobName;

            TraceWriteLine("UploadData(): Entered with Uri = " + Uri);

            string azurePluginUri = m_Factory.GetAzurePlugin(Uri, out AccountName, out containerName,
                out blobName, out PrimaryKey, out SecondaryKey);
            System.Uri routeToBlobService = new System.Uri(azurePluginUri);

            // 5 seconds default timeout, 5 more seconds for every 8 KB
            int minutes = 0;
            int seconds = 5;
            long blockSize = m_BufferSize;
            // Under 8192 bytes the timeout stays 5 seconds; otherwise it is 5 seconds per whole
            // 8192 bytes by integer division, e.g. 131072 bytes give 16 * 5 = 80 seconds and 20000
            // bytes give 2 * 5 = 10.
            if (length >= blockSize)
                seconds = (int)Math.Ceiling(length / blockSize * 5d);
            TimeSpan timeout = new TimeSpan(0, minutes, seconds);

            containerName = Utilities.HexEncode(containerName.ToCharArray());

            ResourceUriComponents uriComponents;
            Uri requestUri = Utilities.CreateRequestUri(routeToBlobService, false, AccountName, containerName, blobName, timeout, nvc, out uriComponents); //returns a Uri
            HttpWebRequest webRequest = Utilities.MakeWebRequest(requestUri, "PUT", timeout);
            // The declared length must equal what CopyStream writes below.
            webRequest.ContentLength = length;
            webRequest.ContentType = "binary/octet";
            // Write always passes true, so this conditional header is not sent on the write path.
            if (!overwrite)
                webRequest.Headers.Set("If-None-Match", "*");

            SharedKeyCreds Creds = new SharedKeyCreds(AccountName, PrimaryKey);
            Creds.SignRequest(webRequest, uriComponents);

            bool uploadResult = false;
            try
            {

                using (Stream requestStream = webRequest.GetRequestStream())
                {
                    // Callers pass streams left at their end after writing, so the copy has to
                    // start from a rewind.
                    stream.Position = 0;

                    Utilities.CopyStream(stream, requestStream, length);

                    using (HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse())
                    {
                        // Put Block and Put Block List both answer 201 Created on success.
                        if (webResponse.StatusCode == HttpStatusCode.Created)
                        {
                            uploadResult = true;
                        }
                        else
                        {
                            if (!overwrite)
                            {
                                if (webResponse.StatusCode == HttpStatusCode.PreconditionFailed || webResponse.StatusCode == HttpStatusCode.NotModified)
                                {
                                    uploadResult = false;
                                }
                                else
                                    uploadResult = false;
                            }
                            else
                                uploadResult = false;
                        }
                        webResponse.Close();
                    }
                    requestStream.Close();
                }
            }
            catch (System.IO.IOException)
            {
                TraceWriteLine("The connection may be lost");
            }
            catch (System.TimeoutException)
            {
                TraceWriteLine("Timeout during blob upload");
            }
            catch (System.Net.WebException wExc)
            {
                TraceWriteLine(wExc.ToString());
                if (wExc.Response != null)
                {
                    HttpWebResponse resp = (HttpWebResponse)wExc.Response;
                    if (resp.StatusCode == HttpStatusCode.PreconditionFailed || resp.StatusCode == HttpStatusCode.NotModified)
                    {
                        if (overwrite == false)
                        {
                            uploadResult = false;
                            return uploadResult;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                TraceWriteLine(ex.ToString());
            }

            return uploadResult;
        }
        #endregion
        /// <summary>
        /// Accepts any other plugin command and reports Success without acting on it.
        /// </summary>
        public GladResult DefCmdHandler(PluginCmd Cmd)
        {
            return GladResult.Success;
        }

    }
}
