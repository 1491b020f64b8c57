/*
 * Fetches HTTP resources into a stream under size and time limits, and wraps that for JSON calls.
 * Transfer builds each request by hand with automatic redirects turned off. It follows a redirect
 * only for upstream asset downloads, and only to a fixed set of HTTPS hosts. It copies a 200 body
 * into the caller's stream while counting bytes. Read serializes an optional request object to
 * UTF-8 JSON and posts it, or sends a GET when there is none. It collects the reply in memory
 * through Transfer and parses it as a JSON object with the shared serializer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace VirgaPreview
{
    internal static class Http
    {
        /// <summary>
        /// Every JSON caller shares this serializer. Its MaxJsonLength of 1,048,576 also serves as
        /// Read's byte cap on responses, and RecursionLimit caps how deeply a reply may nest.
        /// </summary>
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024, RecursionLimit = 24 };
        internal static void Transfer(Uri url, Stream target, int limit, byte[] body = null, bool upstreamAsset = false)
        {
            // Five requests in all: the first, plus up to four followed redirects. A fifth
            // redirect response ends the loop, which then throws.
            for (int redirects = 0; redirects < 5; ++redirects) {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.AllowAutoRedirect = false;
                request.Timeout = 15000;
                request.ReadWriteTimeout = 15000;
                request.UserAgent = "VirgaMesh";
                if (body != null) {
                    request.Method = "POST";
                    request.ContentType = "application/json";
                    request.ContentLength = body.Length;
                    using (var uploadStream = request.GetRequestStream()) uploadStream.Write(body, 0, body.Length);
                }
                using (var response = (HttpWebResponse)request.GetResponse()) {
                    var code = (int)response.StatusCode;
                    if (code >= 300 && code < 400) {
                        Uri next;
                        var location = response.Headers["Location"];
                        // The Location value is resolved against the current URL, so relative
                        // redirects work. The target must be HTTPS on the default port with no
                        // user info, and only the three listed hosts are accepted.
                        if (!upstreamAsset || !Uri.TryCreate(url, location, out next) || next.Scheme != Uri.UriSchemeHttps || !next.IsDefaultPort || next.UserInfo.Length > 0 || (next.Host != "github.com" && next.Host != "release-assets.githubusercontent.com" && next.Host != "objects.githubusercontent.com")) throw new InvalidDataException("Unexpected download redirect.");
                        url = next;
                        continue;
                    }
                    // A ContentLength of -1 (length unknown) passes this check. The running total
                    // below still enforces the limit.
                    if (code != (int)HttpStatusCode.OK || response.ContentLength > limit) throw new InvalidDataException("Unexpected response.");
                    using (var source = response.GetResponseStream()) {
                        var buffer = new byte[81920];
                        var total = 0;
                        int count;
                        var watch = Stopwatch.StartNew();
                        while ((count = source.Read(buffer, 0, buffer.Length)) > 0) {
                            total += count;
                            // Both checks run on every chunk, and the two minutes cover the whole
                            // body. On failure the target already holds partial data, so the
                            // caller must discard it.
                            if (total > limit || watch.Elapsed > TimeSpan.FromMinutes(2)) throw new InvalidDataException("Download exceeded its limit.");
                            target.Write(buffer, 0, count);
                        }
                    }
                    return;
                }
            }
            throw new InvalidDataException("Too many redirects.");
        }
        internal static IDictionary<string, object> Read(Uri url, object body = null)
        {
            using (var response = new MemoryStream()) {
                Transfer(url, response, Json.MaxJsonLength, body == null ? null : Encoding.UTF8.GetBytes(Json.Serialize(body)));
                return Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(response.ToArray()));
            }
        }
    }
}
