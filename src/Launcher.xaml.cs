/*
 * A WPF window that drives the launcher's update flow: a version check, then downloading the
 * update installers listed in the static UpdatesToInstall, then installing them through msiexec on
 * a background thread, then handing off to asset downloads. The version check, download and
 * install stages return control through mtgaGlobal.NextStep rather than calling each other. The
 * download stage shares progress state with AssetDownloadManager, and a download pass ends only
 * when every entry has been counted, either as skipped or as completed. UI setters queue their
 * work on the Dispatcher with BeginInvoke, so worker threads and download callbacks can call them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;

namespace MTGALauncher
{
	public partial class Launcher : Window
	{
		/// <summary>
		/// The update list, filled outside this class. When mtgaGlobal.needNewLauncher is set,
		/// entry 0 is taken to be the installer that AllFilesDownloaded runs.
		/// </summary>
		public static List<InstallerFile> UpdatesToInstall;
		/// <summary>
		/// Counts entries finished in the current pass, both skipped and completed. It is reset at
		/// the start of each pass.
		/// </summary>
		int filesDownloaded = 0;
		/// <summary>
		/// Counts passes and is never reset, so it caps retries across all passes.
		/// </summary>
		int UpdateDLAttempts = 0;
		int MaxUpdateDLAttempts = 5;
		int UpdateDLFails = 0;

		/// <summary>
		/// The window starts hidden and is shown only for admin runs. Setting Topmost to true and
		/// then false brings it to the front without pinning it there. The asset loop starts either
		/// way.
		/// </summary>
		public Launcher()
		{
			this.InitializeComponent();
			mtgaGlobal.ui = this; //Pass this locally to the rest of MTGA.
			this.Visibility = Visibility.Hidden;

			if (mtgaGlobal.Admin)
			{
				this.MouseDown += new MouseButtonEventHandler(Window_MouseDown);
				this.CenterWindowOnScreen();
				this.Visibility = Visibility.Visible;

				if (!IsVisible)
				{
					Show();
				}

				if (WindowState == WindowState.Minimized)
				{
					WindowState = WindowState.Normal;
				}

				Activate();
				Topmost = true;                                                 
				Topmost = false;
				this.Focus();

				MTGALoc.GetLanguage();
				UpdateStatusText(MTGALoc.GetString("CheckingUpdates"));
			}

			AssetBundler.StartMainLoop();
		}

		public void StartCheckingVersion()
		{
			mtgaGlobal.Output("Starting Version Check...");
			if (mtgaGlobal.Admin)
			{
				UpdateStatusText(MTGALoc.GetString("CheckingUpdates"));
			}

			VersionChecker.StartVersionCheck(() => DoneCheckingVersion());
		}

		void DoneCheckingVersion()
		{
			mtgaGlobal.NextStep();
		}

		/// <summary>
		/// Runs one download pass and is called again from onDownloadComplete to retry. An entry is
		/// skipped and counted as done if its file exists or its name is already tracked in
		/// bundleProgress. Otherwise its size is fetched with a HEAD request, it is registered with
		/// AssetDownloadManager, and it is queued.
		/// </summary>
		public void DownloadUpdates()
		{
			try
			{
				if (UpdatesToInstall != null)
				{
					UpdateDLFails = 0;
					UpdateDLAttempts++;
					filesDownloaded = 0;

					mtgaGlobal.Output("Queueing Downloads for " + UpdatesToInstall.Count + " Patches!");
					AssetDownloadManager.update_BundleCount(0, UpdatesToInstall.Count);

					for (int i = 0; i < UpdatesToInstall.Count; i++)
					{
						mtgaGlobal.Output("Queued: " + UpdatesToInstall[i].filename);
						Uri uri = new Uri(UpdatesToInstall[i].URL);
						FileInfo file = new FileInfo(UpdatesToInstall[i].path);
						file.Directory.Create();
						mtgaGlobal.Output("Download To: " + UpdatesToInstall[i].path);

						// A stale launcher installer is deleted up to 10 times, 100 ms apart, so
						// that a fresh copy is downloaded. If the file is still there, the pass
						// throws.
						if (mtgaGlobal.needNewLauncher)
						{
							if (file.Exists)
							{
								int DeleteAttempts = 0;
								int DeleteAttemptsMax = 10;

								while (file.Exists && DeleteAttempts < DeleteAttemptsMax)
								{
									file.Delete();
									DeleteAttempts++;
									Thread.Sleep(100);
									file.Refresh();
								}

								if (file.Exists)
								{
									throw new InvalidOperationException("Unable to delete older MTGAInstaller.exe");
								}
							}
						}

						if (!file.Exists && !AssetDownloadManager.bundleProgress.ContainsKey(UpdatesToInstall[i].filename))
						{
							ulong size = (ulong)GetFileSize(UpdatesToInstall[i].URL);
							mtgaGlobal.Output(UpdatesToInstall[i].filename + " is " + size + " bytes");

							FileDownloadRequest request = new FileDownloadRequest(uri, file, onDownloadComplete);

							AssetDownloadManager.bundleSizes.Add(UpdatesToInstall[i].filename, size);
							AssetDownloadManager.bundleProgress.Add(UpdatesToInstall[i].filename, 0);
							AssetDownloadManager.TotalLength += size;

							FileDownloader.Instance.QueueRequest(request);
							AssetDownloadManager.downloadStarted();
						}
						else
						{
							mtgaGlobal.Output(UpdatesToInstall[i].path + " already exists, skipping.");
							filesDownloaded++;
						}
					}

					// Shows the next file number. For example, with 1 of 3 entries skipped, it
					// reads 2 of 3.
					string StatusMsg = String.Format(MTGALoc.GetString("DownloadUpdateStatus"), filesDownloaded + 1, UpdatesToInstall.Count);
					UpdateStatusText(StatusMsg);

					if (filesDownloaded == UpdatesToInstall.Count) //Determines if no downloads were added to the queue (because the file already exists) and no response is sent.
					{
						AllFilesDownloaded();
					}
				}
			}
			catch (Exception e)
			{
				// Any failure in the pass, including a failed HEAD request or a failed delete, is
				// reported as fatal.
				mtgaGlobal.InvokeFatalError(e);
			}
		}

		/// <summary>
		/// Counts a completion even when it failed, so the end-of-pass check still fires once every
		/// queued file has reported.
		/// </summary>
		void onDownloadComplete(FileDownloadResponse downloadResponse)
		{
			++filesDownloaded;
			AssetDownloadManager.update_BundleCount(filesDownloaded, UpdatesToInstall.Count);
			string StatusMsg = String.Format(MTGALoc.GetString("DownloadUpdateStatus"), filesDownloaded + 1, UpdatesToInstall.Count);
			UpdateStatusText(StatusMsg);
			AssetDownloadManager.downloadComplete();

			if (downloadResponse.Error != null)
			{
				mtgaGlobal.Output("Hit Error while downloading: " + downloadResponse.Error.Message);
				UpdateDLFails++;
			}

			// With failures, a whole new pass starts. Because UpdateDLAttempts is raised at the
			// start of each pass, a failure in the fifth pass reaches 5 >= 5 and is fatal.
			if (filesDownloaded == UpdatesToInstall.Count)
			{
				if (UpdateDLFails == 0)
				{
					UpdateStatusText(MTGALoc.GetString("InstallStart"));
					AllFilesDownloaded();
				}
				else
				{
					if (UpdateDLAttempts >= MaxUpdateDLAttempts)
					{
						Exception e = new Exception(); //We want to know about update download failures.
														//Hit our max attempts, throw an error. 

						mtgaGlobal.Output("UNABLE TO DOWNLOAD UPDATES AFTER " + MaxUpdateDLAttempts + " ATTEMPTS!!!!");
						mtgaGlobal.InvokeFatalError(e);
					}
					else
					{
						mtgaGlobal.Output("At least one update download errored out. Attempting to download again.");
						DownloadUpdates();
					}
				}
			}
		}

		/// <summary>
		/// For a launcher update, runs the first entry directly with reduced UI and a verbose log
		/// in the log folder, then exits this process. Otherwise it checks for a running Windows
		/// Installer before moving to the next step.
		/// </summary>
		public void AllFilesDownloaded()
		{
			if (mtgaGlobal.needNewLauncher)
			{
				InstallerFile File = UpdatesToInstall[0];
				string LogFile = mtgaGlobal.logFolder + File.filename + ".log";
				string MSIArgs = " /qr /L*V \"" + LogFile + "\"";
				Process.Start(File.path, MSIArgs);
				Environment.Exit(0);
			} else //if not launcher
			{
				isWindowsInstallerRunning();
				mtgaGlobal.NextStep();
			}
		}

		/// <summary>
		/// Opening the global _MSIExecute mutex succeeds only when it exists. In that case an
		/// MSIRunningException is raised through InvokeFatalError. When it is absent, OpenExisting
		/// throws, the catch logs, and false is returned.
		/// </summary>
		bool isWindowsInstallerRunning()
		{
			bool exists = false;

			try
			{
				using (Mutex.OpenExisting("Global\\_MSIExecute"))
				{
					exists = true;
					MSIRunningException exception = new MSIRunningException();
					mtgaGlobal.InvokeFatalError(exception);
				}
			}
			catch (Exception)
			{
				mtgaGlobal.Output("Another install is currently running.");
			}

			return exists;
		}

		/// <summary>
		/// A background thread keeps the UI responsive and does not keep the process alive on exit.
		/// </summary>
		public void StartInstallThread()
		{
			Thread thread = new Thread(() => doInstall());
			thread.IsBackground = true;
			thread.Start();
		}

		/// <summary>
		/// Installs entries one at a time, in list order. Each step waits for its msiexec process
		/// before the next starts, then NextStep is called after the loop.
		/// </summary>
		void doInstall()
		{
			for (int i = 0; i < UpdatesToInstall.Count; i++)
			{
				//SHOW UI
				string StatusMsg = String.Format(MTGALoc.GetString("InstallStatus"), i + 1, UpdatesToInstall.Count);
				string ProgressMsg = MTGALoc.GetString("ProgressComputeSpace");
				UpdateStatusText(StatusMsg);
				UpdateProgressText(ProgressMsg);
				UpdateProgressBar(0f);

				FileInfo file = new FileInfo(UpdatesToInstall[i].path);

				if (file.Exists)
				{
					string logfile = mtgaGlobal.logFolder + UpdatesToInstall[i].filename + ".log";
					string Args = "/i \"" + UpdatesToInstall[i].path + "\" /qn /L*V \"" + logfile + "\"";
					mtgaGlobal.Output("File Type:" + Path.GetExtension(UpdatesToInstall[i].path));
					// A .msp patch is applied with /p instead of /i. Both use silent mode and
					// write a verbose log per file.
					if (Path.GetExtension(UpdatesToInstall[i].path) == ".msp")
					{
						Args = "/p \"" + UpdatesToInstall[i].path + "\" /qn /L*V \"" + logfile + "\"";
					}

					mtgaGlobal.Output("Installing:" + Args);

					Process proc = new Process();
					proc.StartInfo.FileName = "msiexec";
					proc.StartInfo.Arguments = Args;
					proc.StartInfo.Verb = "runas";
					proc.Start();

					InstallParser parser = null;

					mtgaGlobal.Output("Starting Creation of Log Parser");
					// Polls every 100 ms until msiexec creates its log, then attaches an
					// InstallParser to it. Polling stops early if the process has already exited.
					while (parser == null && !proc.HasExited)
					{
						mtgaGlobal.Output("Checking To see if Install log exists");
						FileInfo lf = new FileInfo(logfile);
						if (lf.Exists)
						{
							mtgaGlobal.Output("Creating parser for installLog");
							parser = new InstallParser(logfile);
						}
						Thread.Sleep(100);
					}

					proc.WaitForExit();
					mtgaGlobal.Output("MSIEXEC Process exit, checking ExitCode");

					//Check Process

					try
					{
						mtgaGlobal.Output("Install ended with an ExitCode of " + proc.ExitCode);
						if (proc.ExitCode != 0)
						{
							mtgaGlobal.Output("Install wasn't successful!!");
							Exception e = new Exception();
							mtgaGlobal.InvokeFatalError(e);
						}
					}
					catch
					{
						mtgaGlobal.Output("Unable to determine exit code, throw a fatal error.");
						Exception e = new Exception();
						mtgaGlobal.InvokeFatalError(e);
					}
					proc.Dispose();

					// The parser is stopped only after the process has exited.
					if (parser != null)
					{
						parser.Kill();
						parser = null;
					}
				}
				else
				{
					mtgaGlobal.Output(file.FullName + " doesn't exist");
					mtgaGlobal.InvokeFatalError(new Exception());
				}
			}

			mtgaGlobal.NextStep();
		}

		/// <summary>
		/// Resets the status, progress text and bar, then passes control to AssetDownloadManager.
		/// </summary>
		public void StartDownloadingAssets()
		{
			UpdateStatusText(MTGALoc.GetString("DetermineAssets"));
			UpdateProgressText("");
			UpdateProgressBar(0f);
			AssetDownloadManager.StartBundleDownloads();
		}

		/// <summary>
		/// Also reveals the progress bar and logs the text.
		/// </summary>
		public void UpdateStatusText(string newText)
		{
			ShowProgressBar();
			mtgaGlobal.Output("Status:" + newText);
			StatusText.Dispatcher.BeginInvoke(new Action(() => { StatusText.Text = newText; }));
		}

		public void UpdateProgressText(string newText)
		{
			ProgressText.Dispatcher.BeginInvoke(new Action(() => { ProgressText.Text = newText; }));
		}

		public void ShowProgressBar()
		{
			ProgressBar.Dispatcher.BeginInvoke(new Action(() => { ProgressBar.Visibility = Visibility.Visible; }));
		}

		/// <summary>
		/// Takes progress as a fraction of the bar's Maximum. For example, 0.25 with a Maximum of
		/// 100 gives 25.
		/// </summary>
		public void UpdateProgressBar(float progress)
		{
			ShowProgressBar();
			ProgressBar.Dispatcher.BeginInvoke(new Action(() => { ProgressBar.Value = ProgressBar.Maximum * progress; }));
		}

		void Window_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (e.ChangedButton == MouseButton.Left)
				this.DragMove();
		}

		/// <summary>
		/// Centres the window on the primary screen. For example, an 800-wide window on a 1920-wide
		/// screen gets Left = 960 - 400 = 560.
		/// </summary>
		void CenterWindowOnScreen()
		{
			double screenWidth = System.Windows.SystemParameters.PrimaryScreenWidth;
			double screenHeight = System.Windows.SystemParameters.PrimaryScreenHeight;
			double windowWidth = this.Width;
			double windowHeight = this.Height;
			this.Left = (screenWidth / 2) - (windowWidth / 2);
			this.Top = (screenHeight * 0.5) - (windowHeight / 2);
		}

		/// <summary>
		/// Returns -1 when Content-Length is missing or does not parse. GetResponse throws on
		/// request failure, which DownloadUpdates catches.
		/// </summary>
		public long GetFileSize(string url)
		{
			long result = -1;

			WebRequest req = System.Net.WebRequest.Create(url);
			req.Method = "HEAD";
			using (System.Net.WebResponse resp = req.GetResponse())
			{
				long ContentLength;
				if (long.TryParse(resp.Headers.Get("Content-Length"), out ContentLength))
				{
					result = ContentLength;
				}
			}

			return result;
		}

		/// <summary>
		/// Unless the game is being launched, a close sends a UserExit event when no error
		/// occurred. A close during asset download still calls LaunchGame(false).
		/// </summary>
		private void OnClosing(object sender, CancelEventArgs e)
		{
			mtgaGlobal.Output("Closing Window");
			mtgaGlobal.Output("mtgaGlobal.CloseConfirmed:" + mtgaGlobal.CloseConfirmed.ToString());
			mtgaGlobal.Output("mtgaGlobal.Stage:" + mtgaGlobal.Step);

			if (!mtgaGlobal.LaunchingGame)
			{
				if (!mtgaGlobal.Errored)
					BIManager.SendBIEvents("UserExit");

				if (mtgaGlobal.Step == LauncherStep.DownloadingAssets)
				{
					mtgaGlobal.LaunchGame(false);
				}
			}
		}

		/// <summary>
		/// Replaces the progress panel with the error panel and relabels the close button.
		/// </summary>
		public void ShowErrorStack()
		{
			CloseButton.Content = MTGALoc.GetString("ExitButton");
			ErrorStack.Visibility = Visibility.Visible;
			ProgressStack.Visibility = Visibility.Collapsed;
		}

		private void CloseClick(object sender, RoutedEventArgs e)
		{
			mtgaGlobal.CloseMTGALauncher();
		}

		/// <summary>
		/// Opens the link through the shell. Handled stops further routing of the event.
		/// </summary>
		private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
		{
			Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
			e.Handled = true;
		}

		/// <summary>
		/// Oem3 is the tilde/backtick key on US layouts.
		/// </summary>
		void KeyPressed(object sender, KeyEventArgs e)
		{
			if(e.Key == System.Windows.Input.Key.Escape)
			{
				mtgaDebug.HandleEsc();
			}
			else if(e.Key == System.Windows.Input.Key.Oem3)
			{
				mtgaDebug.HandleTilde();
			}
		}
	}

	public enum UpgradeType
	{
		Major,
		Patch,
		Rollback,
		Fresh,
		NPE
	}

	public enum ErrorType
	{
		Generic,
		MSIRunning
	}

	/// <summary>
	/// The stages in launcher order. OnClosing checks for DownloadingAssets.
	/// </summary>
	public enum LauncherStep
	{
		LauncherStart,
		CheckingVersion,
		DownloadingUpdates,
		InstallingUpdates,
		DownloadingAssets
	}

	/// <summary>
	/// The values are Windows locale identifiers, for example 1033 for US English.
	/// </summary>
	public enum MTGALang
	{
		English = 1033,
		French = 1036,
		Italian = 1040,
		German = 1031,
		PtBrazil = 1046,
		Spanish = 3082,
		Japanese = 1041,
		Korean = 1042,
		Russian = 1049
	}
}
