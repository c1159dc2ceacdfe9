/*
 * The backend's manifest.json as JavaScriptSerializer fills it: update details (version,
 * downloadUrl, sha256, forceUpdate), the footer announcement, the CDN fix settings
 * (dohLookupDomain, fallbackCdnIp, cdnDomains), the tunnel's extra domains and edge IPs, and the
 * presets. Missing fields stay null or false, and MainForm keeps its built-in value for them.
 */
using System.Collections.Generic;

namespace SolraDor
{
    public class RemoteManifest
    {
        public string version;
        public string downloadUrl;
        public string sha256;
        public bool forceUpdate;
        public string announcement;
        public string dohLookupDomain;
        public string fallbackCdnIp;
        public List<string> cdnDomains;
        public List<string> extraTunnelDomains;
        public List<string> edgeIps;
        public List<RemoteProfile> profiles;
    }

    /// <summary>
    /// One preset, applied to the grid slot of its position in the list; an empty field keeps the
    /// built-in value.
    /// </summary>
    public class RemoteProfile
    {
        public string nameTr;
        public string nameEn;
        public string args;
    }
}
