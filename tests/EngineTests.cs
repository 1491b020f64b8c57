/*
 * Exercises the engine's address rules, profile loading, key-request check and archive install
 * against real certificates made with nebula-cert in fresh temporary folders. Profile builds a CA,
 * a signed device certificate and a config.yml that names the lighthouses. Each test hands such a
 * folder to Engine and expects either the parsed values or a PreviewError whose Code names the
 * refusal. Cached puts an archive into Engine.Data under a name built from its version and digest
 * before InstallRelease is called.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using Xunit;

namespace VirgaPreview
{
    public class EngineTests
    {
        static string Folder()
        {
            // The "N" format gives 32 hex digits without hyphens, so every call gets a folder of
            // its own and tests never see each other's files.
            var folder = Path.Combine(Path.GetTempPath(), "virga-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
        // Runs Debian's nebula-cert in folder.
        static void Cert(string folder, string arguments)
        {
            // Checking the exit code stops the test here when nebula-cert fails, instead of later
            // as a misleading profile error.
            using (var run = Process.Start(new ProcessStartInfo("nebula-cert", arguments) { WorkingDirectory = folder, UseShellExecute = false })) {
                run.WaitForExit();
                Assert.Equal(0, run.ExitCode);
            }
        }
        // A profile as JoinClient.Obtain leaves it, signed by a fresh CA.
        static string Profile(string ip, string duration, params string[] lighthouses)
        {
            var folder = Folder();
            Cert(folder, "ca -name test");
            // The duration text is appended as given, so callers pass it with a leading space,
            // such as " -duration 2h", or pass an empty string to use nebula-cert's own default.
            Cert(folder, "sign -name device -ip " + ip + " -out-crt node.crt -out-key node.key" + duration);
            // This serializes to {"lighthouse":{"hosts":[...]}}, the only config content these
            // tests supply. Because lighthouses is params, a profile can name one host or two.
            File.WriteAllText(Path.Combine(folder, "config.yml"), Http.Json.Serialize(new { lighthouse = new { hosts = lighthouses } }));
            return folder;
        }
        /// <summary>
        /// Assert.Throws requires exactly PreviewError, so a different exception type, or no
        /// exception at all, fails the test.
        /// </summary>
        static string Code(Action action) { return Assert.Throws<PreviewError>(action).Code; }

        [Fact]
        public void PeerAddressRules()
        {
            IPAddress address;
            Assert.True(Engine.TryIp("10.203.41.12", out address));
            Assert.Equal(IPAddress.Parse("10.203.41.12"), address);
            // Each of these must be refused: too few dotted parts, a trailing space, an octet
            // above 255 and an IPv6 address.
            foreach (var text in new[] { "10", "1.2.3", "10.203.41.12 ", "10.203.41.300", "fe80::1" }) Assert.False(Engine.TryIp(text, out address));
            Assert.True(Engine.SameSubnet(IPAddress.Parse("10.203.41.11"), IPAddress.Parse("10.203.41.200")));
            Assert.False(Engine.SameSubnet(IPAddress.Parse("10.203.41.11"), IPAddress.Parse("10.203.42.11")));
            // In a /24, host number 0 is the network address and 255 is the broadcast address, so
            // both are bad. 12 is an ordinary host.
            Assert.True(Engine.BadHostNumber(IPAddress.Parse("10.203.41.0")));
            Assert.True(Engine.BadHostNumber(IPAddress.Parse("10.203.41.255")));
            Assert.False(Engine.BadHostNumber(IPAddress.Parse("10.203.41.12")));
        }

        [Fact]
        public void LoadProfileReadsTheCertificateAndConfig()
        {
            var folder = Profile("10.203.41.11/24", " -duration 2h", "10.203.41.1");
            var profile = new Engine().LoadProfile(folder);
            Assert.Equal(IPAddress.Parse("10.203.41.11"), profile.Address);
            Assert.Equal(IPAddress.Parse("10.203.41.1"), profile.Lighthouse);
            // The one-minute margin on each side covers the time nebula-cert and LoadProfile take.
            // Both ends of the range are in UTC.
            Assert.InRange(profile.Expires, DateTime.UtcNow.AddMinutes(119), DateTime.UtcNow.AddMinutes(121));
            Assert.Equal(folder, profile.Folder);
            File.Delete(Path.Combine(folder, "node.key"));
            // Deleting only node.key shows that the error Message carries just the name of the
            // missing file.
            var missing = Assert.Throws<PreviewError>(() => new Engine().LoadProfile(folder));
            Assert.Equal("missingFile", missing.Code);
            Assert.Equal("node.key", missing.Message);
        }

        [Fact]
        public void LoadProfileRefusesOtherProfiles()
        {
            // Two lighthouses, a lighthouse outside the /24, a /16 and a public address.
            Assert.Equal("profileConfig", Code(() => new Engine().LoadProfile(Profile("10.203.41.11/24", "", "10.203.41.1", "10.203.41.2"))));
            Assert.Equal("profileConfig", Code(() => new Engine().LoadProfile(Profile("10.203.41.11/24", "", "10.203.42.1"))));
            Assert.Equal("profileConfig", Code(() => new Engine().LoadProfile(Profile("10.203.41.11/16", "", "10.203.41.1"))));
            Assert.Equal("profileConfig", Code(() => new Engine().LoadProfile(Profile("8.8.8.11/24", "", "8.8.8.1"))));
            // A one-second certificate plus a 2.1 s sleep makes sure the certificate has expired
            // by more than a second when LoadProfile runs.
            var expired = Profile("10.203.41.11/24", " -duration 1s", "10.203.41.1");
            Thread.Sleep(2100);
            Assert.Equal("expired", Code(() => new Engine().LoadProfile(expired)));
        }

        [Fact]
        public void MakeRequestRefusesHalfAKeyPair()
        {
            var folder = Folder();
            // A public key with no private key beside it must give partialKey.
            File.WriteAllText(Path.Combine(folder, "node.pub"), "half");
            Assert.Equal("partialKey", Code(() => new Engine().MakeRequest(folder)));
        }

        [Fact]
        public void InstallReleaseLoadsOnlyAGoodArchive()
        {
            // Cached archives where NebulaRelease.Archive looks first, so nothing is downloaded.
            var good = Path.Combine(Folder(), "good.zip");
            using (var zip = ZipFile.Open(good, ZipArchiveMode.Create))
                foreach (var name in new[] { "nebula.exe", "nebula-cert.exe" }) using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(name);
            var bad = Path.Combine(Folder(), "bad.zip");
            // The Guid makes the bad file's digest new on every run, so its cached file name never
            // matches a file left by an earlier run.
            File.WriteAllText(bad, "not a zip " + Guid.NewGuid());
            using (var engine = new Engine()) {
                engine.InstallRelease(Cached(good));
                Assert.True(engine.Loaded);
                // A failed install must also leave Loaded false, even though a good release was
                // loaded just before.
                Assert.ThrowsAny<Exception>(() => engine.InstallRelease(Cached(bad)));
                Assert.False(engine.Loaded);
            }
        }
        static NebulaRelease Cached(string archive)
        {
            string digest;
            // The same digest goes into the NebulaRelease and into the cached file name, so the
            // two always agree.
            using (var source = File.OpenRead(archive)) digest = Engine.Fingerprint(source);
            var release = new NebulaRelease("v1.12.0", digest);
            Directory.CreateDirectory(Engine.Data);
            // The version is written without its leading "v". Overwriting lets a rerun replace a
            // file left in Engine.Data.
            File.Copy(archive, Path.Combine(Engine.Data, "nebula-1.12.0-" + digest + ".zip"), true);
            return release;
        }
    }
}
