/*
 * Collects session telemetry events and sends them through ClientMessageLogger, keeping all state
 * in static fields. InitBI sets the update flag and loads or creates a registry-stored user ID.
 * When mtgaGlobal.Admin is true it also sizes the download pool and starts CPU and RAM sampling.
 * Update is then polled and throttled to once per second: it takes samples, sends a ping each
 * minute for the first thirty minutes, and sends messages staged by an earlier run. Events from
 * AddBIEvent and the exit cause are sent together by SendBIEvents, which also stages copies tagged
 * "prevInst".
 */
using System;
using System.Diagnostics;
using System.Security;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Globalization;

namespace MTGALauncher {
	public static class BIManager {

		/// <summary>
		/// The literal string "null", not a null reference, marks an ID not yet known; UserID,
		/// SessionID and SendBIEvents all compare against it.
		/// </summary>
		private static string userID = "null";
		private static string sessionID = "null";
		/// <summary>
		/// Created lazily by AddBIEvent or AddBIExitCause. Keys are event names, so adding the same
		/// name twice makes JObject.Add throw, and that is only logged.
		/// </summary>
		private static JObject events = null;

	

		/// <summary>
		/// Time at which Update next runs its throttled body; InitBI sets it and each run moves it
		/// forward by updaterIntervalInMilliseconds.
		/// </summary>
		private static DateTime nextUpdateAt;
		private static DateTime NextPingMessage;
		/// <summary>
		/// Pings stop once this passes, thirty minutes after InitBI.
		/// </summary>
		private static DateTime pingCutoff;
		/// <summary>
		/// Gates sampling so samples are spaced CPUcheckFreqInSeconds apart even though Update runs
		/// every second.
		/// </summary>
		private static DateTime nextCPUCheck;


		private static int updaterIntervalInMilliseconds = 1000;

		private static PerformanceCounter cpuCounter;
		private static PerformanceCounter ramCounter;

		/// <summary>
		/// Running sums of samples that SendBIEvents divides by numChecks to report averages; for
		/// example, CPU samples of 20 and 40 over 2 checks give "30.00".
		/// </summary>
		private static float totalCPU = 0f;
		private static float totalRAM = 0f;
		private static int numChecks = 0;
		private static float CPUcheckFreqInSeconds = 5;
		/// <summary>
		/// Set when the performance counters can't be created, after which UpdateCPUCheck is never
		/// called.
		/// </summary>
		private static bool CPUCheckFailed = false;


		public static string UserID
		{
		    get
		    {
                //If this fails, we don't want to crash the launcher, so do this in a try/catch
                if (userID == "null")
		        {
		            // Failures are logged and the getter returns "null" again, so a later read
		            // retries the registry.
		            try
                    {
                        mtgaGlobal.Output("Try to retrieve/create UserID.");
		                FindOrCreateUserID();
                    }
		            catch (Exception e)
                    {
                        mtgaGlobal.Output("Hit error trying to create/retrieve userID.");
                        mtgaGlobal.Output(e.ToString());
		            }
		        }
		        return userID;
		    }
		}

		public static string SessionID
		{
		    get
		    {
		        if (sessionID == "null")
		        {
		            // Generated on first read and reused for every message sent in this process.
		            sessionID = System.Guid.NewGuid().ToString();
		        }
		        return sessionID;
		    }
		}

		/// <summary>
		/// Gates all of Update's work; only InitBI sets it.
		/// </summary>
		private static bool updateBI = false;
        public static bool UpdateBI { get { return updateBI; } }
		private static bool sentStagedMessages = false;
        public static bool SentStagedMessages { get { return sentStagedMessages; } }

