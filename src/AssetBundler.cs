/*
 * Drives the asset bundle download phase of the launcher from a background polling loop.
 * StartMainLoop starts a thread that runs the analytics updates on every pass and reacts to the
 * current launcher step. During the asset step it moves a string status through NotStarted,
 * Downloading, EndAttempt and Complete. The downloader's completion callback only flags
 * EndAttempt, so the loop thread decides whether to retry (up to three attempts while bundles
 * errored) or to finish. Counters and progress live in static fields shared with
 * AssetDownloadManager, and finishing ends by launching the game.
 */
using System;
using System.IO;
using System.Threading;

namespace MTGALauncher
{
    public class AssetBundler
    {
        /// <summary>
        /// Loop-visible state of the bundle phase; only the exact strings compared in Update have
        /// an effect, so a new state needs a matching branch there.
        /// </summary>
        private static string BundleDownloadStatus = "NotStarted";
        /// <summary>
        /// Counts started attempts; it is raised before each start, compared against 3 in
        /// DownloadBundles, and never reset here.
        /// </summary>
        private static int BundleDownloadAttempts = 0;

        /// <summary>
        /// Kept between attempts so the previous downloader can be disposed before a new one is
        /// created.
        /// </summary>
        private static SimpleAssetDownloader simpleBundleDownloader;
        
        /// <summary>
        /// Checked at the top of each loop pass; setting it false through Close lets Update leave
        /// the loop.
        /// </summary>
        public static bool mainLoopRunning = false;
        public static int updaterIntervalInMilliseconds = 1000;

        private static Thread mainThread = null;

        public static void StartMainLoop()
        {
            // A loop that is already running is left alone, so repeated calls do not start a
            // second thread.
            if (!mainLoopRunning)
            {
                
                // A thread left over from an earlier loop is aborted before its replacement is
                // created.
                if (mainThread != null)
                {
                    mainThread.Abort();
                    mainThread = null;
                }

                mainLoopRunning = true;
                mainThread = new Thread(new ThreadStart(() => Update()));
                // As a background thread it does not keep the process alive on exit.
                mainThread.IsBackground = true;
                mainThread.Start();

            }
        }

        /// <summary>
        /// Polls with no wait between passes: the analytics manager is initialised on demand and
        /// updated each pass, then the current launcher step selects the work, and steps not listed
        /// do nothing.
        /// </summary>
        private static void Update()
        {
            while (mainLoopRunning)
            {
                if (!BIManager.UpdateBI)
                    BIManager.InitBI();

                BIManager.Update();

                if (mtgaGlobal.Step == LauncherStep.LauncherStart)
                {
                    mtgaGlobal.NextStep();
                }
                else if (mtgaGlobal.Step == LauncherStep.CheckingVersion)
                {
                    // Version checking happens elsewhere; the loop only restarts the pass.
                    continue;
                }
                else if (mtgaGlobal.Step == LauncherStep.DownloadingUpdates)
                {
                    FileDownloader.Instance.Update();
                }
                else if (mtgaGlobal.Step == LauncherStep.InstallingUpdates)
                {
                    continue;
                }
                else if (mtgaGlobal.Step == LauncherStep.DownloadingAssets)
                {
                    // Bundles start only after AssetDownloadManager.StartBundleDownloads has set
                    // its flag; until then the loop keeps polling.
                    if (BundleDownloadStatus == "NotStarted")
                    {
                        if(AssetDownloadManager.StartBundles)
                        { 
                            DownloadBundles();
                        }
                    }
                    else if (BundleDownloadStatus == "EndAttempt")
                    {
                        // EndAttempt is set by OnCompleted, and handling it here keeps the retry
                        // decision on this thread; DownloadBundles or BundlesComplete then set a
                        // new status, so this branch runs once per attempt.
                        mtgaGlobal.Output("BundleAttemptComplete");
                        BundleDownloadAttemptComplete();
                    }
                    else if (BundleDownloadStatus == "Downloading")
                    {
                        // While downloading, the shared file downloader is pumped once per pass; a
                        // status of Complete matches no branch, so nothing further happens.
                        FileDownloader.Instance.Update();
                    }
                }
            }
            mainThread.Abort();
            mainThread = null;
        }

        public static void Close()
        {
            AssetBundler.mainLoopRunning = false;
        }

