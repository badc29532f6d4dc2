// Stand-in for the cloud blob service, which can't be had here: a small in-memory blob service
// for one account on 127.0.0.1, answering the requests of the 2009-04-14 REST protocol that the
// blob storage plug-in makes. It checks that a request names its account, not its signature.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace Tallanor.Stubs
{
    public class BlobService : IDisposable
    {
        class Blob
        {
            public byte[] Data;
            public string ContentType;
            public DateTime Modified;
        }

        class Container
        {
            public DateTime Modified = DateTime.UtcNow;
            public SortedDictionary<string, Blob> Blobs = new SortedDictionary<string, Blob>(StringComparer.Ordinal);
            // Uncommitted blocks, by blob name and block id.
            public Dictionary<string, byte[]> Blocks = new Dictionary<string, byte[]>();
        }

        HttpListener m_Listener = new HttpListener();
        SortedDictionary<string, Container> m_Containers = new SortedDictionary<string, Container>(StringComparer.Ordinal);
        string m_Account;

        public static void Main(string[] Args)
        {
            using (BlobService p_Service = new BlobService(int.Parse(Args[0]), Args[1]))
            {
                Console.WriteLine("Blob service for account " + Args[1] + " listening on " + p_Service.Address);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public BlobService(int Port, string Account)
        {
            m_Account = Account;
            Address = "http://127.0.0.1:" + Port + "/";
            m_Listener.Prefixes.Add(Address);
            m_Listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Address { get; private set; }

        public void Dispose()
        {
            m_Listener.Close();
        }

        /// <summary>
        /// Stores a blob straight into an existing container.
        /// </summary>
        public void Put(string ContainerName, string BlobName, byte[] Data)
        {
            lock (m_Containers)
            {
                Store(m_Containers[ContainerName], BlobName, Data, null);
            }
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext p_Ctx;
                try
                {
                    p_Ctx = m_Listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                byte[] p_Body;
                try
                {
                    lock (m_Containers)
                    {
                        p_Ctx.Response.StatusCode = Answer(p_Ctx.Request, out p_Body);
                    }
                }
                catch (Exception e)
                {
                    // A 500 carries the exception message as plain text, and other errors carry an
                    // empty body, whereas the real service answers errors with an XML error
                    // document.
                    p_Ctx.Response.StatusCode = 500;
                    p_Body = Encoding.UTF8.GetBytes(e.Message);
                }
                p_Ctx.Response.ContentLength64 = p_Body.Length;
                p_Ctx.Response.OutputStream.Write(p_Body, 0, p_Body.Length);
                p_Ctx.Response.Close();
            }
        }

        int Answer(HttpListenerRequest Request, out byte[] Body)
        {
            Body = new byte[0];
            string p_Auth = Request.Headers["Authorization"];
            if (p_Auth == null || !p_Auth.StartsWith("SharedKey " + m_Account + ":", StringComparison.Ordinal))
                return 403;

            string[] p_Path = Request.Url.AbsolutePath.Substring(1).Split(new char[] { '/' }, 2);
            string p_ContainerName = Uri.UnescapeDataString(p_Path[0]);
            NameValueCollection p_Query = Request.QueryString;
            string p_Method = Request.HttpMethod;

            if (p_ContainerName == "")
            {
                if (p_Method != "GET" || p_Query["comp"] != "list")
                    return 400;
                Body = Listing("Containers", m_Containers.Keys, p_Query, p_Name => new XElement("Container",
                    new XElement("Name", p_Name), new XElement("Url", Address + p_Name),
                    new XElement("LastModified", m_Containers[p_Name].Modified.ToString("R", CultureInfo.InvariantCulture)),
                    new XElement("Etag", ETag(m_Containers[p_Name].Modified))));
                return 200;
            }

            Container p_Container;
            m_Containers.TryGetValue(p_ContainerName, out p_Container);
            if (p_Path.Length == 1)
            {
                if (p_Method == "PUT")
                {
                    if (p_Container != null)
                        return 409;
                    m_Containers[p_ContainerName] = new Container();
                    return 201;
                }
                if (p_Container == null)
                    return 404;
                if (p_Method == "DELETE")
                {
                    m_Containers.Remove(p_ContainerName);
                    return 202;
                }
                if (p_Method != "GET" || p_Query["comp"] != "list")
                    return 400;
                Body = Listing("Blobs", p_Container.Blobs.Keys, p_Query, p_Name => new XElement("Blob",
                    new XElement("Name", p_Name), new XElement("Url", Address + p_ContainerName + "/" + p_Name),
                    new XElement("LastModified", p_Container.Blobs[p_Name].Modified.ToString("R", CultureInfo.InvariantCulture)),
                    new XElement("Etag", ETag(p_Container.Blobs[p_Name].Modified)),
                    new XElement("Size", p_Container.Blobs[p_Name].Data.Length),
                    new XElement("ContentType", p_Container.Blobs[p_Name].ContentType)));
                return 200;
            }

            if (p_Container == null)
                return 404;
            string p_BlobName = Uri.UnescapeDataString(p_Path[1]);
            Blob p_Blob;
            p_Container.Blobs.TryGetValue(p_BlobName, out p_Blob);
            if (p_Method == "GET")
                return Read(p_Blob, Request.Headers["x-ms-range"], out Body);
            if (p_Method == "DELETE")
            {
                if (p_Blob == null)
                    return 404;
                p_Container.Blobs.Remove(p_BlobName);
                return 202;
            }
            if (p_Method != "PUT")
                return 400;
            if (p_Blob != null && Request.Headers["If-None-Match"] == "*")
                return 412;

            MemoryStream p_Data = new MemoryStream();
            Request.InputStream.CopyTo(p_Data);
            string p_CopySource = Request.Headers["x-ms-copy-source"];
            if (p_Query["comp"] == "block")
            {
                p_Container.Blocks[p_BlobName + "\n" + p_Query["blockid"]] = p_Data.ToArray();
                return 201;
            }
            // The blocks named in the list stay in Blocks after the commit, whereas the real
            // service discards a blob's uncommitted blocks once its block list is committed.
            if (p_Query["comp"] == "blocklist")
            {
                XmlDocument p_BlockList = new XmlDocument();
                p_Data.Position = 0;
                p_BlockList.Load(p_Data);
                p_Data = new MemoryStream();
                foreach (XmlNode p_Block in p_BlockList.SelectNodes("/BlockList/Block"))
                {
                    byte[] p_BlockData;
                    if (!p_Container.Blocks.TryGetValue(p_BlobName + "\n" + p_Block.InnerText, out p_BlockData))
                        return 400;
                    p_Data.Write(p_BlockData, 0, p_BlockData.Length);
                }
            }
            else if (p_CopySource != null)
            {
                // The source is named /account/container/blob.
                string[] p_Source = p_CopySource.Split(new char[] { '/' }, 4);
                Container p_SourceContainer;
                Blob p_SourceBlob;
                if (p_Source.Length < 4 || p_Source[1] != m_Account || !m_Containers.TryGetValue(p_Source[2], out p_SourceContainer)
                    || !p_SourceContainer.Blobs.TryGetValue(p_Source[3], out p_SourceBlob))
                    return 404;
                p_Data = new MemoryStream(p_SourceBlob.Data);
            }
            // x-ms-meta- headers are not stored, whereas the real service keeps them as the blob's
            // metadata.
            Store(p_Container, p_BlobName, p_Data.ToArray(), Request.ContentType);
            return 201;
        }

        static void Store(Container Container, string BlobName, byte[] Data, string ContentType)
        {
            // A blob stored with no content type keeps null here, whereas the real service gives
            // it application/octet-stream.
            Container.Blobs[BlobName] = new Blob { Data = Data, ContentType = ContentType, Modified = DateTime.UtcNow };
        }

        static string ETag(DateTime Modified)
        {
            return "0x" + Modified.Ticks.ToString("X", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The whole blob, or with "bytes=A-B" the bytes from A to B or to the end.
        /// </summary>
        static int Read(Blob Blob, string Range, out byte[] Body)
        {
            Body = new byte[0];
            if (Blob == null)
                return 404;

            int p_Start = 0, p_End = Blob.Data.Length - 1;
            if (Range != null)
            {
                string[] p_Bounds = Range.Substring("bytes=".Length).Split('-');
                p_Start = int.Parse(p_Bounds[0], CultureInfo.InvariantCulture);
                p_End = Math.Min(int.Parse(p_Bounds[1], CultureInfo.InvariantCulture), p_End);
                if (p_Start >= Blob.Data.Length)
                    return 416;
            }
            Body = new byte[p_End - p_Start + 1];
            Array.Copy(Blob.Data, p_Start, Body, 0, Body.Length);
            return Range == null ? 200 : 206;
        }

        /// <summary>
        /// The names under the prefix from the marker on, in order, grouped at the first delimiter
        /// after the prefix, at most maxresults entries, then the name the next page starts at.
        /// </summary>
        static byte[] Listing(string ListName, IEnumerable<string> Names, NameValueCollection Query, Func<string, XElement> Entry)
        {
            string p_Prefix = Query["prefix"] ?? "";
            string p_Marker = Query["marker"] ?? "";
            string p_Delimiter = Query["delimiter"];
            int p_MaxResults = Query["maxresults"] == null ? 5000 : int.Parse(Query["maxresults"], CultureInfo.InvariantCulture);

            XElement p_List = new XElement(ListName);
            string p_NextMarker = "", p_LastGroup = null;
            int p_Count = 0;
            foreach (string p_Name in Names)
            {
                if (!p_Name.StartsWith(p_Prefix, StringComparison.Ordinal) || string.CompareOrdinal(p_Name, p_Marker) < 0)
                    continue;

                int p_Cut = string.IsNullOrEmpty(p_Delimiter) ? -1 : p_Name.IndexOf(p_Delimiter, p_Prefix.Length, StringComparison.Ordinal);
                string p_Group = p_Cut < 0 ? null : p_Name.Substring(0, p_Cut + p_Delimiter.Length);
                if (p_Group != null && p_Group == p_LastGroup)
                    continue;
                if (p_Count == p_MaxResults)
                {
                    p_NextMarker = p_Name;
                    break;
                }
                p_List.Add(p_Group == null ? Entry(p_Name) : new XElement("BlobPrefix", new XElement("Name", p_Group)));
                p_LastGroup = p_Group;
                p_Count++;
            }

            XElement p_Results = new XElement("EnumerationResults", new XElement("Prefix", p_Prefix), new XElement("Marker", p_Marker),
                new XElement("MaxResults", p_MaxResults), p_List, new XElement("NextMarker", p_NextMarker));
            return Encoding.UTF8.GetBytes(p_Results.ToString());
        }
    }
}