        //Should be Called after we confirm there is a valid UserID and ClientVersion
        //Should only be called once.
        public static void InitBI()
		{
			// Set before the admin branch, so Update also runs for non-admins, for whom it only
			// sends staged messages.
			updateBI = true;
			FindOrCreateUserID();

			if(mtgaGlobal.Admin) //Only track BI for admins
			{
				NextPingMessage = DateTime.Now;
				nextCPUCheck = DateTime.Now;
				numChecks = 0;
				pingCutoff = DateTime.Now.AddMinutes(30);
				// Reading SessionID here forces its creation before the first ping.
				string sessid = SessionID;
				try
				{
					int cores = System.Environment.ProcessorCount;
					//Leave one core for other things if possible
					int maxDownloads = cores - 1;
					if (maxDownloads < 1) maxDownloads = 1; //if less than 2 cores, allow one download
					else if (maxDownloads > 4) maxDownloads = 4; //allow at most 4 downloads even with many cores
					// Examples of the clamp: 1 core gives 1, 3 cores give 2, and 8 cores give 4.
					AssetDownloadManager.MaxActiveDownloads = maxDownloads;
				}
				catch {
					mtgaGlobal.Output("Unable to get number of Cores");
				}

				try
				{
					cpuCounter = new PerformanceCounter ("Processor", "% Processor Time", "_Total");
					ramCounter = new PerformanceCounter ("Memory", "Available MBytes");
					// The first NextValue of a rate counter such as % Processor Time returns 0, so
					// this priming call makes later samples meaningful.
					cpuCounter.NextValue ();
					ramCounter.NextValue ();

					totalCPU = 0f;
					totalRAM = 0f;
				}
				catch
				{
					// If either counter fails no samples are taken, numChecks stays 0, and
					// SendBIEvents leaves out the performance message.
					CPUCheckFailed = true;
				}

			}

			// Scheduled for every user, not only admins.
			nextUpdateAt = DateTime.Now.AddMilliseconds (updaterIntervalInMilliseconds);
			sentStagedMessages = false;
		}

		//Should only be called a few seconds after Init
		//Always call this if you're going to call SendBIEvents.
		public static void Update(){

			if (updateBI) {
				if (DateTime.Now >= nextUpdateAt) {
					// Rescheduled from the current time rather than from the old target, so a late
					// call doesn't cause a run of catch-up updates.
					nextUpdateAt = DateTime.Now.AddMilliseconds (updaterIntervalInMilliseconds);
					if (mtgaGlobal.Admin) {
						
							if (!CPUCheckFailed) UpdateCPUCheck ();
							pingCheck ();
					}
				}
				// Staged messages are sent on the first Update after InitBI without waiting for
				// the interval; SendStagedMessages sets the flag, so this happens once.
				if (!SentStagedMessages)
					SendStagedMessages ();
			}
		}

		public static void AddBIEvent(string EventName)
		{
			if (events == null)
				events = new JObject ();

			try{
				// The "o" format writes a round-trip ISO 8601 UTC timestamp.
				events.Add (EventName, DateTime.UtcNow.ToString("o"));
			}catch(Exception e){
				mtgaGlobal.Output ("Failed to record event:" + EventName);
				mtgaGlobal.Output(e.ToString());
			}
		}

		public static void AddBIExitCause(string ExitCauseName)
		{
			if(events == null)
				events = new JObject();

			try{
				// These keys are fixed, so a second exit cause in one session throws on Add and is
				// logged, and the first cause is kept.
				events.Add ("ExCa", ExitCauseName);
				events.Add ("ExTi", DateTime.UtcNow.ToString("o"));
			}catch(Exception e){
				mtgaGlobal.Output ("Failed to record exit cause:" + ExitCauseName);
				mtgaGlobal.Output (e.ToString());
			}
		}
			
