/*
 * Builds a Shared Key Authorization header for an HttpWebRequest. The string to sign is made from
 * the method, Content-MD5, Content-Type, an empty Date line, the sorted x-ms- headers and the
 * canonical resource. The base64 HMAC-SHA256 of its UTF-8 bytes, keyed with the account key, goes
 * into the header. Call SignRequest only after the x-ms- headers, the content type and the comp
 * parameter are set, because later changes to them are not covered by the signature.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace Tallanor.Plugins.Utils
{
    /// <summary>
    /// Signs requests in the Shared Key format of the blob service before version 2009-09-19.
    /// </summary>
    public class SharedKeyCreds
    {
        string m_AccountName;
        byte[] m_Key;

        public SharedKeyCreds(string AccountName, string Base64Key)
        {
            m_AccountName = AccountName;
            // The key is decoded once, here; a Base64Key that is not valid base64 throws
            // FormatException.
            m_Key = Convert.FromBase64String(Base64Key);
        }

        public void SignRequest(HttpWebRequest Request, ResourceUriComponents UriComponents)
        {
            if (Request.Headers["x-ms-date"] == null)
                Request.Headers.Add("x-ms-date", DateTime.UtcNow.ToString("R", CultureInfo.InvariantCulture));

            // VERB, Content-MD5, Content-Type, then an empty Date, since x-ms-date is always sent.
            StringBuilder p_ToSign = new StringBuilder();
            p_ToSign.Append(Request.Method).Append('\n');
            p_ToSign.Append(Request.Headers["Content-MD5"]).Append('\n');
            p_ToSign.Append(Request.ContentType).Append('\n');
            p_ToSign.Append('\n');

            List<string> p_Names = new List<string>();
            foreach (string p_Name in Request.Headers.AllKeys)
            {
                if (p_Name.StartsWith("x-ms-", StringComparison.OrdinalIgnoreCase))
                    p_Names.Add(p_Name.ToLowerInvariant());
            }
            // The lowercased names are sorted ordinally, so x-ms-date comes before
            // x-ms-meta-author. Each value is then read back by its lowercased name, which works
            // because WebHeaderCollection matches names case-insensitively.
            p_Names.Sort(StringComparer.Ordinal);
            foreach (string p_Name in p_Names)
            {
                p_ToSign.Append(p_Name).Append(':').Append(Request.Headers[p_Name]).Append('\n');
            }

            p_ToSign.Append('/').Append(m_AccountName).Append(Utilities.ResourcePath(UriComponents.ContainerName, UriComponents.BlobName));
            // Only comp is carried into the canonical resource; other query parameters, such as
            // timeout, are left out of the signed string.
            string p_Comp = HttpUtility.ParseQueryString(Request.RequestUri.Query)["comp"];
            if (p_Comp != null)
                p_ToSign.Append("?comp=").Append(p_Comp);

            using (HMACSHA256 p_Hmac = new HMACSHA256(m_Key))
            {
                byte[] p_Signature = p_Hmac.ComputeHash(Encoding.UTF8.GetBytes(p_ToSign.ToString()));
                Request.Headers.Add("Authorization", "SharedKey " + m_AccountName + ":" + Convert.ToBase64String(p_Signature));
            }
        }
    }
}
