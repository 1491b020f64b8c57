using System;
using System.Net;

namespace VirgaPreview
{
    /// <summary>
    /// A loaded device profile: its folder (config.yml, ca.crt, node.crt, node.key), the virtual
    /// address and lighthouse, and the certificate's expiry in UTC.
    /// </summary>
    internal sealed class Profile
    {
        internal readonly string Folder;
        internal readonly IPAddress Address, Lighthouse;
        internal readonly DateTime Expires;
        internal Profile(string folder, IPAddress address, IPAddress lighthouse, DateTime expires)
        {
            Folder = folder; Address = address; Lighthouse = lighthouse; Expires = expires;
        }
    }
}