		private static void FindOrCreateUserID()
		{
			// Wow6432Node is the 32-bit registry view on 64-bit Windows; an ID stored under this
			// key carries over to later runs.
			string key = @"Software\Wow6432Node\AlvoVia";

			mtgaGlobal.Output ("Retrieving userID");

			try
			{
				// The key is opened read-only first, which needs no write access to HKLM. A
				// missing key or value falls through to the creation step.
				using (var myKey = Registry.LocalMachine.OpenSubKey(key, RegistryKeyPermissionCheck.ReadSubTree))
				{
					if (myKey != null)	//Does the key exist?
					{
						var value = myKey.GetValue("userID");

						if (value != null) //Does the value exist?
						{
							userID = value as string;
							mtgaGlobal.Output("Setting userID with read to:" + userID);
							return;
						}
					}
				}

			}
			catch (Exception e)
			{
				mtgaGlobal.Output("Encountered the following error while attempting to retrieve userID: " + e.ToString());
			}

			// Reached only when the read failed or found nothing, because a found value returns
			// early.
			if (userID == "null")
			{
				mtgaGlobal.Output("Creating userID");
				try
				{
					// Writing under HKLM usually needs elevated rights. Any exception is logged
					// and userID stays "null", which makes SendBIEvents send nothing.
					using (var myKey = Registry.LocalMachine.OpenSubKey(key, RegistryKeyPermissionCheck.ReadWriteSubTree))
					{
						if (myKey != null)//Key Existed, value did not. Create value, set, close.
						{
							userID = System.Guid.NewGuid().ToString();
							myKey.SetValue("userID", userID);
							myKey.Close();

							mtgaGlobal.Output("Key Existed, value did not. Created and setting new userID: " + userID);
						}
						else //Key did not exist. Create key and value, set, close
						{
							// Both branches generate a new GUID; they differ only in whether the
							// key must be created first.
							userID = System.Guid.NewGuid().ToString();
							var myNewKey = Registry.LocalMachine.CreateSubKey(key, RegistryKeyPermissionCheck.ReadWriteSubTree);
							myNewKey.SetValue("userID", userID);
							myNewKey.Close();
							mtgaGlobal.Output("Key did not exist, created it and value, and setting new userID: " + userID);
						}
					}
				}
				catch (Exception e)
				{
					mtgaGlobal.Output("Encountered the following error while attempting to create userID: " + e.ToString());
				}
			}
		}

		private static void pingCheck() 
		{
			// Pings go only within the first thirty minutes after InitBI, and at most once a
			// minute.
			if (DateTime.Now < pingCutoff) {
				//Ping Check
				if (DateTime.Now >= NextPingMessage) {
					NextPingMessage = DateTime.Now.AddMinutes (1);

					// ClientMessageLogger.BItype is shared, so it is reset from
					// mtgaGlobal.UpgradeType before every send.
					setBIType ();

					string currentTime = mtgaGlobal.GetUTCTime ();
					JObject mandates = new JObject ();

					mandates.Add ("sessID", SessionID);
					mandates.Add ("ping", currentTime);

					ClientMessageLogger.SendMessage (ClientMessageLogger.LogLevel.Info, ClientMessageLogger.BItype, mandates);
				}
			}
		}

		private static void UpdateCPUCheck()
		{

			try{
				// Exceptions from the counters are swallowed, so one bad sample doesn't stop later
				// ones.
				if (DateTime.Now >= nextCPUCheck) {
					nextCPUCheck = DateTime.Now.AddSeconds (CPUcheckFreqInSeconds);
					totalCPU += cpuCounter.NextValue ();
					totalRAM += ramCounter.NextValue ();
					numChecks++;
				}
			}
			catch
			{}
		}

		private static void setBIType()
		{
			// Major and Patch both map to UpgradeData, and any UpgradeType not listed falls
			// through to InstallData.
			if (mtgaGlobal.UpgradeType == UpgradeType.Major || mtgaGlobal.UpgradeType == UpgradeType.Patch)
				ClientMessageLogger.BItype = ClientMessageLogger.MessageType.UpgradeData;
			else if (mtgaGlobal.UpgradeType == UpgradeType.Fresh)
				ClientMessageLogger.BItype = ClientMessageLogger.MessageType.ReinstallData;
			else if (mtgaGlobal.UpgradeType == UpgradeType.NPE)
				ClientMessageLogger.BItype = ClientMessageLogger.MessageType.NPEInstallData;
			else
				ClientMessageLogger.BItype = ClientMessageLogger.MessageType.InstallData;
		}

