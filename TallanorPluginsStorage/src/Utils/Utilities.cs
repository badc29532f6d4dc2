using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace Tallanor.Plugins.Utils
{
    public static class Utilities
    {
        /// <summary>
        /// Lowercase hex of the name's UTF-8 bytes, so that any folder name makes a valid
        /// container name.
        /// </summary>
        public static string HexEncode(char[] Name)
        {
            StringBuilder p_Hex = new StringBuilder();
            foreach (byte p_Byte in Encoding.UTF8.GetBytes(Name))
            {
                p_Hex.Append(p_Byte.ToString("x2", CultureInfo.InvariantCulture));
            }
            return p_Hex.ToString();
        }

        /// <summary>
        /// Reverses HexEncode. A name that is not an even run of hex digits decoding as UTF-8
        /// comes back unchanged.
        /// </summary>
        public static string HexDecode(char[] Hex)
        {
            string p_Name = new string(Hex);
            if (p_Name.Length % 2 != 0)
                return p_Name;

            byte[] p_Bytes = new byte[p_Name.Length / 2];
            for (int i = 0; i < p_Bytes.Length; i++)
            {
                if (!byte.TryParse(p_Name.Substring(2 * i, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out p_Bytes[i]))
                    return p_Name;
            }

            try
            {
                return new UTF8Encoding(false, true).GetString(p_Bytes);
            }
            catch (ArgumentException)
            {
                return p_Name;
            }
        }

        /// <summary>
        /// "/" for the account root, else "/container" and "/blob" with each blob name segment
        /// escaped and its slashes kept.
        /// </summary>
        internal static string ResourcePath(string ContainerName, string BlobName)
        {
            if (ContainerName == null)
                return "/";

            string p_Path = "/" + ContainerName;
            if (BlobName != null)
            {
                string[] p_Segments = BlobName.Split('/');
                for (int i = 0; i < p_Segments.Length; i++)
                {
                    p_Segments[i] = Uri.EscapeDataString(p_Segments[i]);
                }
                p_Path += "/" + string.Join("/", p_Segments);
            }
            return p_Path;
        }

        /// <summary>
        /// The base URI (the account's endpoint), "/account" first when UsePathStyleUris, the
        /// resource path, then the query parameters and the timeout in whole seconds.
        /// </summary>
        public static Uri CreateRequestUri(Uri BaseUri, bool UsePathStyleUris, string AccountName, string ContainerName,
            string BlobName, TimeSpan Timeout, NameValueCollection QueryParameters, out ResourceUriComponents UriComponents)
        {
            UriComponents = new ResourceUriComponents(AccountName, ContainerName, BlobName);

            StringBuilder p_Uri = new StringBuilder(BaseUri.GetLeftPart(UriPartial.Path).TrimEnd('/'));
            if (UsePathStyleUris)
                p_Uri.Append('/').Append(AccountName);
            p_Uri.Append(ResourcePath(ContainerName, BlobName)).Append('?');

            if (QueryParameters != null)
            {
                foreach (string p_Key in QueryParameters.AllKeys)
                {
                    p_Uri.Append(Uri.EscapeDataString(p_Key)).Append('=').Append(Uri.EscapeDataString(QueryParameters[p_Key])).Append('&');
                }
            }
            p_Uri.Append("timeout=").Append(((int)Timeout.TotalSeconds).ToString(CultureInfo.InvariantCulture));

            return new Uri(p_Uri.ToString());
        }

        public static HttpWebRequest MakeWebRequest(Uri RequestUri, string Method, TimeSpan Timeout)
        {
            HttpWebRequest p_Request = (HttpWebRequest)WebRequest.Create(RequestUri);
            p_Request.Method = Method;
            p_Request.Timeout = (int)Timeout.TotalMilliseconds;
            // Mono sends a PUT with no body without any Content-Length, which the service refuses;
            // a caller with a body sets its own length.
            if (Method == "PUT")
                p_Request.ContentLength = 0;
            return p_Request;
        }

        public static void CopyStream(Stream From, Stream To, long Length)
        {
            byte[] p_Buffer = new byte[8192];
            while (Length > 0)
            {
                int p_Read = From.Read(p_Buffer, 0, (int)Math.Min(p_Buffer.Length, Length));
                if (p_Read == 0)
                    break;
                To.Write(p_Buffer, 0, p_Read);
                Length -= p_Read;
            }
        }

        public static void AddMetadataHeaders(HttpWebRequest Request, NameValueCollection MetaData)
        {
            foreach (string p_Name in MetaData.AllKeys)
            {
                Request.Headers.Add("x-ms-meta-" + p_Name, MetaData[p_Name]);
            }
        }
    }
}