        private static void DownloadBundles()
        {
            try
            {
                // Set first so the loop stops matching NotStarted; BundlesComplete replaces it
                // when the attempt limit is reached.
                BundleDownloadStatus = "Downloading";

                // The endpoint is chosen on the first call only, so retries reuse it: external by
                // default, internal in debug builds.
                if (BundleDownloadAttempts == 0)
                {
                    AssetDownloadManager.defaultCdnEndpoint = AssetDownloadManager.ExternalCdnEndpoint;
                    if (mtgaDebug.isDebug)
                    {
                        AssetDownloadManager.defaultCdnEndpoint = AssetDownloadManager.InternalCdnEndpoint;
                    }
                }

                // Counts of 0, 1 and 2 start another attempt, raising the count to 1, 2 and 3; at
                // 3 the phase is finished even if bundles still failed.
                if (BundleDownloadAttempts < 3)
                {
                    StartBundleDownloadAttempt();
                }
                else
                {
                    mtgaGlobal.Output("Completeing Bundles From DownloadBundles");
                    BundlesComplete();
                }

            }
            catch (Exception e)
            {
                mtgaGlobal.Output("Error occured while starting bundle download");
                mtgaGlobal.Output(e.ToString());
                // Any exception while starting still launches the game.
                mtgaGlobal.LaunchGame(true);
            }

        }

        /// <summary>
        /// Clears the error count, the bundle count and the per-bundle size and progress maps
        /// before each attempt, so figures from a failed attempt do not carry into the next one,
        /// and makes the next progress report due at once.
        /// </summary>
        private static void StartBundleDownloadAttempt()
        {
            BundleDownloadAttempts++;

            mtgaGlobal.Output("Starting Bundle Download Attempt " + BundleDownloadAttempts);
            mtgaGlobal.Output("version:" + AssetDownloadManager.version);
            mtgaGlobal.Output("platform:" + AssetDownloadManager.platform);
           
            AssetDownloadManager.errorBundles = 0;

            AssetDownloadManager.update_BundleCount(0, 0);
            AssetDownloadManager.bundleSizes.Clear();
            AssetDownloadManager.bundleProgress.Clear();
            AssetDownloadManager.NextUpdateAt = DateTime.Now;
            
            setErrorBundles(0);

            mtgaGlobal.Output("Starting AttemptDownloads()");
            AttemptDownloads();
        }

        /// <summary>
        /// Records the largest bundle total seen across attempts, then retries through
        /// DownloadBundles while any bundle errored, and otherwise finishes.
        /// </summary>
        public static void BundleDownloadAttemptComplete()
        {
            if (AssetDownloadManager.TotalBundles > AssetDownloadManager.highestTotalBundles)
                AssetDownloadManager.highestTotalBundles = AssetDownloadManager.TotalBundles;

            int numErroredBundles = AssetDownloadManager.errorBundles;

            if (numErroredBundles > 0)
            {
                DownloadBundles();
            }
            else
            {
                mtgaGlobal.Output("Completeing Bundles From BundleDownloadAttemptComplete");
                BundlesComplete();
            }
        }
        /// <summary>
        /// Shows the full bundle count as done, sends one analytics event named by the upgrade
        /// type, stops the loop and launches the game; the launch runs even when sending the event
        /// throws.
        /// </summary>
        public static void BundlesComplete()
        {

            BundleDownloadStatus = "Complete";

            string progressText = string.Format(MTGALoc.GetString("DownloadUpdateStatus"), AssetDownloadManager.TotalBundles, AssetDownloadManager.TotalBundles);
            mtgaGlobal.ui.UpdateStatusText(progressText);
            mtgaGlobal.ui.UpdateProgressText("");
            mtgaGlobal.ui.UpdateProgressBar(1);

            try
            {
                if (mtgaGlobal.UpgradeType == UpgradeType.Major)
                    BIManager.SendBIEvents("MajorUpgradeComplete");
                else if (mtgaGlobal.UpgradeType == UpgradeType.Patch)
                    BIManager.SendBIEvents("PatchUpgradeComplete");
                else if (mtgaGlobal.UpgradeType == UpgradeType.Fresh)
                    BIManager.SendBIEvents("ReinstallComplete");
                else if (mtgaGlobal.UpgradeType == UpgradeType.NPE)
                    BIManager.SendBIEvents("NPEInstallComplete");
                else
                    BIManager.SendBIEvents("UnknownComplete");

                Close();

            }
            catch (Exception e)
            {
                mtgaGlobal.Output("Unable to Send of bundle BI messages");
                mtgaGlobal.Output(e.ToString());
            }

            mtgaGlobal.LaunchGame(true);
        }

