/*
 * Checks the hex naming of containers and the Shared Key signature that Utilities and
 * SharedKeyCreds build for a request.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using Tallanor.Plugins.Utils;
using Xunit;

namespace Tallanor.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void HexDecode_ReversesHexEncodeAndLeavesOtherNamesAlone()
        {
            // Each character becomes two lowercase hex digits: d, o, c, s give 64, 6f, 63, 73.
            Assert.Equal("646f6373", Utilities.HexEncode("docs".ToCharArray()));
            Assert.Equal("Ünï code", Utilities.HexDecode(Utilities.HexEncode("Ünï code".ToCharArray()).ToCharArray()));
            // Text that is not hex comes back unchanged, and so does ff, though it is made of hex
            // digits.
            Assert.Equal("docs", Utilities.HexDecode("docs".ToCharArray()));
            Assert.Equal("ff", Utilities.HexDecode("ff".ToCharArray()));
        }

        [Fact]
        public void SignRequest_SignsTheSharedKeyStringToSign()
        {
            // StringToSign, signed outside the project with HMAC-SHA256 and the key "secret key":
            // "PUT\n\nbinary/octet\n\nx-ms-date:Mon, 14 Dec 2026 10:00:00 GMT\nx-ms-version:2009-04-14\n"
            // + "/tallanor/646f6373/dir/a%20b.txt?comp=block"
            ResourceUriComponents p_Components;
            // The space is escaped as %20, the timeout is added in seconds after the given query,
            // and the account stays out of the URL path while p_Components carries it for signing.
            Uri p_Uri = Utilities.CreateRequestUri(new Uri("http://127.0.0.1:10000"), false, "tallanor", "646f6373", "dir/a b.txt",
                TimeSpan.FromSeconds(30), new NameValueCollection { { "comp", "block" } }, out p_Components);
            Assert.Equal("http://127.0.0.1:10000/646f6373/dir/a%20b.txt?comp=block&timeout=30", p_Uri.AbsoluteUri);

            HttpWebRequest p_Request = Utilities.MakeWebRequest(p_Uri, "PUT", TimeSpan.FromSeconds(30));
            p_Request.ContentType = "binary/octet";
            p_Request.Headers.Add("x-ms-version", "2009-04-14");
            p_Request.Headers.Add("x-ms-date", "Mon, 14 Dec 2026 10:00:00 GMT");
            new SharedKeyCreds("tallanor", "c2VjcmV0IGtleQ==").SignRequest(p_Request, p_Components);
            // The header takes the form SharedKey, account, colon, Base64 signature.
            Assert.Equal("SharedKey tallanor:yVcY5nFRwkTILNhtzlxBVoP1s0uknxD9Ea2+y1NPTXQ=", p_Request.Headers["Authorization"]);
        }
    }
}
