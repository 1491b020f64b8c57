/*
 * Enrols or renews this computer with the server and keeps the per-device files that result.
 * Endpoint picks and checks the server address. Folder derives from it a data folder per server,
 * network and login, and Selection and SaveSelection remember the last network and login for that
 * same server. Obtain ties these together: it ensures a DPAPI-protected device secret and gets a
 * public key from the engine. It then posts both to the join or renew API and writes the returned
 * certificates and config before asking the engine to load the profile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace VirgaPreview
{
    internal static class JoinClient
    {
        internal static Uri Endpoint()
        {
            // The environment variable is read on every call. Without it, the address is plain
            // HTTP on loopback port 45164.
            var value = Environment.GetEnvironmentVariable("VIRGA_API_URL") ?? "http://127.0.0.1:45164";
            Uri result;
            // Only a bare origin is accepted: no user info, a path of exactly "/", no query or
            // fragment, and HTTPS unless the host is 127.0.0.1. Anything else throws the
            // serverAddress error.
            if (!Uri.TryCreate(value, UriKind.Absolute, out result) || result.UserInfo.Length > 0 || result.AbsolutePath != "/" || result.Query.Length > 0 || result.Fragment.Length > 0 || (result.Scheme != Uri.UriSchemeHttps && (result.Scheme != Uri.UriSchemeHttp || result.Host != "127.0.0.1"))) throw new PreviewError("serverAddress");
            return result;
        }
        internal static string Folder(string network, string login)
        {
            // NFKC plus invariant lowercasing gives "Office"/"Alice" and "OFFICE"/"ALICE" one
            // shared key, and the newline keeps the two fields apart.
            var key = (network + "\n" + login).Normalize(NormalizationForm.FormKC).ToLowerInvariant();
            // Prefixing the endpoint gives the same network and login a different folder on each
            // server. Engine.Fingerprint's result names the folder.
            using (var identity = new MemoryStream(Encoding.UTF8.GetBytes(Endpoint() + "\n" + key))) return Path.Combine(Engine.Data, "device-" + Engine.Fingerprint(identity));
        }
        internal static string[] Selection()
        {
            var file = Path.Combine(Engine.Data, "last-device.json");
            try {
                if (!File.Exists(file) || new FileInfo(file).Length > 1024) return null;
                var saved = Http.Json.Deserialize<string[]>(File.ReadAllText(file));
                // A missing, oversized or unparsable file returns null. So does an array that is
                // not exactly three entries, or one saved for another server address. A bad server
                // address is not caught and surfaces as a PreviewError.
                return saved != null && saved.Length == 3 && saved[0] == Endpoint().AbsoluteUri ? saved : null;
            }
            catch (IOException) { return null; }
            catch (ArgumentException) { return null; }
            catch (InvalidOperationException) { return null; }
        }
        internal static void SaveSelection(string network, string login)
        {
            // Writes the three-element array that Selection checks: server AbsoluteUri, network,
            // login. The password is never stored.
            File.WriteAllText(Path.Combine(Engine.Data, "last-device.json"), Http.Json.Serialize(new [] { Endpoint().AbsoluteUri, network, login }));
        }
        internal static Profile Obtain(Engine engine, string network, string login, string password)
        {
            var folder = Folder(network, login);
            var identity = Path.Combine(folder, "identity.dat");
            Engine.PrivateDirectory(Engine.Data);
            Engine.PrivateDirectory(folder);
            // An empty or null password means renewal, which needs the device secret left by an
            // earlier join.
            var renewing = string.IsNullOrEmpty(password);
            if (renewing && !File.Exists(identity)) throw new PreviewError("credentials");
            // MakeRequest returns a file path, and the text of that file is sent as the public
            // key.
            var publicKey = File.ReadAllText(engine.MakeRequest(folder));
            if (!File.Exists(identity)) {
                // The secret is created once per folder: 32 random bytes, encrypted for the
                // current Windows user. Later runs reuse it, so the device id stays the same.
                var secret = new byte[32];
                using (var random = RandomNumberGenerator.Create()) random.GetBytes(secret);
                File.WriteAllBytes(identity, ProtectedData.Protect(secret, null, DataProtectionScope.CurrentUser));
            }
            // The id sent to the server is the secret written as 64 lowercase hex digits.
            var device = BitConverter.ToString(ProtectedData.Unprotect(File.ReadAllBytes(identity), null, DataProtectionScope.CurrentUser)).Replace("-", "").ToLowerInvariant();
            IDictionary<string, object> response;
            try { response = Http.Read(new Uri(Endpoint(), renewing ? "/api/renew" : "/api/join"), new { network, login, password, device, publicKey }); }
            catch (System.Net.WebException error) {
                using (var rejected = error.Response as System.Net.HttpWebResponse) {
                    // 400, 401 and 403 become joinRejected, and 429 becomes joinSlow. Any other
                    // status falls through to serverUnavailable.
                    if (rejected != null && (rejected.StatusCode == System.Net.HttpStatusCode.Forbidden || rejected.StatusCode == System.Net.HttpStatusCode.Unauthorized || rejected.StatusCode == System.Net.HttpStatusCode.BadRequest)) throw new PreviewError("joinRejected");
                    if (rejected != null && (int)rejected.StatusCode == 429) throw new PreviewError("joinSlow");
                }
                // With no HTTP response at all, such as an unreachable server, a renewal falls
                // back to the profile already on disk. A first join cannot.
                if (renewing && error.Response == null) return engine.LoadProfile(folder);
                throw new PreviewError("serverUnavailable");
            }
            // A key missing from the reply throws KeyNotFoundException. The config object is
            // written as JSON text under the .yml name.
            File.WriteAllText(Path.Combine(folder, "ca.crt"), (string)response["ca"]);
            File.WriteAllText(Path.Combine(folder, "node.crt"), (string)response["certificate"]);
            File.WriteAllText(Path.Combine(folder, "config.yml"), Http.Json.Serialize(response["config"]));
            return engine.LoadProfile(folder);
        }
    }
}
