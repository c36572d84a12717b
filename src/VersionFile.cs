/*
 * Json.NET-mapped records of the client and launcher version files, with parsing that turns
 * version strings into System.Version values. VersionFile derives a sorted VersionPath and Latest
 * from the keys of its Versions map, while LauncherVersionFile converts its Version string into
 * CurrVersion right after deserializing.
 */
namespace MTGALauncher
{
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;

    public class VersionFile
    {
        public string Name;
        public string Flavor;
        public string VersionURL; //the url to this file--aka the URL folder + this.versions[x] + /version
        public string BinaryURL; //the url to the installer. Should equal the URL folder
        public string FileCount;

        private Dictionary<string, string> versions;
        private Version latest;
        public string ProductCode;

        public List<Version> VersionPath;

        /// <summary>
        /// Json.NET fills this setter-only property from the JSON, and the setter rebuilds
        /// VersionPath at once; JSON without it leaves VersionPath and Latest null.
        /// </summary>
        public Dictionary<string, string> Versions
        {
            set
            {
                versions = value;
                ProcessVersions();
            }
        }

        public Version Latest => latest;
        /// <summary>
        /// Only the keys are used and the map's values are ignored. Sorting compares them as
        /// versions, so "1.0.10" ranks above "1.0.9" and becomes Latest; an empty map makes the
        /// last-index read throw.
        /// </summary>
        public void ProcessVersions()
        {
            VersionPath = new List<Version>();
            foreach (var rv in versions)
            {
                VersionPath.Add(new Version(rv.Key));
            }
            VersionPath.Sort();

            latest = VersionPath[VersionPath.Count - 1];

        }

        public int GetFileCount()
        {
            return int.Parse(FileCount);
        }
        public static VersionFile Parse(string Json)
        {
            return JsonConvert.DeserializeObject<VersionFile>(Json);
        }
    }

    public class LauncherVersionFile
    {
        public string Flavor;
        public string Version;
        public string VersionRoot;
        public string VersionURL;

        private Version currVersion = new Version("0.0");

        public Version CurrVersion => currVersion;

        /// <summary>
        /// ProcessVersion throws on a null or malformed Version, so Parse fails instead of
        /// returning a file whose CurrVersion is still 0.0.
        /// </summary>
        public static LauncherVersionFile Parse(string Json)
        {
            LauncherVersionFile ret = JsonConvert.DeserializeObject<LauncherVersionFile>(Json);
            ret.ProcessVersion();
            return ret;
        }

        public void ProcessVersion()
        {
            mtgaGlobal.Output("Parsing Launcher version:" + Version);
            currVersion = new Version(Version);
        }
    }
}
