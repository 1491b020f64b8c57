/*
 * Describes one stable upstream Nebula release for Windows AMD64 and downloads its ZIP with a
 * SHA-256 check. Latest reads release metadata from the GitHub API, or from the server's
 * /api/engine when GitHub cannot be reached. FromMetadata validates that metadata into an instance
 * whose version and digest have passed the constructor's checks. Archive returns a cached ZIP from
 * the given folder if it still matches the digest. Otherwise it downloads a fresh copy through
 * Http.Transfer with GitHub redirects allowed, verifies it and moves it into place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace VirgaPreview
{
    internal sealed class NebulaRelease
    {
        private const string Asset = "nebula-windows-amd64.zip";
        private const string Root = "https://github.com/slackhq/nebula/releases/download/";
        private static readonly Regex StableTag = new Regex(@"\Av(\d{1,5})\.(\d{1,5})\.(\d{1,5})\z");
        internal readonly Version Version;
        internal readonly string Digest;
        /// <summary>
        /// The URL is rebuilt from the parsed version rather than taken from metadata, so it always
        /// points at the fixed repository and asset.
        /// </summary>
        internal Uri Url { get { return new Uri(Root + "v" + Version + "/" + Asset); } }
        internal NebulaRelease(string tag, string digest)
        {
            Version parsed;
            // The round-trip check rejects a tag like v1.09.0, which parses to 1.9.0. Versions
            // below 1.12.0 and digests that are not exactly 64 hex digits are refused as well.
            if (!StableTag.IsMatch(tag) || !Version.TryParse(tag.Substring(1), out parsed) || tag != "v" + parsed || parsed < new Version(1, 12, 0) || !Regex.IsMatch(digest, @"\A[0-9a-fA-F]{64}\z")) throw new InvalidDataException("Invalid Nebula release metadata.");
            Version = parsed;
            // Uppercasing means the hex case used in the metadata changes neither comparisons nor
            // the cache file name.
            Digest = digest.ToUpperInvariant();
        }
        internal static NebulaRelease Latest()
        {
            // Only a WebException triggers the fallback, and the fallback reply must have the same
            // fields as GitHub's release JSON.
            try { return FromMetadata(Http.Read(new Uri("https://api.github.com/repos/slackhq/nebula/releases/latest"))); }
            catch (WebException) { return FromMetadata(Http.Read(new Uri(JoinClient.Endpoint(), "/api/engine"))); }
        }
        internal static NebulaRelease FromMetadata(IDictionary<string, object> release)
        {
            // Both flags must be present and literally false; a missing key throws
            // KeyNotFoundException.
            if (!Equals(release["draft"], false) || !Equals(release["prerelease"], false)) throw new InvalidDataException("Nebula release is not stable.");
            var assets = (System.Collections.IList)release["assets"];
            // Single throws unless exactly one asset carries the expected name.
            var match = assets.Cast<IDictionary<string, object>>().Single(item => Equals(item["name"], Asset));
            var digest = Convert.ToString(match["digest"], CultureInfo.InvariantCulture);
            if (!digest.StartsWith("sha256:", StringComparison.Ordinal) || !Equals(match["state"], "uploaded")) throw new InvalidDataException("Nebula archive SHA-256 is unavailable.");
            var result = new NebulaRelease((string)release["tag_name"], digest.Substring(7));
            // The listed download URL must match the URL rebuilt from the tag, character for
            // character.
            if (!string.Equals(result.Url.AbsoluteUri, (string)match["browser_download_url"], StringComparison.Ordinal)) throw new InvalidDataException("Unexpected Nebula archive origin.");
            return result;
        }
        internal string Archive(string path)
        {
            // For example, version 1.12.0 gives nebula-1.12.0-<digest>.zip, so a new release or
            // digest never reuses an old file.
            var archive = Path.Combine(path, "nebula-" + Version + "-" + Digest + ".zip");
            if (File.Exists(archive)) {
                // A cached file is reused only if it is at most 64 MiB and its fingerprint equals
                // Digest. Otherwise it is deleted and fetched again.
                using (var source = File.OpenRead(archive)) if (source.Length <= 64 * 1024 * 1024 && Engine.Fingerprint(source) == Digest) return archive;
                File.Delete(archive);
            }
            // A unique .part name opened with CreateNew keeps concurrent downloads apart.
            var staged = Path.Combine(path, Guid.NewGuid().ToString("N") + ".part");
            try {
                using (var target = new FileStream(staged, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None)) {
                    Http.Transfer(Url, target, 64 * 1024 * 1024, null, true);
                    // Rewinding makes the hash cover the whole downloaded file.
                    target.Position = 0;
                    if (Engine.Fingerprint(target) != Digest) throw new PreviewError("archiveHash");
                }
                // If the move fails but the archive now exists, another run finished first, and
                // its file is returned.
                try { File.Move(staged, archive); } catch (IOException) { if (!File.Exists(archive)) throw; }
                return archive;
            }
            finally { File.Delete(staged); }
        }
    }
}
