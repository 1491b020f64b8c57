using System.Net;
using Xunit;

namespace VirgaPreview
{
    // Needs the Virga server stand-in (stubs/run) and root in a network namespace, as the README says.
    public class ConnectTests
    {
        [Fact]
        public void ConnectInstallsJoinsStartsAndRenews()
        {
            using (var engine = new Engine()) {
                // GitHub can't be reached, so Latest falls back to the server's /api/engine.
                engine.InstallRelease(NebulaRelease.Latest());
                Assert.True(engine.Loaded);
                var profile = JoinClient.Obtain(engine, "pilot", "carol", "carol-pass");
                Assert.Equal(IPAddress.Parse("10.203.41.13"), profile.Address);
                Assert.Equal(IPAddress.Parse("10.203.41.1"), profile.Lighthouse);
                using (var tunnel = engine.Start(profile)) {
                    Assert.False(tunnel.WaitForExit(800));
                    tunnel.Kill(); tunnel.WaitForExit();
                }
                Assert.Equal(profile.Address, JoinClient.Obtain(engine, "pilot", "carol", "").Address);
                Assert.Equal("joinRejected", Assert.Throws<PreviewError>(() => JoinClient.Obtain(engine, "pilot", "carol", "wrong")).Code);
            }
        }
    }
}