        /// <summary>
        /// Builds a fresh downloader for the chosen endpoint, with a version string prefixed by
        /// External_ whichever endpoint was picked.
        /// </summary>
        private static void AttemptDownloads()
        {
            string cdn = AssetDownloadManager.defaultCdnEndpoint;
            string serverVersion = string.Format("External_{0}", SetBuildVersion());

            mtgaGlobal.Output("Attemping Downloads using endpoint:" + cdn);

            // Disposing the previous attempt's downloader first leaves only one instance with
            // handlers attached.
            if (simpleBundleDownloader != null)
            {
                simpleBundleDownloader.Dispose();
                simpleBundleDownloader = null;
            }

            mtgaGlobal.Output("Starting SimpleAssetDownloader");
            simpleBundleDownloader = new SimpleAssetDownloader(cdn, serverVersion);
            // Handlers are attached before BeginSimpleDownload so events raised as soon as the
            // download begins reach them.
            simpleBundleDownloader.StartTimer += OnStartTimer;
            simpleBundleDownloader.EndTimer += OnEndTimer;
            simpleBundleDownloader.DownloadsContinued += OnDownloadProgress;
            simpleBundleDownloader.Completed += OnCompleted;
            simpleBundleDownloader.BeginSimpleDownload();
        }

        private static void OnStartTimer(string timerKey)
        {
            mtgaGlobal.Output("Timer: " + timerKey + " Start");
        }

        private static void OnEndTimer(string timerKey)
        {
            mtgaGlobal.Output("Timer: " + timerKey + " End");
        }

        /// <summary>
        /// The status line uses the update or asset format depending on the step and falls back to
        /// a fixed text in any other step; the counts are stored where BundlesComplete and
        /// BundleDownloadAttemptComplete read TotalBundles.
        /// </summary>
        private static void OnDownloadProgress(int current, int count)
        {
            mtgaGlobal.Output("Bundle " + current + " of " + count + " download started");
            string progressText = "Downloading Files...";

            if (mtgaGlobal.Step == LauncherStep.DownloadingUpdates)
                progressText = string.Format(MTGALoc.GetString("DownloadUpdateStatus"), current, count);

            if (mtgaGlobal.Step == LauncherStep.DownloadingAssets)
                progressText = string.Format(MTGALoc.GetString("DownloadAssetStatus"), current, count);

            mtgaGlobal.ui.UpdateStatusText(progressText);

            AssetDownloadManager.update_BundleCount(current, count);
        }

        public static void setErrorBundles(int NumErrored)
        {
            AssetDownloadManager.errorBundles = NumErrored;
        }

        /// <summary>
        /// Runs on the downloader's side; it only stops the file downloader and flags EndAttempt,
        /// leaving the retry-or-finish choice to the loop thread.
        /// </summary>
        private static void OnCompleted(AssetError assetError)
        {
            mtgaGlobal.Output("download Complete");
            FileDownloader.Instance.Quit();
            BundleDownloadStatus = "EndAttempt";
        }
        
        /// <summary>
        /// If StreamingAssets/AssetBundles/EndpointVersion.txt exists, its text becomes the
        /// version: dots turn into underscores and every character other than a letter, digit or
        /// underscore is dropped, so a file holding 1.2.3 and a newline gives 1_2_3. Otherwise the
        /// version comes from Utilities.GetSafeVersionString.
        /// </summary>
        private static string SetBuildVersion()
        {
            FileInfo internalEndpoint = new FileInfo(string.Format("{0}AssetBundles/EndpointVersion.txt", AssetDownloadManager.streamingAssetsPath));
            if (internalEndpoint.Exists)
            {
                string serverVersion = File.ReadAllText(internalEndpoint.FullName);
                serverVersion = serverVersion.Replace(".", "_");

                char[] arr = serverVersion.ToCharArray();

                arr = Array.FindAll(arr, (c => (char.IsLetterOrDigit(c) || c == '_')));
                return new string(arr);
            }

            return Utilities.GetSafeVersionString(AssetDownloadManager.version);
        }
    }
}
