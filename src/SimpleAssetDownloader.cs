/*
 * Downloads asset bundles from a CDN. It fetches a list of manifest hashes, then reuses or
 * downloads each manifest file. It then checks the first manifest, the primary, against a local
 * record of downloaded files to decide what to delete and what to fetch. BeginSimpleDownload
 * drives the sequence. Manifest and bundle downloads are queued on the shared FileDownloader and
 * finish in callbacks, which update ManifestsToDownload, the static primary and secondary
 * manifests, and the downloads.manifest record. Progress goes out through DownloadsContinued,
 * phase timing through StartTimer/EndTimer pairs, and the result through Completed, which carries
 * null on success or an AssetError.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Wizards.MDN;


namespace MTGALauncher
{
	/// <summary>
	/// The counters, the cancel flag and ManifestsToDownload are never reset, so each instance
	/// carries its state from one BeginSimpleDownload run into any later run.
	/// </summary>
	public class SimpleAssetDownloader : IDisposable
	{
		/// <summary>
		/// StartTimer and EndTimer are raised in pairs with the same label, so a listener can time
		/// each phase; the outer "SimpleAssetDownloader" label is closed in OnComplete.
		/// </summary>
		public event Action<string> StartTimer;
		public event Action<string> EndTimer;
		/// <summary>
		/// Arguments are (current bundle number, total bundles); OnBundleDownloadComplete shows how
		/// the first number is capped at the total.
		/// </summary>
		public event Action<int, int> DownloadsContinued;
		/// <summary>
		/// A null argument means the run finished with no error; otherwise the AssetError describes
		/// the failure.
		/// </summary>
		public event Action<AssetError> Completed;

		private string cdnUrl;
		private string endpointName;
		/// <summary>
		/// Holds whichever manifest was parsed last, by OpenExistingManifest or
		/// OnManifestDownloaded; the primary one is also kept in primaryManifest.
		/// </summary>
		private AssetFileManifest downloadedFilesManifest;
		/// <summary>
		/// Record of bundles already on disk, loaded from downloads.manifest. Entries are dropped
		/// when their file is missing or mismatched and added as each bundle finishes, and the
		/// record is saved again after each addition.
		/// </summary>
		private AssetFileManifest existingFilesManifest;
		/// <summary>
		/// Bundles absent from the existing record, keyed by file name; its Count is the total that
		/// the completion counter is compared against.
		/// </summary>
		private Dictionary<string, AssetFileInfo> assetsToDownloadByName;
		private string existingAssetsManifestPath;
		private DirectoryInfo downloadDirectory;
		/// <summary>
		/// Set when a disk-space failure cancels the queue, so every later bundle callback returns
		/// at once.
		/// </summary>
		private bool downloadsCanceled = false;
		/// <summary>
		/// Counts each bundle callback that arrives before cancellation, failed ones included.
		/// </summary>
		private int downloadedBundleCount = 0;
		private int failedBundleCount = 0;
		/// <summary>
		/// Manifest file for the first hash; the callbacks compare file names against it to tell
		/// the primary manifest from a secondary one.
		/// </summary>
		private FileInfo primaryManifestFI;
		/// <summary>
		/// Static, so the loaded manifests are shared by every instance and outlive a single run.
		/// </summary>
		public static AssetFileManifest primaryManifest;
		public static List<AssetFileManifest> secondaryManifests = new List<AssetFileManifest>();

		/// <summary>
		/// Names of manifests that are not yet settled. BeginSimpleDownload waits for this list to
		/// empty, and each open, successful download or failed download removes its own name.
		/// </summary>
		private List<string> ManifestsToDownload = new List<string>();

		public SimpleAssetDownloader(string cdnUrl, string endpointName)
		{
			this.cdnUrl = cdnUrl;
			this.endpointName = endpointName;
			this.downloadDirectory = new DirectoryInfo(AssetUtil.GetAssetDownloadPath());
		}

		public bool Disposed { get; private set; }

		#region IDisposable

		/// <summary>
		/// Disposed is set after OnDispose, so a second Dispose call finds it true and clears
		/// nothing.
		/// </summary>
		public void Dispose()
		{
			this.OnDispose(true);
			this.Disposed = true;
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Only clears event subscribers; the finalizer passes false, so that path does nothing.
		/// </summary>
		protected virtual void OnDispose(bool manuallyDisposing)
		{
			if (!this.Disposed)
			{
				if (manuallyDisposing)
				{
					this.Completed = null;
					this.DownloadsContinued = null;
					StartTimer = null;
					EndTimer = null;
				}
			}
		}

		~SimpleAssetDownloader()
		{
			this.OnDispose(false);
		}
		#endregion

		/// <summary>
		/// async void, so callers cannot await it and results arrive only through Completed. Each
		/// hash line maps to a file named Manifest_&lt;hash&gt;.mtga, and the first line's manifest
		/// is the primary.
		/// </summary>
		public async void BeginSimpleDownload()
		{
            StartTimer?.Invoke("SimpleAssetDownloader");
			mtgaGlobal.Output("Getting Endpoint Hash");
			mtgaGlobal.ui.UpdateProgressText(MTGALoc.GetString("ProgressGetAssetManifest"));

            StartTimer?.Invoke("EndpointHash");
            string[] endpointHashes = await this.GetEndpointHashes();
            EndTimer?.Invoke("EndpointHash");

            // GetEndpointHashes returns an empty array on timeout and on HTTP or network errors.
            if (endpointHashes.Length == 0)
			{
				this.OnComplete(new AssetError(null, "No endpoint hash found", null));
				return;
			}

			// Cleared because the field is static and may still hold a manifest from an earlier
			// run; null after the loop means the primary never loaded.
			primaryManifest = null;

			for (int i = 0; i < endpointHashes.Length; i++)
			{
				String endpointHash = endpointHashes[i];
				string manifestFileName = string.Format("Manifest_{0}.mtga", endpointHash);
				// Added before the cache check, so both the open path and the download callback
				// find the name and remove it.
				ManifestsToDownload.Add(manifestFileName);
				// For a download directory "/data" and hash "abc123", this gives
				// "/data/Manifest_abc123.mtga".
				string downloadedAssetsManifestPath = string.Format("{0}{1}{2}", this.downloadDirectory.FullName, Path.DirectorySeparatorChar, manifestFileName);
				FileInfo downloadedManifestFileInfo = new FileInfo(downloadedAssetsManifestPath);

				//first manifest we process is our primary one.
				bool isPrimary = false;
				if(i == 0)
				{
					isPrimary = true;
					primaryManifestFI = downloadedManifestFileInfo;
				}
				
				// A cached manifest is reused only if its MD5 equals the hash in its name;
				// otherwise it is deleted and fetched again.
				if (downloadedManifestFileInfo.Exists)
				{
                    StartTimer?.Invoke("SimpleAssetDownloader_HashExistingManifest");
                    string fileHash = AssetUtil.GetMD5(downloadedManifestFileInfo);
                    EndTimer?.Invoke("SimpleAssetDownloader_HashExistingManifest");

                    if (fileHash == endpointHash)
					{
						mtgaGlobal.ui.UpdateProgressText(MTGALoc.GetString("ProgressOpenAssetManifest"));
						this.OpenExistingManifest(downloadedManifestFileInfo, isPrimary);
						continue;
					}

					downloadedManifestFileInfo.Delete();
				}

                StartTimer?.Invoke("DownloadManifest");
                mtgaGlobal.ui.UpdateProgressText(MTGALoc.GetString("ProgressGetAssetManifest"));

				// Subscribed once per queued manifest; OnManifestDownloaded unsubscribes once per
				// completion, so the counts match.
				FileDownloader.Instance.OnDownloadStarted += OnManifestDownloadStart;

				Uri manifestUri = new Uri(string.Format("{0}/{1}", this.cdnUrl, manifestFileName));

				// Length 0 is passed because a manifest's size is not known in advance.
				FileDownloadRequest request = RequestFileDownload(manifestFileName, 0, manifestUri, downloadedManifestFileInfo, this.OnManifestDownloaded);
				mtgaGlobal.Output(String.Format("downloading manifest from {0}", manifestUri.ToString()));

				FileDownloader.Instance.QueueRequest(request);
			}

			// Cached manifests were already removed inside the loop, so only queued downloads are
			// waited for here. The wait ends when the list is empty or after MaxWait seconds, even
			// if downloads are still running.
			float MaxWait = 5f; //maximum time to wait for downloads.

			DateTime WaitTill = DateTime.Now.AddSeconds(MaxWait);
			//Go until our downloads are completed, or we timeout
			while (ManifestsToDownload.Count > 0 && DateTime.Now < WaitTill) { }

			if (ManifestsToDownload.Count == 0)
			{
				mtgaGlobal.Output("Recieved All Manifests!");
			}
			else
			{
				mtgaGlobal.Output("Timed out Waiting for manifests!");
			}

			// A primary manifest that failed has already raised Completed from its callback;
			// one still pending has timed out.
			if (primaryManifest == null)
			{
				if (ManifestsToDownload.Contains(primaryManifestFI.Name))
					this.OnComplete(new AssetError(null, "Timed out waiting for the primary manifest", null));
				return;
			}

			mtgaGlobal.Output("Starting Download of Primary Manifest: " + primaryManifestFI.FullName);
			// Only the primary manifest decides what is downloaded; secondary manifests only keep
			// their files from deletion in DeleteOldDownloads.
			this.CheckFilesAndStartDownloads(primaryManifest, primaryManifestFI);
		}

		/// <summary>
		/// Adds FileName to AssetDownloadManager's bundleSizes, with its expected length, and to
		/// bundleProgress, with zero, before building the request; manifests pass a length of 0.
		/// </summary>
		private FileDownloadRequest RequestFileDownload(string FileName, ulong FileLength, Uri downloadUri, FileInfo downloadedFile, Action<FileDownloadResponse> onComplete)
		{
			AssetDownloadManager.bundleSizes.Add(FileName, FileLength);
			AssetDownloadManager.bundleProgress.Add(FileName, 0);

			FileDownloadRequest request = new FileDownloadRequest(downloadUri, downloadedFile, onComplete);
			return request;
		}

		/// <summary>
		/// Fetches "&lt;cdnUrl&gt;/&lt;endpointName&gt;.mtga" and returns its lines as hashes. For
		/// example, cdnUrl "base" and endpointName "Prod" request "base/Prod.mtga", logged as file
		/// name "Prod.mtga". Every failure returns an empty array, so the caller reports "No
		/// endpoint hash found".
		/// </summary>
		private async Task<string[]> GetEndpointHashes()
		{
			string endpointHashPath = string.Format("{0}/{1}.mtga", this.cdnUrl, this.endpointName);
			string endpointFilename = Path.GetFileName(endpointHashPath);

			mtgaGlobal.Output("Looking for endpointHashPath:" + endpointHashPath);
			mtgaGlobal.Output("Sending MdnWebRequest for Hash");
			MdnWebRequest netReq = MdnWebRequest.Get(endpointHashPath);
			netReq.timeout = 60;
            

            JObject messagelog = new JObject();
            messagelog.Add("FileName", endpointFilename);
            ClientMessageLogger.SendMessage(ClientMessageLogger.LogLevel.INFO, ClientMessageLogger.MessageType.ManifestDlStart, messagelog);
            WaitForRequestDone wait = netReq.Send();
			DateTime startTime = DateTime.Now;
		


			mtgaGlobal.Output("Waiting for endpoint hash response...");
			bool timedOut = false;
			// Polls on a worker thread, so the await frees the caller while the request runs.
			await Task.Run(() =>
			{
				while (!wait.isDone && !timedOut)
				{
					if ((DateTime.Now - startTime).TotalSeconds > 65)
					{
						//we don't want MDN's internal 60 second generic timeout to kick in
						// so we use a slightly longer fallback here
						timedOut = true;
						mtgaGlobal.Output("Timed Out");
					}
				}
			});
			mtgaGlobal.Output("Done Waiting on Hash Request");

			// timedOut is only set by the polling loop, so by this point it reflects whether the
			// 65-second limit passed before the request finished.
			if (timedOut)
			{
				string error = String.Format("Fallback timeout for download of latestHash from: {0}",
					endpointHashPath);
				mtgaGlobal.Output(error);
				
				messagelog = new JObject();
				messagelog.Add("FileName", endpointFilename);
				messagelog.Add("Error", error);
                ClientMessageLogger.SendMessage(ClientMessageLogger.LogLevel.ERROR, ClientMessageLogger.MessageType.ManifestDlFailed, messagelog);
				netReq.Abort();
				return new string[] { };
			}
			else if (netReq.isHttpError || netReq.isNetworkError)
			{
				string details = string.Format("{0}-{1}-{2}", netReq.responseCode, netReq.error, endpointHashPath);
				messagelog = new JObject();
				messagelog.Add("FileName", endpointFilename);
				messagelog.Add("Error", details);
                ClientMessageLogger.SendMessage(ClientMessageLogger.LogLevel.ERROR, ClientMessageLogger.MessageType.ManifestDlFailed, messagelog);

                mtgaGlobal.Output(string.Format("Error requesting latestHash found at {0}.  Error: {1}", endpointHashPath, details));
				return new string[] { };
			}

			// Each line of the response is one manifest hash, in priority order. All three
			// line-ending styles are accepted, and trailing line breaks are dropped.
			string[] hashes = netReq.responseText.TrimEnd('\r', '\n').Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
			// The index is logged with each hash; index 0 is the one BeginSimpleDownload treats as
			// primary.
			for(int i = 0; i < hashes.Length; i++)
				mtgaGlobal.Output(string.Format("Found Manifest Hash {0} : {1}", i, hashes[i]) );

			String endpointHash = hashes.Length > 0 ? hashes[0] : netReq.responseText.TrimEnd('\r', '\n');

			mtgaGlobal.Output("EndpointHash is " + endpointHash);
			// For an empty response, or one with only line breaks, TrimEnd leaves "" and Split
			// yields one empty entry. That case is only logged here, and the one-element array is
			// still returned.
			if (endpointHash == string.Empty)
			{
				string details = string.Format("Empty endpoint hash: {0}", endpointHashPath);
				messagelog = new JObject();
				messagelog.Add("FileName", endpointFilename);
				messagelog.Add("Error", "Empty endpoint hash");
                ClientMessageLogger.SendMessage(ClientMessageLogger.LogLevel.ERROR, ClientMessageLogger.MessageType.ManifestDlFailed, messagelog);
                mtgaGlobal.Output(details);
			}

			return hashes;
		}

		/// <summary>
		/// Logs the file name from the request URI's path each time a download starts while this
		/// handler is subscribed.
		/// </summary>
		private void OnManifestDownloadStart(FileDownloadRequest request)
		{
			JObject messagelog = new JObject();
			messagelog.Add("FileName", Path.GetFileName(request.DownloadUri.LocalPath));
            ClientMessageLogger.SendMessage(ClientMessageLogger.LogLevel.INFO, ClientMessageLogger.MessageType.OnManifestDlStart, messagelog);
        }

		/// <summary>
		/// Runs once per queued manifest. A failed download is removed from ManifestsToDownload and
		/// ends the run only when it is the primary. A successful one is parsed, stored as primary
		/// or secondary, and then removed, so BeginSimpleDownload's wait can end.
		/// </summary>
		private void OnManifestDownloaded(FileDownloadResponse response)
		{
			FileDownloader.Instance.OnDownloadStarted -= OnManifestDownloadStart;
            EndTimer?.Invoke("DownloadManifest");
			// A cancelled manifest leaves its name in ManifestsToDownload, so BeginSimpleDownload
			// waits until its timeout.
			if (response.Cancelled)
				return;
            if (response.Error != null)
			{
				string failedManifestName = Path.GetFileName(response.Uri.LocalPath);
				JObject messagelog = new JObject();
				messagelog.Add("FileName", failedManifestName);
				messagelog.Add("Error", response.Error.Message);
                ClientMessageLogger.SendMessage(ClientMessageLogger.LogLevel.ERROR, ClientMessageLogger.MessageType.OnManifestDlFailed, messagelog);
                if (ManifestsToDownload.Contains(failedManifestName)) ManifestsToDownload.Remove(failedManifestName);
                // Only the primary manifest is needed to go on; BeginSimpleDownload carries on
                // without a failed secondary one.
                if (failedManifestName == primaryManifestFI.Name)
                    this.OnComplete(response.Error);
				return;
			}


            this.StartTimer?.Invoke("SimpleAssetDownloader_LoadManifest");
			mtgaGlobal.Output("Loading Manifest:" + response.DownloadedFile.FullName);
            // LoadFromFile returning null means the file could not be parsed; that ends the run
            // for the primary and is skipped for a secondary.
            downloadedFilesManifest = AssetFileManifest.LoadFromFile(response.DownloadedFile, AssetDownloadManager.MaxBundlePriority);

			if (response.DownloadedFile.Name == primaryManifestFI.Name)
			{
				primaryManifest = downloadedFilesManifest;
				
			}
			else
			{
				if(downloadedFilesManifest != null && !secondaryManifests.Contains(downloadedFilesManifest))
					secondaryManifests.Add(downloadedFilesManifest);
			}

            this.EndTimer?.Invoke("SimpleAssetDownloader_LoadManifest");
            if (response.DownloadedFile.Name == primaryManifestFI.Name)
			{
				if (downloadedFilesManifest == null)
				{
					string error = string.Format("Unable to parse manifest downloaded from {0}", response.Uri);
					JObject messagelog = new JObject();
					messagelog.Add("FileName", Path.GetFileName(response.Uri.LocalPath));
					messagelog.Add("Error", error);
                    ClientMessageLogger.SendMessage(ClientMessageLogger.LogLevel.ERROR, ClientMessageLogger.MessageType.OnManifestDlFailed, messagelog);
					// Removed before OnComplete. Because primaryManifest is null and the name is
					// gone, BeginSimpleDownload then returns without raising a second, timeout
					// error.
					ManifestsToDownload.Remove(response.DownloadedFile.Name);
					this.OnComplete(new AssetError(null, error, null));
					return;
				}

				JObject successMessagelog = new JObject();
				successMessagelog.Add("FileName", Path.GetFileName(response.Uri.LocalPath));
                ClientMessageLogger.SendMessage(ClientMessageLogger.LogLevel.INFO, ClientMessageLogger.MessageType.OnManifestDlSuccess, successMessagelog);
                primaryManifestFI = response.DownloadedFile;
			}

			// This removal comes after the manifest is stored, so when the wait loop sees an empty
			// list, primaryManifest is already set.
			if (ManifestsToDownload.Contains(response.DownloadedFile.Name)) ManifestsToDownload.Remove(response.DownloadedFile.Name);
		}

		/// <summary>
		/// Loads a cached manifest whose hash already matched. It runs inside BeginSimpleDownload's
		/// loop, so its name is removed before the wait starts. A secondary that fails to parse is
		/// dropped without an error.
		/// </summary>
		private void OpenExistingManifest(FileInfo manifestFile, bool isPrimary)
		{
            this.StartTimer?.Invoke("SimpleAssetDownloader_LoadManifest");
            this.downloadedFilesManifest = AssetFileManifest.LoadFromFile(manifestFile, AssetDownloadManager.MaxBundlePriority);
            this.EndTimer?.Invoke("SimpleAssetDownloader_LoadManifest");

			if (ManifestsToDownload.Contains(manifestFile.Name)) ManifestsToDownload.Remove(manifestFile.Name);

			if (this.downloadedFilesManifest == null)
			{
				if (isPrimary)
					this.OnComplete(new AssetError(null, String.Format("Unable to parse manifest found at {0}", manifestFile.FullName), null));
			}
			else if(isPrimary) // this is a primary file.
			{
				primaryManifest = this.downloadedFilesManifest;
				primaryManifestFI = manifestFile;
			}
			else
			{
				secondaryManifests.Add(this.downloadedFilesManifest);
			}

			
		}

		/// <summary>
		/// Order matters. DeleteOldDownloads must first drop missing or mismatched files from
		/// existingFilesManifest, because DetermineAssetsToDownload treats anything still listed as
		/// present. The disk check then needs assetsToDownloadByName filled.
		/// </summary>
		private async void CheckFilesAndStartDownloads(AssetFileManifest neededFilesManifest, FileInfo neededFilesManifestFileInfo)
		{
			this.existingAssetsManifestPath = Path.Combine(this.downloadDirectory.FullName, "downloads.manifest");

			FileInfo existingAssetsManifestFileInfo = new FileInfo(this.existingAssetsManifestPath);
			if (existingAssetsManifestFileInfo.Exists)
				this.existingFilesManifest = AssetFileManifest.LoadFromFile(existingAssetsManifestFileInfo, AssetDownloadManager.MaxBundlePriority);

			// A missing or unparseable downloads.manifest becomes an empty record, so every bundle
			// in the primary manifest is queued.
			if (this.existingFilesManifest == null)
				this.existingFilesManifest = new AssetFileManifest();

            
            StringBuilder logBuilder = new StringBuilder();
			logBuilder.AppendFormat("using manifest {0}", neededFilesManifestFileInfo.Name);
            JObject modeMessagelog = new JObject();
            modeMessagelog.Add("Mode", "Normal");
            ClientMessageLogger.SendMessage(ClientMessageLogger.LogLevel.INFO, ClientMessageLogger.MessageType.AssetDlNormal, modeMessagelog);
            this.StartTimer?.Invoke("SimpleAssetDownloader_DeleteOldOrModifiedFiles");
            await this.DeleteOldDownloads(neededFilesManifest, this.existingFilesManifest, neededFilesManifestFileInfo, logBuilder);
            this.EndTimer?.Invoke("SimpleAssetDownloader_DeleteOldOrModifiedFiles");

			this.StartTimer?.Invoke("SimpleAssetDownloader_DetermineAssetsToDownload");
			this.assetsToDownloadByName = this.DetermineAssetsToDownload(neededFilesManifest, this.existingFilesManifest, logBuilder);
            this.EndTimer?.Invoke("SimpleAssetDownloader_DetermineAssetsToDownload");

            JObject checkFilesMessagelog = new JObject();
            checkFilesMessagelog.Add("Mode", "Normal");
            checkFilesMessagelog.Add("DownloadsNeeded", this.assetsToDownloadByName.Count.ToString());
            ClientMessageLogger.SendMessage(ClientMessageLogger.LogLevel.INFO, ClientMessageLogger.MessageType.AssetDlCheckFiles, checkFilesMessagelog);

            // The log is written before the disk check, so it exists even when the run stops for
            // lack of space.
            this.OutputDownloadLog(logBuilder);

			if (!this.CheckDiskSpace())
				return;
			
			this.MakeBundleDownloadRequests();
		}

		/// <summary>
		/// Marks every .mtga file under the download directory for deletion, except the primary
		/// manifest file and names listed in a secondary manifest. It then unmarks each file that
		/// the record lists, the new manifest also lists, and that passes the checks. Record
		/// entries that fail a check are dropped so they are queued again. Entries the new manifest
		/// does not list are also dropped.
		/// </summary>
		private async Task DeleteOldDownloads(AssetFileManifest downloadedFileManifest, AssetFileManifest existingFilesManifest, FileInfo manifestFile, StringBuilder logBuilder)
		{
			// Determine initial list of files to delete -- this will be every .mtga file
			Dictionary<string, FileInfo> assetsToDeleteByName = new Dictionary<string, FileInfo>();

			if (this.downloadDirectory.Exists)
			{
				FileInfo[] assetFiles = this.downloadDirectory.GetFiles("*.mtga", SearchOption.AllDirectories);
				foreach (FileInfo fi in assetFiles)
				{
					// Compared by file name only, so a file with the primary manifest's name is
					// kept in any subdirectory.
					if (manifestFile.Name == fi.Name)
						continue;

					bool KeepFile = false;
					foreach(AssetFileManifest secondary in SimpleAssetDownloader.secondaryManifests)
					{
						if (secondary.AssetFileInfoByName.ContainsKey(fi.Name))
						{
							mtgaGlobal.Output("Retaining asset for future patch: " + fi.FullName);
							KeepFile = true;
							break;
						}
					}
					if(!KeepFile)
						assetsToDeleteByName.Add(fi.Name, fi); 
						
					
					
				}
			}

			bool hashFiles = true;

			// Iterates over a copy because entries are removed from the record inside the loop.
			foreach (AssetFileInfo assetFileInfo in new List<AssetFileInfo>(existingFilesManifest.AssetFileInfoByName.Values))
			{
				if (downloadedFileManifest.AssetFileInfoByName.ContainsKey(assetFileInfo.Name))
				{
					// Path is <download dir>/<AssetType>/<Name>; for example, AssetType "Audio"
					// and Name "a.mtga" give "/data/Audio/a.mtga" when the directory is "/data".
					FileInfo fi = new FileInfo(string.Format("{0}{1}{2}{1}{3}", this.downloadDirectory.FullName, Path.DirectorySeparatorChar, assetFileInfo.AssetType, assetFileInfo.Name));
					// Checks run cheapest first: existence, then length, then MD5. A file is kept
					// only if it passes all three.
					if (!fi.Exists)
					{
						logBuilder.AppendLine(string.Format("File doesn't exist {0} - removing from existing files manifest", assetFileInfo.Name));
						existingFilesManifest.AssetFileInfoByName.Remove(assetFileInfo.Name);
					}
					else if (fi.Length != assetFileInfo.Length)
					{
						logBuilder.AppendLine(string.Format("Deleting File {0} - localFileLength {1} doesn't match manifest length of {2}", assetFileInfo.Name, fi.Length, assetFileInfo.Length));
                        JObject messagelog = new JObject();
                        messagelog.Add("FileName", assetFileInfo.Name);
                        messagelog.Add("Error", string.Format("Deleting bundle with unexpected length {0}, expected hash {1}", fi.Length.ToString(), assetFileInfo.Length.ToString()));
                        ClientMessageLogger.SendMessage(ClientMessageLogger.LogLevel.ERROR, ClientMessageLogger.MessageType.AssetDlFailed, messagelog);
                        existingFilesManifest.AssetFileInfoByName.Remove(assetFileInfo.Name);
					}
					else
					{
						if (hashFiles)
						{
							string fileHash = string.Empty;

							// Hashing runs on a worker thread and is awaited, so files are hashed
							// one at a time without blocking the caller.
							await Task.Run(() =>
							{
								fileHash = AssetUtil.GetMD5(fi);
							});

							if (fileHash != assetFileInfo.MD5)
							{
								logBuilder.AppendLine(string.Format("Deleting File {0} - localMD5 {1} doesn't match manifest MD5 of {2}", assetFileInfo.Name, fileHash, assetFileInfo.MD5));
                                JObject messagelog = new JObject();
                                messagelog.Add("FileName", assetFileInfo.Name);
                                messagelog.Add("Error", string.Format("Deleting bundle with unexpected hash {0}, expected hash {1}", fileHash, assetFileInfo.MD5));
                                ClientMessageLogger.SendMessage(ClientMessageLogger.LogLevel.ERROR, ClientMessageLogger.MessageType.AssetDlFailed, messagelog);
                                existingFilesManifest.AssetFileInfoByName.Remove(assetFileInfo.Name);

								continue;
							}
						}					                        

                        // Only verified files leave the delete set; a file failing the length or
                        // MD5 check stays in it and is deleted below.
                        assetsToDeleteByName.Remove(fi.Name);
					}
				}
				else
				{
					logBuilder.AppendLine(string.Format("Deleting File {0} - it doesn't exist in the current manifest", assetFileInfo.Name));
					existingFilesManifest.AssetFileInfoByName.Remove(assetFileInfo.Name);
				}
			}

			// Each failed delete is logged and skipped, so the remaining files are still deleted.
			foreach (FileInfo fi in new List<FileInfo>(assetsToDeleteByName.Values))
			{
				try
				{
					fi.Delete();
				}
				catch (Exception e)
				{
                    JObject messagelog = new JObject();
                    messagelog.Add("FileName", fi.Name);
                    messagelog.Add("Error", string.Format("Failed to delete file {0} - {1}", e.GetType(), e.Message));
                    ClientMessageLogger.SendMessage(ClientMessageLogger.LogLevel.ERROR, ClientMessageLogger.MessageType.AssetDlFailed, messagelog);
                    mtgaGlobal.Output(string.Format("Failed to delete file {0}", fi.FullName));
				}
			}
		}

		/// <summary>
		/// A bundle is queued when its name is absent from the record; being listed counts as up to
		/// date, which relies on DeleteOldDownloads having dropped bad entries first. Both lists
		/// are appended to logBuilder for the download log.
		/// </summary>
		private Dictionary<string, AssetFileInfo> DetermineAssetsToDownload(AssetFileManifest downloadedFileManifest, AssetFileManifest existingFilesManifest, StringBuilder logBuilder)
		{
			StringBuilder filesToDownload = new StringBuilder();
			filesToDownload.AppendLine("-----------------");
			filesToDownload.AppendLine("Files To Download");
			filesToDownload.AppendLine("-----------------");

			StringBuilder filesToSkip = new StringBuilder();
			filesToSkip.AppendLine("-----------------");
			filesToSkip.AppendLine("Files To Skip");
			filesToSkip.AppendLine("-----------------");

			Dictionary<string, AssetFileInfo> filesToDownloadByName = new Dictionary<string, AssetFileInfo>();
			foreach (AssetFileInfo assetFileInfo in downloadedFileManifest.AssetFileInfoByName.Values)
			{
				if (!existingFilesManifest.AssetFileInfoByName.ContainsKey(assetFileInfo.Name))
				{
					filesToDownloadByName.Add(assetFileInfo.Name, assetFileInfo);
					filesToDownload.AppendLine(assetFileInfo.Name);
				}
				else
				{
					filesToSkip.AppendLine(assetFileInfo.Name);
				}
			}

			logBuilder.Append(filesToDownload);
			logBuilder.Append(filesToSkip);

			return filesToDownloadByName;
		}

		/// <summary>
		/// Names the file from the local time as yyyyMMdd_HHmmss, so two runs in the same second
		/// share a name and File.CreateText overwrites the earlier log.
		/// </summary>
		private void OutputDownloadLog(StringBuilder logBuilder)
		{
			string logDirectory = Path.Combine(Utilities.GetLogPath(), "DownloadLogs");
			Directory.CreateDirectory(logDirectory);

			string logPath = Path.Combine(logDirectory, string.Format("downloads_{0}.log", DateTime.Now.ToString("yyyyMMdd_HHmmss")));
			using (StreamWriter outputFile = File.CreateText(logPath))
			{
				outputFile.Write(logBuilder.ToString());
			}
		}

		/// <summary>
		/// On shortage, reports through Completed with the needed byte count as the error's
		/// context, and returns false so no downloads are queued.
		/// </summary>
		private bool CheckDiskSpace()
		{
            ulong bytesNeeded = this.DetermineBytesNeeded(this.assetsToDownloadByName);

			ulong availableBytes = FileSystemUtils.GetAvailableBytes(this.downloadDirectory.FullName);
			if (availableBytes < bytesNeeded)
			{
				mtgaGlobal.Output("Out of disk space! Need " + bytesNeeded + " bytes.");
				AssetError error = new AssetError(new IOException("Out of disk space", -2147024784), "Failed disk space check", bytesNeeded);
				this.OnComplete(error);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Every bundle needs its full Length; the MaxActiveDownloads bundles with the largest
		/// CompressedLength also add that compressed size. With MaxActiveDownloads 2 and bundles
		/// (100, 60), (50, 40), (30, 10), the total is 100+60 + 50+40 + 30 = 280.
		/// </summary>
		private ulong DetermineBytesNeeded(Dictionary<string, AssetFileInfo> filesToDownloadByName)
		{
			ulong bytesNeeded = 0;

			List<AssetFileInfo> filesToDownload = new List<AssetFileInfo>(filesToDownloadByName.Values);
			// Sorted descending (y compared with x), so the first entries have the largest
			// compressed sizes.
			filesToDownload.Sort((x, y) => y.CompressedLength.CompareTo(x.CompressedLength));

			for (int i = 0; i < filesToDownload.Count; i++)
			{
				bytesNeeded += (ulong)filesToDownload[i].Length;

				if (i < AssetDownloadManager.MaxActiveDownloads)
				{
					bytesNeeded += (ulong)filesToDownload[i].CompressedLength;
				}
			}

			return bytesNeeded;
		}

		/// <summary>
		/// With nothing to fetch, completes at once with no error. Otherwise it queues every
		/// bundle, sums their lengths into TotalLength and reports "1 of N" before any download
		/// finishes.
		/// </summary>
		private void MakeBundleDownloadRequests()
		{
			if (this.assetsToDownloadByName.Count == 0)
			{
				this.OnComplete();
				return;
			}
            StartTimer?.Invoke("SimpleAssetDownloader_AssetDownloads");
			this.DownloadsContinued?.Invoke(1, this.assetsToDownloadByName.Count);

			AssetDownloadManager.TotalLength = 0;
			FileDownloader.Instance.OnDownloadStarted += OnBundleDownloadStart;
			foreach (AssetFileInfo assetFileInfo in assetsToDownloadByName.Values)
			{
				// Same path layout that DeleteOldDownloads checks, so a finished bundle is found
				// and verified on the next run.
				FileInfo downloadedFile = new FileInfo(string.Format("{0}{1}{2}{1}{3}", this.downloadDirectory.FullName, Path.DirectorySeparatorChar, assetFileInfo.AssetType, assetFileInfo.Name));
				Uri downloadUri = new Uri(string.Format("{0}/{1}", this.cdnUrl, assetFileInfo.Name));

				AssetDownloadManager.TotalLength += (ulong)assetFileInfo.Length;

				mtgaGlobal.Output("Queueing Asset Request: " + downloadUri);

				FileDownloadRequest request = this.RequestFileDownload(assetFileInfo.Name, (ulong)assetFileInfo.Length, downloadUri, downloadedFile, OnBundleDownloadComplete);
				FileDownloader.Instance.QueueRequest(request);
			}

			AssetDownloadManager.downloadStarted();
		}

		private void OnBundleDownloadStart(FileDownloadRequest request)
		{
			JObject messagelog = new JObject();
			messagelog.Add("FileName", Path.GetFileName(request.DownloadUri.LocalPath));
            ClientMessageLogger.SendMessage(ClientMessageLogger.LogLevel.INFO, ClientMessageLogger.MessageType.DlBundleStart, messagelog);
        }

		/// <summary>
		/// Every callback before cancellation counts toward downloadedBundleCount, failed or not,
		/// and the run completes when that count reaches the number queued. Each success is added
		/// to the record, which is saved to downloads.manifest at once, so an interrupted run keeps
		/// the bundles that already finished.
		/// </summary>
		private void OnBundleDownloadComplete(FileDownloadResponse downloadResponse)
		{
			if (downloadsCanceled)
			{
				return;
			}
			this.downloadedBundleCount++;
			
			if (downloadResponse.Error != null)
			{
				mtgaGlobal.Output(String.Format("Failed to download {0}: {1}", downloadResponse.Uri, downloadResponse.Error.Message));
				// Only the first ordinary failure goes to the message log; later ones are only
				// written to output.
				if (failedBundleCount == 0)
				{
                    JObject messagelog = new JObject();
                    messagelog.Add("FileName", Path.GetFileName(downloadResponse.Uri.LocalPath));
                    messagelog.Add("Error", downloadResponse.Error.Message);
                    ClientMessageLogger.SendMessage(ClientMessageLogger.LogLevel.ERROR, ClientMessageLogger.MessageType.AssetDlError, messagelog);
                }
				if (downloadResponse.Error.IsOutOfDiskSpaceError())
				{
					// The flag is set before CancelAllDownloads, so the cancelled callbacks that
					// follow return at the top. The run then ends through
					// HandleBundleDownloadDiskSpaceError instead of the count check below.
					downloadsCanceled = true;
					FileDownloader.Instance.CancelAllDownloads(() =>
					{
						this.HandleBundleDownloadDiskSpaceError(downloadResponse.Error);
					});

					return;
				}

				failedBundleCount++;
				AssetDownloadManager.errorBundles = failedBundleCount;
			}
			else if (!downloadResponse.Cancelled)
			{
				string downloadedFileName = downloadResponse.DownloadedFile.Name;

				// The downloaded file was named after the manifest entry in
				// MakeBundleDownloadRequests, so its name is the key here.
				AssetFileInfo assetFileInfo = this.assetsToDownloadByName[downloadedFileName];

				// MD5 and Length are taken from the actual download, so the next run's
				// DeleteOldDownloads checks the file against what was written.
				assetFileInfo.MD5 = downloadResponse.MD5;
				assetFileInfo.Length = downloadResponse.DownloadedFile.Length;

				this.existingFilesManifest.AssetFileInfoByName.Add(downloadedFileName, assetFileInfo);

				FileInfo existingFilesManifestFileInfo = new FileInfo(this.existingAssetsManifestPath);
				int errorCount = 0;
				bool fileIOComplete = false;

				// Tries the save up to 11 times, sleeping 100 ms on this thread between attempts;
				// after the 11th failure it stops and the callback carries on.
				while (!fileIOComplete)
				{
					try
					{
						this.existingFilesManifest.SerializeToFile(existingFilesManifestFileInfo);
						fileIOComplete = true;
					}
					catch
					{
						errorCount++;
						if (errorCount > 10)
						{                        
							fileIOComplete = true;
						}
						else 
							System.Threading.Thread.Sleep(100);
					}
				}
			}
			
			// The first argument is the next bundle's number, capped at the total. After 3 of 5
			// finish it reports 4 of 5, and after the last it reports 5 of 5.
			this.DownloadsContinued?.Invoke(Math.Min(downloadedBundleCount + 1, this.assetsToDownloadByName.Count), this.assetsToDownloadByName.Count);

			if (this.downloadedBundleCount == this.assetsToDownloadByName.Count)
			{
				FileDownloader.Instance.OnDownloadStarted -= OnBundleDownloadStart;
				AssetError assetError = null;
				if (this.failedBundleCount > 0)
				{
					// Failures are counted against all finished bundles, e.g. "errors occured on 2
					// of 40 bundle downloads".
					assetError = new AssetError(null, string.Format("errors occured on {0} of {1} bundle downloads", this.failedBundleCount, this.downloadedBundleCount), null);
				}
                EndTimer?.Invoke("SimpleAssetDownloader_AssetDownloads");
                this.OnComplete(assetError);
			}
		}

		/// <summary>
		/// Runs after all downloads are cancelled. It prunes and checks files against the primary
		/// manifest as at startup, then sets the error's context to the bytes the remaining
		/// downloads would need.
		/// </summary>
		private async void HandleBundleDownloadDiskSpaceError(AssetError error)
		{
			StringBuilder logBuilder = new StringBuilder();
			await this.DeleteOldDownloads(primaryManifest, this.existingFilesManifest, this.primaryManifestFI, logBuilder);

			Dictionary<string, AssetFileInfo> filesToDownloadByName = this.DetermineAssetsToDownload(primaryManifest, this.existingFilesManifest, logBuilder);

			ulong bytesNeeded = this.DetermineBytesNeeded(filesToDownloadByName);
			error.Context = bytesNeeded;

			OnComplete(error);
		}

		/// <summary>
		/// Single exit for all outcomes: closes the outer "SimpleAssetDownloader" timer and passes
		/// the error, or null, to Completed.
		/// </summary>
		private void OnComplete(AssetError error = null)
		{
            EndTimer?.Invoke("SimpleAssetDownloader");
            Completed?.Invoke(error);
		}
	}
}
