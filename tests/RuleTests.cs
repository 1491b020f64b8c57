/*
 * Checks which release metadata NebulaRelease accepts, and how JoinClient builds the server
 * address and ties a saved choice to it. Metadata builds a dictionary shaped like release JSON,
 * with one Windows asset and a 64-character digest, and the first test changes one field at a
 * time. The second test changes VIRGA_API_URL, then restores it and deletes last-device.json in
 * finally, so tests that run later start without a saved choice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace VirgaPreview
{
    public class RuleTests
    {
        static Dictionary<string, object> Metadata(string tag, bool prerelease, string url)
        {
            return new Dictionary<string, object> { { "tag_name", tag }, { "draft", false }, { "prerelease", prerelease }, { "assets", new List<object> {
                new Dictionary<string, object> { { "name", "nebula-windows-amd64.zip" }, { "state", "uploaded" }, { "digest", "sha256:" + new string('a', 64) }, { "browser_download_url", url } } } } };
        }

        [Fact]
        public void ReleaseMetadataMustBeStableRecentAndOfficial()
        {
            var release = NebulaRelease.FromMetadata(Metadata("v1.12.0", false, "https://github.com/slackhq/nebula/releases/download/v1.12.0/nebula-windows-amd64.zip"));
            Assert.Equal(new Version(1, 12, 0), release.Version);
            // The digest comes back without its "sha256:" prefix and in upper case: 64 'a' become
            // 64 'A'.
            Assert.Equal(new string('A', 64), release.Digest);
            // Reusing the accepted URL means only the prerelease flag differs. The next two cases
            // refuse a version just below 1.12.0 and a download from another host.
            Assert.Throws<InvalidDataException>(() => NebulaRelease.FromMetadata(Metadata("v1.12.0", true, release.Url.AbsoluteUri)));
            Assert.Throws<InvalidDataException>(() => NebulaRelease.FromMetadata(Metadata("v1.11.9", false, "https://github.com/slackhq/nebula/releases/download/v1.11.9/nebula-windows-amd64.zip")));
            Assert.Throws<InvalidDataException>(() => NebulaRelease.FromMetadata(Metadata("v1.12.0", false, "https://example.com/nebula-windows-amd64.zip")));
        }

        [Fact]
        public void ServerAddressAndSavedChoiceFollowTheEndpoint()
        {
            var before = Environment.GetEnvironmentVariable("VIRGA_API_URL");
            try {
                JoinClient.SaveSelection("pilot", "carol");
                // A saved choice comes back as three strings: the endpoint URI, the network and
                // the login.
                Assert.Equal(new[] { JoinClient.Endpoint().AbsoluteUri, "pilot", "carol" }, JoinClient.Selection());
                // A choice saved for another server is not used; plain HTTP is only for 127.0.0.1.
                Environment.SetEnvironmentVariable("VIRGA_API_URL", "https://virga.example");
                Assert.Null(JoinClient.Selection());
                foreach (var address in new[] { "http://virga.example", "https://virga.example/api", "https://user@virga.example" }) {
                    Environment.SetEnvironmentVariable("VIRGA_API_URL", address);
                    Assert.Equal("serverAddress", Assert.Throws<PreviewError>(() => JoinClient.Endpoint()).Code);
                }
            }
            finally {
                Environment.SetEnvironmentVariable("VIRGA_API_URL", before);
                File.Delete(Path.Combine(Engine.Data, "last-device.json"));
            }
        }
    }
}