		public static void SendBIEvents(string ExitCause)
		{
			try{
				setBIType();

				// Adds ExCa and ExTi to the same events object, so the exit cause travels in the
				// first message.
				AddBIExitCause (ExitCause);

				// Reading UserID may try the registry again; if it still yields "null", nothing is
				// sent or staged.
				if (UserID != "null") {
					List<JObject> mandates = new List<JObject> ();

					mandates.Add (events);

					string language = CultureInfo.CurrentCulture.EnglishName;
					// Takes the text inside the outer parentheses, e.g. "English (United States)"
					// gives "United States". A neutral culture such as "English" gives no country.
					string countryName = language.IndexOf('(') < 0 ? "" : language.Substring (language.IndexOf('(') + 1, language.LastIndexOf(')') - language.IndexOf('(') - 1);

					string versionPatch = mtgaGlobal.clientVersion.ToString ();
					string launcherPatch = mtgaGlobal.launcherVersion.ToString ();
					string totalBundles = AssetDownloadManager.highestTotalBundles.ToString ();
					string bundleErrors = AssetDownloadManager.errorBundles.ToString ();
					
					mandates.Add (new JObject{
						{"sessID", SessionID},
						{"TotBun", totalBundles},
						{"ErrBun", bundleErrors},
						{"Ver", versionPatch},
						{"lauVer", launcherPatch},
						{"Country", countryName},
						{"Lang",  language}				
					});

					//Check to see if we should send the CPU performance data with this message 
					if (numChecks > 0) {
						string avgCPUs, avgRams;
						if (!CPUCheckFailed) {
							avgCPUs = (totalCPU / numChecks).ToString ("0.00");
							avgRams = (totalRAM / numChecks).ToString ("0.00");
						} else {
							avgCPUs = "CPUCheckFailed";
							avgRams = "RAMCheckFailed";
						}
						string coresfound;
						try {
							coresfound = Environment.ProcessorCount.ToString ();
						} catch {
							coresfound = "UnableToGetCores";
						}

						string avgSpeed = AssetDownloadManager.averageSpeed.ToString ("0.00");

						mandates.Add (new JObject {
							{ "sessID", SessionID },
							{ "avCPU_Perc", avgCPUs },
							{ "avRAM_MB", avgRams },
							{ "cpuCores", coresfound },
							{ "avDL_BytePerSec", avgSpeed }
						});
					}
					for (int i = 0; i < mandates.Count; i++) {
						ClientMessageLogger.SendMessage (ClientMessageLogger.LogLevel.Info, ClientMessageLogger.BItype, mandates [i]);
						//stage messages for next session
						JObject temp = new JObject (mandates [i]);
						temp.Add ("prevInst", "True");
						ClientMessageLogger.StageMessage (temp);
					}
				}
			}catch(Exception e)
			{
				mtgaGlobal.Output ("We failed to send BIEvents!");
				mtgaGlobal.Output (e.ToString ());
			}
				
		}

		public static void SendLaunchGameBI()
		{
			// Unlike pings, this has no admin check or cutoff and is sent whenever it is called.
			setBIType ();

			string currentTime = mtgaGlobal.GetUTCTime();

			JObject launchMTGA = new JObject();

			launchMTGA.Add("LauVer", mtgaGlobal.launcherVersion.ToString());
			launchMTGA.Add("Ver", mtgaGlobal.clientVersion.ToString());
			launchMTGA.Add("sessID", SessionID);
			launchMTGA.Add("LaunchMTGA", currentTime);

			ClientMessageLogger.SendMessage(ClientMessageLogger.LogLevel.Info, ClientMessageLogger.BItype, launchMTGA);
		}

		public static void SendStagedMessages()
		{
			// Set before retrieval, so staged messages are fetched only once even when retrieval
			// returns null or throws.
			sentStagedMessages = true;
			List<JObject> messages = ClientMessageLogger.RetrieveStagedMessages ();
			if (messages != null) {
				if (messages.Count > 0) {
					// BItype is set only when there is something to send.
					setBIType ();
					for (int i = 0; i < messages.Count; i++) {
						ClientMessageLogger.SendMessage (ClientMessageLogger.LogLevel.Info, ClientMessageLogger.BItype, messages [i]);
					}
				}
			}
		}


	}
}
