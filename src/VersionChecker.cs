/*
 * Decides, on a background thread, whether the launcher itself or the game client must be updated,
 * and queues the installer or patch files to fetch in Launcher.UpdatesToInstall. CheckVersion
 * first waits briefly for other installer or launcher processes, then runs CheckLauncherUpdate,
 * and runs CheckUpdate only when that leaves mtgaGlobal.needNewLauncher false. Each check reads a
 * local version file, downloads the matching remote one with retries through the shared
 * _httpClient, and compares versions. Work that needs elevation goes to mtgaGlobal.RelaunchAsAdmin
 * and failures go to mtgaGlobal.InvokeFatalError. The parsed files stay in static fields, readable
 * through LocalVersion and RemoteVersion.
 */
namespace MTGALauncher
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net.Cache;
    using System.Net.Http;
    using System.Reflection;
    using System.Threading;

    public static class VersionChecker
    {
        /// <summary>
        /// Created anew by every CheckVersion call and used by both remote fetchers, so those
        /// fetchers can only run after CheckVersion has set it.
        /// </summary>
        private static HttpClient _httpClient;
        /// <summary>
        /// Retry count shared by both remote fetchers; with the 100 ms attemptInterval below, a
        /// fetch that keeps failing sleeps about three seconds in total, plus request time, before
        /// it rethrows.
        /// </summary>
        private static int numAttempts = 30;
        /// <summary>
        /// Delay in milliseconds between fetch retries, and also the polling step of the startup
        /// wait for other installer or launcher processes.
        /// </summary>
        private static int attemptInterval = 100;
        /// <summary>
        /// The path is formed by plain concatenation, so it relies on AppDir ending in a path
        /// separator; it is read once by GetLocalVersionsFile.
        /// </summary>
        private static readonly string _localVersionsFile = mtgaGlobal.AppDir + "version";
        /// <summary>
        /// Every queued InstallerFile gets a path of this folder plus its file name.
        /// </summary>
        private static readonly string downloadRoot = mtgaGlobal.AppDir + "MTGALauncher\\Updates\\";

        /// <summary>
        /// Client version URL used when neither a local version file nor a flavor supplies one.
        /// </summary>
        private const string FallBackUpdatesURL = "https://mtgarena.downloads.example/Live/Windows32/version";
        /// <summary>
        /// Launcher version URL used when no local launcher version file supplies one.
        /// </summary>
        private const string FallBackLauncherURL = "https://mtgarena.downloads.example/Live/Windows32/launcherVersion";

        /// <summary>
        /// GetLocalVersionsFile loads this only while it is null, so the first successful read is
        /// reused for the rest of the process; remoteVersion is replaced on each CheckUpdate.
        /// </summary>
        private static VersionFile localVersion;
        private static VersionFile remoteVersion;

        public static VersionFile LocalVersion => localVersion;
        public static VersionFile RemoteVersion => remoteVersion;

        /// <summary>
        /// Returns at once; IsBackground lets the process exit without waiting for the check. The
        /// callback later runs on this worker thread, not the WPF UI thread, so any UI access in it
        /// has to go through the dispatcher.
        /// </summary>
        public static void StartVersionCheck(Action callback)
        {
            mtgaGlobal.Output("Starting Version Check Thread");
            // Run this work in a thread
            Thread thread = new Thread(() => CheckVersion(callback));
            thread.IsBackground = true;
            thread.Start();
        }

        public static void CheckVersion(Action callback)
        {
            // The handler sets NoCacheNoStore so each request for a version file goes to the
            // server instead of being answered from a local cache; if building it throws, a
            // default HttpClient without that policy is used.
            try
            {
                // Suppressing Code Analysis warning "using" for now.
#pragma warning disable IDE0067
                var handler = new WebRequestHandler
                {
                    CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore)
                };
#pragma warning restore IDE0067

                _httpClient = new HttpClient(handler);
            }
            catch
            {
                _httpClient = new HttpClient();
            }

            mtgaGlobal.Output("HttpClient started.");
            // make sure MTGAInstaller.exe isn't running
            var timeLimit = DateTime.Now.AddSeconds(3);
            // Polls every 100 ms for at most three seconds; once the limit passes, the check goes
            // ahead even if the other processes are still open.
            while (InstallerOrMultipleLaunchersOpen() && DateTime.Now < timeLimit)
            {
                System.Threading.Thread.Sleep(attemptInterval);
            }

            // Reset first because CheckLauncherUpdate only ever sets it to true, and this flag
            // decides both whether CheckUpdate runs and whether the callback fires.
            mtgaGlobal.needNewLauncher = false;

            // do we need to update the launcher?
            try
            {
                // Any exception here, including a remote fetch that used up all its retries, is
                // reported as fatal and ends the check before the client version is looked at.
                CheckLauncherUpdate();
            }
            catch (Exception e)
            {
                mtgaGlobal.InvokeFatalError(e);
                return;
            }
            if (!mtgaGlobal.needNewLauncher)
            {
                CheckUpdate();
            }

            // The callback fires only for an admin or when a launcher update is pending, which
            // includes the non-admin case that has already called RelaunchAsAdmin; a non-admin
            // whose client is current gets LaunchGame from CheckUpdate and no callback.
            if (mtgaGlobal.Admin || mtgaGlobal.needNewLauncher )callback.Invoke();
        }

        /// <summary>
        /// Returns true if the Installer is running or more than one launcher instance is open.
        /// </summary>
        private static bool InstallerOrMultipleLaunchersOpen()
        {
            // Any exception from the process lookup is swallowed and counts as nothing open, so a
            // failed lookup never delays startup.
            try
            {
                var installers = System.Diagnostics.Process.GetProcessesByName("MTGAInstaller");
                var launchers = System.Diagnostics.Process.GetProcessesByName("MTGALauncher");

                // One MTGALauncher process is tolerated, which is this one when the running
                // executable has that name; a second one or any MTGAInstaller process keeps the
                // wait loop going.
                if (installers.Length != 0 || launchers.Length > 1)
                {
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Compares the installed launcher version with the remote launcher version file. The local
        /// version comes from the launcherVersion file, or from the assembly when that file is
        /// missing; the remote URL is the local file's VersionURL, or the fallback when there is
        /// none.
        /// </summary>
        private static void CheckLauncherUpdate()
        {
           
            // get Local file
            var localLauncherVersion = getLauncherVersionsFile();
            var launcherVersion = new Version("0.0");
            var newestLauncherVersion = new Version("0.0");
            LauncherVersionFile remoteLauncherVersion;

            string launcherChkURL = "";
            if (localLauncherVersion != null)
            {
                // The local file supplies both the URL to check and the version, which is also
                // published to mtgaGlobal.launcherVersion.
                launcherChkURL = localLauncherVersion.VersionURL;
                launcherVersion = localLauncherVersion.CurrVersion;
                mtgaGlobal.launcherVersion = localLauncherVersion.CurrVersion;
            }
            else
            {
                launcherVersion = getLauncherVersionFromEXE();
                mtgaGlobal.launcherVersion = launcherVersion;
            }
            // get remote file;
            if (launcherChkURL == "")
                remoteLauncherVersion = GetRemoteLauncherVersionFile(FallBackLauncherURL);
            else
                remoteLauncherVersion = GetRemoteLauncherVersionFile(launcherChkURL);

            if (remoteLauncherVersion != null)
            {
                newestLauncherVersion = remoteLauncherVersion.CurrVersion;
                mtgaGlobal.Output("Newest LauncherVersion:" + newestLauncherVersion);
            }
                // Only exact equality skips the update, so a remote version lower than the
                // installed one also counts as needing a new launcher.
                if (launcherVersion == newestLauncherVersion)
            {
               // no Launcher update needed
            }
            else if (mtgaGlobal.Admin) //we are an Admin, but we need a newer launcher
            {
                string launcherPath = remoteLauncherVersion.VersionRoot + "\\MTGAInstaller.exe";
                // add launcher file to the download path
                var launcherFile = new InstallerFile();

                launcherFile.filename = "MTGAInstaller_" + newestLauncherVersion.ToString() + ".exe";
                launcherFile.URL = launcherPath;
                launcherFile.path = downloadRoot + launcherFile.filename;
                List<InstallerFile> launcherToInstall = new List<InstallerFile>();
                launcherToInstall.Add(launcherFile);
                Launcher.UpdatesToInstall = launcherToInstall;
                mtgaGlobal.needNewLauncher = true;
            }
            else
            {
                // The flag is set before relaunching so that CheckVersion skips the client check
                // and still invokes the callback afterwards.
                mtgaGlobal.needNewLauncher = true;
                mtgaGlobal.RelaunchAsAdmin();
            }

        }
        /// <summary>
        /// Decides between launching the game, patching, a full installer, or relaunching elevated,
        /// and fills Launcher.UpdatesToInstall on the admin paths. Every exception inside,
        /// including the deliberate ArgumentExceptions, lands in the catch at the end and becomes a
        /// fatal error, so nothing propagates to CheckVersion.
        /// </summary>
        private static void CheckUpdate()
        {
            mtgaGlobal.Output("Checking version");
            try
            {
                string localVersionURL = "";
                var currentVersion = new Version("0.0");
                var newestVersion = new Version("0.0");
                var installersToDownload = new List<InstallerFile>();

                // Get local Version
                mtgaGlobal.Output("Getting local version file");
                // Leaves localVersion null when the file is missing or fails to parse, and then
                // the flavor decides the URL.
                GetLocalVersionsFile();
                if (localVersion != null)
                {
                    localVersionURL = localVersion.VersionURL;
                    currentVersion = localVersion.Latest;
                    mtgaGlobal.clientVersion = currentVersion;
                    mtgaGlobal.Output("Current Version:" + currentVersion);
                    mtgaGlobal.Output("Current Flavor:" + mtgaGlobal.Flavor);
                }
                else if (mtgaGlobal.Flavor != "") //try to build the URL based on the flavor
                {
                    // Without a local file but with a known flavor, the URL is built from the
                    // flavor: the QA host by default, and the public host for Live or VIP, with
                    // the flavor as the first path segment.
                    localVersionURL = "https://mtgarena.int-downloads.example/" // Default to QA servers
                    + mtgaGlobal.Flavor + "/Windows32/version";

                    if (mtgaGlobal.Flavor == "Live" || mtgaGlobal.Flavor == "VIP")
                    {
                        // Default to Live servers since this client is presumed public facing
                        localVersionURL = "https://mtgarena.downloads.example/"
                        + mtgaGlobal.Flavor + "/Windows32/version";
                    }

                }

                // Get remote version
                mtgaGlobal.Output("Getting remote version file from :" + localVersionURL);
                // With neither a local file nor a flavor, the public Live URL is used.
                if (localVersionURL == "")
                    remoteVersion = GetRemoteVersionFile(FallBackUpdatesURL);
                else
                    remoteVersion = GetRemoteVersionFile(localVersionURL);

                if (remoteVersion != null)
                {
                    newestVersion = remoteVersion.Latest;
                    mtgaGlobal.Output("Newest Version:" + newestVersion);
                    string remoteBinURL = remoteVersion.BinaryURL;
                    string remoteVersionFlavor = remoteVersion.Flavor;

                    mtgaGlobal.Output("newest version:" + newestVersion);
                    mtgaGlobal.Output("current version:" + currentVersion);

                    // When the versions are equal nothing is queued and the game starts directly.
                    if (currentVersion == newestVersion) // no patches or updates needed
                    {
                        // System is up to date
                        mtgaGlobal.LaunchGame(true);
                        return;
                    }
                    else if (mtgaGlobal.Admin) // we are an Admin. Let's get started.
                    {
                        mtgaGlobal.clientVersion = newestVersion;
                        AssetDownloadManager.version = newestVersion.Build + "." + newestVersion.Revision;
                        mtgaGlobal.Output("Setting AssetBundle Version to:" + AssetDownloadManager.version);

                        // if current Version is greater than the latest from the remote version file, we need to rollback. 
                        // Gonna punt on this for now. Throwing a major error. Something's gotta be wrong.
                        if (currentVersion > newestVersion)
                        { 
                            // The throw reaches the catch at the end of this method, so
                            // InvokeFatalError runs and nothing is queued.
                            mtgaGlobal.Output("remoteVersion is older than the currently installed build. Rollback is needed. Unable to perform that right now, throwing FatalError");
                            throw new ArgumentException(
                                paramName: nameof(currentVersion),
                                message: "Current version is greater than newest version");
                        }
                         
                        // patches or Update?
                        string prodLocalCode = "local";
                        string prodRemoteCode = "remote";
                        // The distinct placeholder codes make the comparison fail whenever the
                        // lookup throws; with no local file, localVersion is null, so reading
                        // ProductCode throws and the client always takes the full-installer
                        // branch.
                        try
                        {
                            prodLocalCode = localVersion.ProductCode;
                            prodRemoteCode = RemoteVersion.ProductCode;
                        }
                        catch
                        {
                            mtgaGlobal.Output("Unable to retrieve product codes");
                        }


                        // A matching product code means incremental patches; a different one means
                        // a full installer.
                        if (prodLocalCode == prodRemoteCode)
                        {
                            // Patches are queued only when the remote file's flavor equals the
                            // client's; otherwise the exception ends the check as fatal.
                            if (remoteVersionFlavor != mtgaGlobal.Flavor)
                            {
                                mtgaGlobal.Output("ERROR! Remote Flavor (" + remoteVersionFlavor + ") does not match local flavor (" + mtgaGlobal.Flavor + ")");
                                throw new ArgumentException(
                                paramName: "flavor",
                                message: "Client Flavor does not match Launcher Flavor");
                            }

                            mtgaGlobal.UpgradeType = UpgradeType.Patch;
                            mtgaGlobal.Output("A download of patches is required.");
                            //loop through the versions and find the ones we need to download
                            for (int i = 0; i < remoteVersion.VersionPath.Count; i++)
                            {
                                if (remoteVersion.VersionPath[i] > currentVersion)
                                {
                                    // add this file to the download path
                                    var patchFile = new InstallerFile();
                                    if (remoteVersionFlavor == "Live")
                                    {
                                        patchFile.filename = "MTGAPatch_" + remoteVersion.VersionPath[i].ToString() + ".msp";
                                    }
                                    else
                                    {
                                        patchFile.filename = "MTGAPatch_" + remoteVersionFlavor + "_" + remoteVersion.VersionPath[i].ToString() + ".msp";
                                    }

                                    var versionString = remoteVersion.VersionPath[i].Build + "." + remoteVersion.VersionPath[i].Revision;
                                    mtgaGlobal.Output("Need to download:" + patchFile.filename);
                                    // The URL is BinaryURL followed by "build.revision/" and the
                                    // file name, for example BinaryURL +
                                    // "0.7/MTGAPatch_1.0.0.7.msp", so BinaryURL has to end with a
                                    // slash.
                                    patchFile.URL = remoteBinURL + versionString + "/" + patchFile.filename;
                                    patchFile.path = downloadRoot + patchFile.filename;
                                    installersToDownload.Add(patchFile);
                                }
                            }
                        }
                        else // Major version change, System wide installers
                        {
                            // int.Parse throws on a missing or non-numeric FileCount, which ends
                            // the check as fatal.
                            mtgaGlobal.FileCount = remoteVersion.GetFileCount();
                            mtgaGlobal.UpgradeType = UpgradeType.Major;
                            // A version of "0.0" means no local version was read; then the
                            // current-user registry key chooses Fresh or NPE, and otherwise the
                            // type stays Major.
                            if (currentVersion.ToString() == "0.0")
                            {
                                bool reinstall = IsReInstall();
                                if (reinstall)
                                {
                                    mtgaGlobal.Output("Performing Fresh Install");
                                    mtgaGlobal.UpgradeType = UpgradeType.Fresh;
                                }
                                else
                                {
                                    mtgaGlobal.Output("Performing NPE Install");
                                    mtgaGlobal.UpgradeType = UpgradeType.NPE;
                                    // The bundle priority limit is changed only on this NPE path.
                                    AssetDownloadManager.MaxBundlePriority = 25;
                                }
                            }

                            mtgaGlobal.Output("A major upgrade is required.");

                            // add installer to the download path
                            var installer = new InstallerFile();
                            if (remoteVersionFlavor == "Live")
                            {
                                installer.filename = "MTGAInstaller_" + newestVersion.ToString() + ".msi";
                            }
                            else
                            {
                                installer.filename = "MTGAInstaller_" + remoteVersionFlavor + "_" + newestVersion.ToString() + ".msi";
                            }
                            var remoteVerString = remoteVersion.Latest.Build + "." + remoteVersion.Latest.Revision;
                            mtgaGlobal.Output("Build: " + remoteVersion.Latest.Major + "." + remoteVersion.Latest.Minor + "." + remoteVersion.Latest.Build + "." + remoteVersion.Latest.Revision);
                            mtgaGlobal.Output("Need to download:" + installer.filename);
                            installer.URL = remoteBinURL + remoteVerString + "/" + installer.filename;
                            installer.path = downloadRoot + installer.filename;
                            installersToDownload.Add(installer);
                        }
                        
                        // Reached only when CheckLauncherUpdate flagged no launcher update, so
                        // this list replaces nothing that it queued.
                        Launcher.UpdatesToInstall = installersToDownload;

                    }
                    else
                    {
                        // A non-admin that needs an update queues nothing and hands over to an
                        // elevated relaunch.
                        mtgaGlobal.RelaunchAsAdmin();
                        return;
                    }
                }
                else
                {
                    throw new ArgumentException(
                        paramName: nameof(RemoteVersion),
                        message: "Unable to retrieve remote version file");
                }
            }
            catch (Exception e)
            {
                mtgaGlobal.InvokeFatalError(e);
            }
        }

        /// <summary>
        /// Returns true only when the current-user subkey can be opened; a missing key or any
        /// exception gives false, which selects the NPE install path.
        /// </summary>
        private static bool IsReInstall()
        {
            const string reglocation = @"Software\AlvoVia\MTGA";
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(reglocation, Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree))
                {
                    if (key != null)
                    {
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                mtgaGlobal.Output("Encountered the following error while attempting to determine i CurrentUser MTGA folder registry exists: " + e.ToString());
            }
            return false;
        }

        /// <summary>
        /// Returns null when the file is missing, unreadable or unparsable, including a malformed
        /// Version string rejected by LauncherVersionFile.ProcessVersion; the caller then falls
        /// back to the assembly version and the fallback URL.
        /// </summary>
        private static LauncherVersionFile getLauncherVersionsFile()
        {
            string filepath = mtgaGlobal.AppDir + "MTGALauncher\\launcherVersion";

            try
            {
                if (File.Exists(filepath))
                {
                    LauncherVersionFile o = LauncherVersionFile.Parse(File.ReadAllText(filepath));
                    mtgaGlobal.Output("Got local launcher version file:" + o.ToString());
                    return o;
                }
                else
                {
                    mtgaGlobal.Output("Local launcher version file didn't exist:" + filepath);
                }

            }
            catch (Exception e)
            {
                mtgaGlobal.Output("Failed to get localversionsFile from: " + filepath);
                mtgaGlobal.Output("Exception:" + e.ToString());
            }

            return null;
        }

        // get current launcher version from the Assembly of the Launcher. NOT AUTHORITATIVE
        private static Version getLauncherVersionFromEXE()
        {
            // Used only when no launcherVersion file could be read.
            return Assembly.GetExecutingAssembly().GetName().Version;
        }

        /// <summary>
        /// A parse or read failure is only logged and leaves localVersion null, so a later call
        /// tries the file again.
        /// </summary>
        private static void GetLocalVersionsFile()
        {
            try
            {
                if (localVersion == null)
                {
                    if (File.Exists(_localVersionsFile))
                    {
                        localVersion = VersionFile.Parse(File.ReadAllText(_localVersionsFile));
                        mtgaGlobal.Output("Got Local file:" + localVersion.ToString());
                    }
                    else
                    {
                        mtgaGlobal.Output("Local file didn't exist:" + _localVersionsFile);
                    }

                }
            }
            catch (Exception e)
            {
                mtgaGlobal.Output("Failed to get local version file from: " + _localVersionsFile);
                mtgaGlobal.Output("Exception:" + e.ToString());
            }
        }

        /// <summary>
        /// Returns the first response that parses; each failed request or parse sleeps 100 ms and
        /// retries, and after the 30th failure the last exception is rethrown to the caller.
        /// </summary>
        private static VersionFile GetRemoteVersionFile(string updatesUrl = FallBackUpdatesURL)
        {
            var attempt = 0;

            while (attempt < numAttempts) // attempt occasionally seems to fail due to connection issues, so a handful of retries.
            {
                mtgaGlobal.Output("Remote Version attempt " + attempt);
                try
                {
                    // .Result blocks this worker thread until the download finishes; a failed
                    // request surfaces as an AggregateException and is handled by the retry catch.
                    var response = _httpClient.GetStringAsync(updatesUrl)
                                              .Result // block
                                              ?? string.Empty;

                    return VersionFile.Parse(response);
                }
                catch (Exception)
                {
                    System.Threading.Thread.Sleep(attemptInterval);
                    ++attempt;
                    if (attempt >= numAttempts)
                    {
                        throw;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Uses the same retry scheme as GetRemoteVersionFile; because Parse also converts the
        /// version string, a malformed version is retried and finally thrown just like a network
        /// error.
        /// </summary>
        private static LauncherVersionFile GetRemoteLauncherVersionFile(string updatesUrl = FallBackLauncherURL)
        {
            var attempt = 0;

            while (attempt < numAttempts) // attempt occasionally seems to fail due to connection issues, so a handful of retries.
            {
                mtgaGlobal.Output("Remote Launcher Version attempt " + attempt);
                mtgaGlobal.Output("Getting launcherVersion from:" + updatesUrl);
                try
                {
                    var response = _httpClient.GetStringAsync(updatesUrl)
                                              .Result // block
                                              ?? string.Empty;

                    return LauncherVersionFile.Parse(response);
                }
                catch (Exception e)
                {
                    System.Threading.Thread.Sleep(attemptInterval);
                    ++attempt;
                    if (attempt >= numAttempts)
                    {
                        throw e;
                    }
                }
            }

            return null;
        }
    }
}
