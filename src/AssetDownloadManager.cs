/*
 * Holds static download settings and progress state for bundle downloads, and turns byte counts
 * into progress-bar, status text and speed figures. bundleSizes holds each bundle's full size and
 * bundleProgress its bytes so far. outputProgress sums the progress map at most every 100 ms and,
 * when the sum has changed, UpdateStatus computes the fraction of TotalLength, the average speed
 * since downloadStarted and a formatted label. downloadStarted has to run before progress is
 * reported so the speed has a start time, and downloadComplete clears the maps and totals for the
 * next download.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MTGALauncher
{
    public class AssetDownloadManager
    {
        public static readonly string ExternalCdnEndpoint = "https://assets.launcher.example";
        public static readonly string InternalCdnEndpoint = "https://assets-int.launcher.example";

        public static int MaxActiveDownloads = 3;

        private static int maxBundlePriority = 999;
        /// <summary>
        /// Setting the limit is logged before it is stored.
        /// </summary>
        public static int MaxBundlePriority { get => maxBundlePriority; set { mtgaGlobal.Output("Setting Max Bundle Priority to: " + value); maxBundlePriority = value; } }
        
        public static string defaultCdnEndpoint;
        public static string version;

        public static string platform = "Windows";

        /// <summary>
        /// Built by plain concatenation, so mtgaGlobal.AppDir has to end with a path separator for
        /// these paths to land inside the app folder.
        /// </summary>
        public static string streamingAssetsPath { get { return mtgaGlobal.AppDir+"MTGA_Data/StreamingAssets/"; } }
        public static string dataPath { get { return mtgaGlobal.AppDir+"MTGA_Data/"; } }

        public static ulong totalLength = 0;
        private static string totalLengthString = "";

        /// <summary>
        /// Setting the total also caches its formatted label, so UpdateStatus does not reformat it
        /// on every report.
        /// </summary>
        public static ulong TotalLength { get { return totalLength; }set { totalLength = value; totalLengthString = getBestByteLabel(totalLength); } }

        private static string currLengthString = "";
        public static ulong activeDownloadLength = 0;
        public static ulong downloadedLength = 0;
        

        //Tracking Individual Bundle Progress
        private static readonly String[] byteLabels = new String[] { "B", "KB", "MB", "GB", "TB" };
        private static DateTime downloadStart;
        public static double averageSpeed = 0;
        private static ulong secondsETA = 0;
        public static int highestTotalBundles = 0;
        private static ulong lastTotalProgress = 0;
        /// <summary>
        /// Both maps are keyed by bundle name, one holding the full size in bytes and the other the
        /// bytes received so far; both are cleared before each attempt and by downloadComplete.
        /// </summary>
        public static Dictionary<string, ulong> bundleSizes = new Dictionary<string, ulong>();
        public static Dictionary<string, ulong> bundleProgress = new Dictionary<string, ulong>();
        private static int bundlesDownloaded = 0;
        public static int bundlesInProgress = 0;
        private static int lastBundleInProgress = 0;
        private static int totalBundles = 0;
        private static bool startBundles = false;
        public static int errorBundles = 0;

        public static int TotalBundles { get { return totalBundles; } }
        public static bool StartBundles { get { return startBundles; } }

        /// <summary>
        /// Interval in milliseconds between progress reports.
        /// </summary>
        private static float MaxUpdateSpeed = 100; //update every 100ms
        public static DateTime NextUpdateAt = DateTime.Now;
        
        public static void StartBundleDownloads()
        {
            startBundles = true;
        }
        
        public static void outputProgress()
        {
            try
            {
                // A report is made only once NextUpdateAt has passed, and the next one is pushed
                // 100 ms later; setting NextUpdateAt to now makes the next call report at once.
                if (DateTime.Now >= NextUpdateAt)
                {
                    NextUpdateAt = DateTime.Now.AddMilliseconds(MaxUpdateSpeed);
                    ulong TempTotal = 0;

                    // Sums a list copy of the per-bundle byte counts.
                    foreach (ulong progress in bundleProgress.Values.ToList())
                    {
                        TempTotal += progress;
                    }

                    // An unchanged total skips the UI refresh entirely.
                    if (TempTotal == lastTotalProgress)
                        return;

                    lastTotalProgress = TempTotal;

                    UpdateStatus(TempTotal);
                }
            }
            catch(Exception e)
            {
                // Any failure while summing or updating is logged and that report is skipped.
                mtgaGlobal.Output(e.ToString());
            }
        }

        /// <summary>
        /// Fraction and text come from totalProgress against totalLength: 52,428,800 of 104,857,600
        /// bytes gives 0.5 and the text 50 MB / 100 MB followed by the speed. The bar and text are
        /// left untouched for a zero total, which is what downloadStarted passes.
        /// </summary>
        public static void UpdateStatus(ulong totalProgress)
        {
            updateSpeed(totalProgress);

            string currAmount = getBestByteLabel(totalProgress);
            float floatProgress = totalProgress / (float)totalLength;
            String progressText = currAmount + " / " + totalLengthString + " ( " + getSpeedString() + " )";
            mtgaGlobal.Output( totalProgress+"/"+ totalLength + "    (" + floatProgress + ")");

            if (totalProgress != 0)
            {
                mtgaGlobal.ui.UpdateProgressBar(floatProgress);
                mtgaGlobal.ui.UpdateProgressText(progressText);
            }
        }

        /// <summary>
        /// name must already be a key in bundleProgress, because the dictionary indexer read throws
        /// for a missing key.
        /// </summary>
        public static void update_activeDownloadLength(string name, ulong bytes)
        {                      
            if (bundleProgress[name] != bytes)
            {
                bundleProgress[name] = bytes;
            }
        }

        /// <summary>
        /// Marks a bundle as finished by adding its full size to downloadedLength and setting its
        /// progress to that size, so the summed progress counts it completely; an unknown name is
        /// only logged.
        /// </summary>
        public static void update_downloadedLength(string name)
        {           
            if (bundleSizes.ContainsKey(name))
            {
                downloadedLength += bundleSizes[name];
                bundleProgress[name] = bundleSizes[name];
            }
            else
            {
                mtgaGlobal.Output("Attempting to update non-existant bundle:" + name);
            }           
        }

        public static void update_BundleCount(int currBundles, int totBundles)
        {   
            bundlesDownloaded = currBundles;
            totalBundles = totBundles;
        }
        
        /// <summary>
        /// Resets speed timing and the in-progress count; the start time set here is what
        /// updateSpeed measures from.
        /// </summary>
        public static void downloadStarted()
        {
            averageSpeed = 0;
            downloadStart = DateTime.Now;
            secondsETA = 0;
            bundlesInProgress = 0;            

            UpdateStatus(0);
        }

        public static void downloadComplete()
        {
            mtgaGlobal.Output("Clearing Bundle Progress and Values");
            bundleProgress.Clear();
            bundleSizes.Clear();
            TotalLength = 0;
            lastTotalProgress = 0;
            mtgaGlobal.ui.UpdateProgressText("");

            update_BundleCount(0, 0);
        }
        
        /// <summary>
        /// Average speed is bytes so far divided by seconds since downloadStarted, and the ETA is
        /// remaining bytes divided by that speed: 50 MB after 10 s is 5 MB/s, and with 50 MB
        /// remaining that gives 10 s.
        /// </summary>
        private static void updateSpeed(ulong totalProgress)
        {
            DateTime lastTime = DateTime.Now;            
            double ElapsedSeconds = (lastTime - downloadStart).TotalSeconds;            
            averageSpeed = totalProgress / ElapsedSeconds;

            ulong RemainingBytes = totalLength - totalProgress;
            secondsETA = (ulong)(RemainingBytes / averageSpeed);
        }

        /// <summary>
        /// Uses MB/s above 1,048,576 bytes per second, KB/s above 1,024 and B/s otherwise, rounded
        /// to two decimals; 2,621,440 B/s shows as 2.5 MB/s.
        /// </summary>
        private static string getSpeedString()
        {                       
            string returnString = "";

            if (averageSpeed > 1024 * 1024)
            {
                double MBS = Math.Round(averageSpeed / (1024 * 1024), 2);
                returnString = MBS + " MB/s";
            }
            else if (averageSpeed > 1024)
            {
                double KBS = Math.Round(averageSpeed / 1024, 2);
                returnString = KBS + " KB/s";
            }
            else
            {
                double BS = Math.Round(averageSpeed, 2);
                returnString = BS + " B/s";
            }         

            return returnString;
        }

        private static string getETAString()
        {
            String returnStr = "";
            if (secondsETA > 3600)
            {
                returnStr = "" + secondsETA / 3600;
                if (secondsETA / 3600 > 1)
                    returnStr += " hours";
                else
                    returnStr += " hour";

                ulong secondsLeft = secondsETA % 3600;

                if (secondsLeft > 60)
                {
                    returnStr += " " + secondsLeft / 60;
                    if (secondsLeft / 60 > 1)
                        returnStr += " mins";
                    else
                        returnStr += " min";

                    secondsLeft = secondsLeft % 60;
                    returnStr += " " + secondsLeft + " secs";
                }
                else
                {
                    returnStr += " " + secondsLeft + " secs";
                }
            }
            else if (secondsETA > 60)
            {
                returnStr += " " + secondsETA / 60;
                if (secondsETA / 60 > 1)
                    returnStr += " mins";
                else
                    returnStr += " min";

                ulong secondsLeft = secondsETA % 60;

                returnStr += " " + secondsLeft + " secs";
            }
            else
            {
                returnStr += " " + secondsETA + " secs";
            }

            return returnStr;
        }

        /// <summary>
        /// Picks the largest unit, from TB down to KB, that the value strictly exceeds, and bytes
        /// otherwise: 1,572,864 exceeds 1024^2 and gives 1.5 MB, while exactly 1,024 is not above
        /// 1024 and stays 1024 B.
        /// </summary>
        private static string getBestByteLabel(ulong bytes)
        {
            for (int i = byteLabels.Length - 1; i > 0; --i)
            {
                double bestDivider = Math.Pow(1024.0, i);
                if (bytes > bestDivider)
                {
                    return bytesToString(bytes, i);
                }
            }
            return bytesToString(bytes, 0);
        }

        private static string bytesToString(ulong bytes, int Label)
        {
            double divider = Math.Pow(1024.0, Label);
            return Math.Round((bytes / divider), 2) + " " + byteLabels[Label];
        }
    }
}
