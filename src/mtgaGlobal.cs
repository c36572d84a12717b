/*
 * Holds the launcher's shared state and drives its run through a fixed sequence of stages.
 * NextStep advances an index into the stage array and starts the matching UI work, while
 * InvokeFatalError flags an error from any thread and hands reporting to the UI dispatcher. Flavor
 * and AppDir are resolved lazily on first read, Flavor from a launcherVersion file and AppDir from
 * the registry or the working directory. Output appends timestamped lines to an install log,
 * clearing the old log once per run when elevated. Start-menu shortcut cleanup may relaunch
 * elevated, setting the close flag that NextStep checks before continuing.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using System.Security.Principal;
using System.Windows;
using System.IO;
using System.Diagnostics;
using System.Reflection;

namespace MTGALauncher
{
    public static class mtgaGlobal
    {
        public static int FileCount = 0;
        public static UpgradeType UpgradeType;
        private static string flavor = "";
        private static string appDir = "";
        public static readonly string logFolder = AppDir + "MTGALauncher\\Logs\\";
        private static readonly string logPath = logFolder + "\\MTGAInstall.log";
        /// <summary>
        /// Set once InitLog has run, so an earlier run's log is cleared only at the first elevated
        /// Output of this process.
        /// </summary>
        private static bool logInitDone = false;
        public static bool needNewLauncher = false;

        public static Version clientVersion;
        public static Version launcherVersion;

        /// <summary>
        /// Index into steps; starts at zero, LauncherStart, and only NextStep advances it.
        /// </summary>
        static private int currStep = 0;
        /// <summary>
        /// The stages in run order. NextStep dispatches on the entry at currStep, and LauncherStart
        /// has no handler of its own.
        /// </summary>
        static readonly LauncherStep[] steps = {     LauncherStep.LauncherStart,
                                          LauncherStep.CheckingVersion,
                                          LauncherStep.DownloadingUpdates,
                                          LauncherStep.InstallingUpdates,
                                          LauncherStep.DownloadingAssets };
        
        public static Launcher ui;

        public static string Flavor
        {
            get
            {
                // An empty field means detection gave no value, so if no launcherVersion file
                // yields a flavor, detection and its log line repeat on each read.
                if (flavor == "")
                {
                    DetermineFlavor();
                    Output("Flavor Determined to be " + flavor);
                }
                return flavor;
            }
        }

        public static string AppDir
        {
            get
            {
                // Detection runs while the field is empty; DetermineAppDir falls back to the
                // working directory's parent and raises a fatal error if that also fails.
                if (appDir == "")
                {
                    DetermineAppDir();
                    Output("AppDir Determined to be " + appDir);
                }
                return appDir;
            }
        }

        static bool launchingGame = false;

        public static bool LaunchingGame
        {
            get { return launchingGame; } 
        }

        static bool errored = false;

        public static bool Errored
        {
            get { return errored; }
        }

        private static bool closeConfirmed = false;

        public static bool CloseConfirmed
        {
            get { return closeConfirmed; }
        }

        public static bool startedVersionCheck = false;

        public static LauncherStep Step
        {
            get
            {
                // Shares currStep with NextStep, so error handling reports the stage that was
                // active when the failure happened.
                return steps[currStep];
            }
        }

        static bool adminChecked = false;
        static bool admin = false;

        public static bool Admin
        {
            get
            {
                // The role check runs once; later reads return the cached result.
                if (!adminChecked)
                {
                    WindowsIdentity identity = WindowsIdentity.GetCurrent();
                    WindowsPrincipal principal = new WindowsPrincipal(identity);
                    admin = principal.IsInRole(WindowsBuiltInRole.Administrator);
                    // supposedly this isn't good practice because it doesn't check the group policy. but there didn't seem to be a better option
                    adminChecked = true;
                }
                return admin;
            }
        }

        public static void Output(string newMessage)
        {
            // don't have these take the extra precaution of super trying/catching. it should work on admin, if it fails they are outside admin any ways
            try
            {
                // Clearing the old log and creating the log folder happen only in an elevated
                // process; otherwise the append below is still tried.
                if (Admin == true)
                {
                    if (logInitDone == false)
                    {
                        InitLog();
                        logInitDone = true;
                    }
                    FileInfo logPathInfo = new FileInfo(logPath);
                    logPathInfo.Directory.Create();
                }
            }
            catch
            {
                // ignore here
            }

            try {
                // If the append throws, Debug.WriteLine is skipped too because it shares this try
                // block.
                using (StreamWriter w = File.AppendText(logPath))
                {
                    // Each line is prefixed with the UTC round-trip timestamp from GetUTCTime and
                    // a " : " separator.
                    string toLogMessage = GetUTCTime() + " : " + newMessage;
                    w.WriteLine(toLogMessage);
                }
                Debug.WriteLine(newMessage);
            }
            catch
            {
                // ignore here
            }
        }

        /// <summary>
        /// Moves one stage forward and starts that stage's work on the UI object; any exception
        /// from the starters becomes a fatal error. The first call, made at LauncherStart, begins
        /// the version check.
        /// </summary>
        public static void NextStep()
        {
            // If theres an error, sit and wait for the notification InvokeFatalError to stop everything
            while (errored == true)
            {
                // Just sit here till it times out
            }
            currStep++;

            try
            {
                Output("Moving to Stage:" + steps[currStep]);
                if (steps[currStep] == LauncherStep.CheckingVersion)
                {
                    SpecialMTGALiveStartMenuDelete();
                    // SpecialMTGALiveStartMenuDelete may relaunch elevated and close this
                    // instance, which sets closeConfirmed; returning here keeps the stage from
                    // starting in a process that is shutting down.
                    if (closeConfirmed) return;
                    BIManager.AddBIEvent("verChk");
                    ui.StartCheckingVersion();
                }
                else if (steps[currStep] == LauncherStep.DownloadingUpdates)
                {
                    BIManager.AddBIEvent("dwnUpd");
                    ui.DownloadUpdates();
                }
                else if (steps[currStep] == LauncherStep.InstallingUpdates)
                {
                    BIManager.AddBIEvent("insUpd");
                    ui.StartInstallThread();
                }
                else if (steps[currStep] == LauncherStep.DownloadingAssets)
                {
                    SpecialMTGALiveStartMenuDelete();
                    // Same shortcut check and early return as before the version check.
                    if (closeConfirmed) return;
                    BIManager.AddBIEvent("dwnBun");
                    ui.StartDownloadingAssets();
                }
            }
            catch (Exception ex)
            {
                InvokeFatalError(ex);
            }
        }

        /// <summary>
        /// Callable from any thread: it sets errored, which NextStep waits on, and queues
        /// FatalErrorMainThread on the UI dispatcher because that method changes window controls.
        /// With no UI, only the flag is set and nothing is logged.
        /// </summary>
        public static void InvokeFatalError(Exception ex)
        {
            //Only flag this if its first fallout will happen
            errored = true;
            if (ui != null)
                ui.StatusText.Dispatcher.BeginInvoke(new Action(() => { FatalErrorMainThread(ex); }));
        }

        private static void FatalErrorMainThread(Exception ex)
        {
            Output("A Fatal error has occured during step:" + steps[currStep]);
            Output(ex.ToString());
            // Matches by type name, so MSIRunningException, including the one HandleTilde raises,
            // gets the taller error layout and sends no fatal-error BI event.
            if (ex.GetType().Name == "MSIRunningException")
            {
                if (ui != null)
                {
                    Output("This is a MSIEXEC Error");
                    ui.SupportText1.Text = MTGALoc.GetString("MSIEXECErrorMessage");
                    ui.CustomServiceLink.NavigateUri = new Uri(MTGALoc.GetString("CustomServiceURL"));
                    ui.CustomServiceLinkText.Text= MTGALoc.GetString("CustomServiceURL");
                    ui.Width = MSIErrorWidth;
                    ui.Height = MSIErrorHeight;
                    ui.ShowErrorStack();
                }
            }
            else
            {
                // A failure while downloading assets starts the game instead of showing an error;
                // LaunchGame also closes the launcher by default.
                if (Step == LauncherStep.DownloadingAssets)
                {
                    LaunchGame();
                }
                else
                {
                    if (ui != null)
                    {
                        Output("This is a Generic Fatal Error");
                        ui.SupportText1.Text = MTGALoc.GetString("FatalErrorMessage");
                        ui.CustomServiceLink.NavigateUri = new Uri(MTGALoc.GetString("CustomServiceURL"));
                        ui.CustomServiceLinkText.Text = MTGALoc.GetString("CustomServiceURL");
                        ui.Width = FEWidth;
                        ui.Height = FEHeight;
                        ui.ShowErrorStack();
                    }
                }
                // Sent for every non-MSI error, whether the game was launched or the error panel
                // shown.
                BIManager.SendBIEvents("FatalError");
            }
        }

        public static void CloseMTGALauncher()
        {
            // Without a UI there is no dispatcher, so nothing is flagged or shut down. BeginInvoke
            // only queues the shutdown, so this returns before the application exits.
            if (ui != null)
            {
                closeConfirmed = true;
                ui.StatusText.Dispatcher.BeginInvoke(new Action(() => { Application.Current.Shutdown(); }));
            }
        }

        public static string GetUTCTime()
        {
            // Round-trip "o" format of the UTC time, ISO 8601 with a trailing Z.
            return DateTime.Now.ToUniversalTime().ToString("o");
        }

        /// <summary>
        /// Window sizes for the generic fatal-error layout and the taller MSI error layout.
        /// </summary>
        const int FEWidth = 460;
        const int FEHeight = 275;
        const int MSIErrorWidth = 460;
        const int MSIErrorHeight = 400;

        /// <summary>
        /// Makes at most 10 attempts 100 ms apart, about one second in all. If the log still exists
        /// after that, Output appends to it. A delete that throws is tried again on the next pass.
        /// </summary>
        private static void InitLog()
        {
            // You have to wait for the previous process to close if you just shut down
            // So this whiles way waits for previous process to die, then to clean up the log.

            int currTries = 0;
            int maxTries = 10;

            // Existence is rechecked each pass, so the loop ends as soon as a delete succeeds or
            // the file is gone.
            while (new FileInfo(logPath).Exists && currTries < maxTries)
            {
                try
                {
                    File.Delete(logPath);
                }
                catch
                {
                    //still held by the previous process
                }
                currTries++;
                System.Threading.Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Starts a new elevated copy of this executable, then closes this instance whether or not
        /// the start worked.
        /// </summary>
        public static void RelaunchAsAdmin()
        {
            string location = Assembly.GetEntryAssembly().Location;
            try
            {
                ProcessStartInfo procStartInfo = new ProcessStartInfo(location);
                procStartInfo.UseShellExecute = true;
                // The runas verb with shell execute asks Windows for elevation; if the user
                // declines the prompt, Process.Start throws and a fatal error is raised before
                // closing.
                procStartInfo.Verb = "runas";
                Process.Start(procStartInfo);
            }
            catch (Exception ex)
            {
                InvokeFatalError(ex);
            }
            CloseMTGALauncher();
        }

        public static void LaunchGame(bool CloseLauncher = true)
        {
            // Set before the start attempt, so LaunchingGame reads true even when the executable
            // is missing.
            launchingGame = true;
            if (AppDir != "")
            {
                // AppDir is joined without adding a separator; the working-directory fallback in
                // DetermineAppDir ends with one.
                string exe = AppDir + "MTGA.exe";
                if (File.Exists(exe))
                {
                    Process.Start(exe);
                }
                else
                {
                    Output("ERROR! MTGA.exe not found at:" + exe);
                }
            }
            else
            {
                Output("ERROR! AppDir not set!");
            }
            // The launch BI event is sent even when nothing was started.
            BIManager.SendLaunchGameBI();
            if (CloseLauncher) CloseMTGALauncher();
        }

        private static void DetermineFlavor()
        {
            // First looks for the version file in the launcher folder under the working directory.
            string partialFilePath = System.Environment.CurrentDirectory + "\\MTGALauncher\\launcherVersion";
            try
            {
                if (File.Exists(partialFilePath))
                {
                    LauncherVersionFile lvf = LauncherVersionFile.Parse(File.ReadAllText(partialFilePath));
                    if(lvf != null)
                        flavor = lvf.Flavor;
                }
                else
                {
                    Output("Local launcher version file didn't exist:" + partialFilePath);
                }

                // Then searches the whole working-directory tree; the first match, in the order
                // GetFiles returns, overrides any flavor read above. A file for which Parse
                // returns null leaves flavor unchanged.
                string[] lFilePath = Directory.GetFiles(System.Environment.CurrentDirectory, "launcherVersion", System.IO.SearchOption.AllDirectories);
                if (lFilePath.Length > 0)
                {
                    if (File.Exists(lFilePath[0]))
                    {
                        LauncherVersionFile lvf = LauncherVersionFile.Parse(File.ReadAllText(lFilePath[0]));
                        if (lvf != null)
                            flavor = lvf.Flavor;
                    }
                }

                
            }
            catch (Exception ex)
            {
                // Any read, search or parse exception ends detection; a flavor already set from
                // the first file is kept.
                Output("Failed to get flavor from local launcherVersion file:" + partialFilePath);
                Output("Exception:" + ex.ToString());
            }
        }

        private static void DetermineAppDir()
        {
            Output("Trying to Getting AppDir");

            appDir = "";
            // try and get it from registry
            string appFlavor = "MTGArena"+Flavor;
            if (Flavor == "Live")
                appFlavor = "MTGArena";
            try
            {
                // Read from the Wow6432Node branch of HKLM with read-only rights; a missing key or
                // missing Path value leaves appDir empty for the fallback.
                string regVal = "Software\\Wow6432Node\\Wizards of the Coast\\" + appFlavor;
                Output("Checking Registry for AppDir at:" + regVal);
                using(RegistryKey registKey = Registry.LocalMachine.OpenSubKey(regVal, RegistryKeyPermissionCheck.ReadSubTree))
                {
                    if (registKey != null)
                    {
                        var pathValue = registKey.GetValue("Path");
                        if (pathValue != null)
                        {
                            appDir = pathValue as string;
                            Output("AppDir Was in Registry:"+appDir);
                        }
                    }
                }

                if (appDir == "")
                {
                    Output("Unable to get AppDir from Registry");
                }
            }
            catch
            {
                //ignored
            }

            try
            {
                if (appDir == "")
                {
                    // it is assumed he launcher folder is always at: FullGameDir\MTGALauncher\ if we can't get it from the key just go with this
                    appDir = Directory.GetParent(System.Environment.CurrentDirectory).FullName + "\\";
                    Output("Setting AppDir To: " + appDir);
                }
            }
            catch
            {
                //ignored
            }

            // Neither source gave a directory, so the run is stopped with a plain exception
            // through the fatal-error path.
            if(appDir == "")
            {
                Exception ex = new Exception();
                InvokeFatalError(ex);
            }
        }

        /// <summary>
        /// Handles a leftover shortcut in the per-user and then the all-users Start menu folders.
        /// When the target shortcut already exists the old one is deleted; otherwise it is moved,
        /// but only when elevated.
        /// </summary>
        public static void SpecialMTGALiveStartMenuDelete()
        {
            Output("In Special ShortCut Check");
            // this removes the following links:
            // START menu\\programs\\MTGArena\MTGArena Live.link - in this case the links are stored in C\Users\USERNAME\AppData\Roaming
            // ALL USER VERSION: C:\ProgramData\Microsoft\Windows\Start Menu\Programs

            // this extra cleanup code helps clean up machines that may still have this lingering file.
            try
            {
                FileInfo fi = new FileInfo(Environment.GetFolderPath(System.Environment.SpecialFolder.Programs) + "\\MTG Arena\\MTG Arena Live.lnk");
                if (fi.Exists)
                {
                    Output("BadLink1 Exists");
                    FileInfo newFi = new FileInfo(Environment.GetFolderPath(System.Environment.SpecialFolder.Programs) + "\\MTG Arena\\MTG Arena.lnk");
                    if (newFi.Exists)
                    {
                        Output("Deleting BadLink1");
                        fi.Delete();
                    }
                    else
                    {
                        Output("Renaming BadLink1");
                        if (Admin)
                        {
                            File.Move(fi.FullName, newFi.FullName);
                        }
                        else
                        {
                            // Without rights it relaunches elevated and closes; returning skips
                            // the all-users check in this closing instance.
                            RelaunchAsAdmin();
                            return;
                        }
                    }
                }
            }
            catch
            {
                //ignored
            }
            try
            {
                // The all-users folder gets the same rename-or-delete handling; each block has its
                // own catch, so an exception in the first does not skip this one.
                FileInfo fi = new FileInfo(Environment.GetFolderPath(System.Environment.SpecialFolder.CommonPrograms) + "\\MTG Arena\\MTG Arena Live.lnk");
                if (fi.Exists)
                {
                    Output("Badlink2 exists");
                    FileInfo newFi = new FileInfo(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms) + "\\MTG Arena\\MTG Arena.lnk");
                    if (newFi.Exists)
                    {
                        Output("Deleting BadLink1");
                        fi.Delete();
                    }
                    else
                    {
                        Output("Renaming BadLink2");
                        if (Admin)
                        {
                            File.Move(fi.FullName, newFi.FullName);
                        }
                        else
                        {
                            RelaunchAsAdmin();
                        }
                    }
                }
            }
            catch
            {
                //ignored
            }
        }
    }

    class MSIRunningException : Exception
    {
        public MSIRunningException() { }
    }

    public class InstallerFile
    {
        public string URL;
        public string path;
        public string filename;
    }
}
