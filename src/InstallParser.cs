/*
 * Follows an installer log file on a background thread and turns it into progress text and
 * progress-bar updates. The constructor uses mtgaGlobal.UpgradeType to pick the step list and the
 * share of the bar that steps cover. It then starts Update, which rereads the log every 100 ms and
 * handles only the new lines. "Doing action:" lines advance the step. After InstallExecute, unless
 * patching, "File:" lines are counted against mtgaGlobal.FileCount to fill the rest of the bar.
 * Parsing ends after two minutes without new lines, or when Kill aborts the thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace MTGALauncher{

	public class InstallParser{

		struct statusPerc
		{
			private float perc;
			private string key;

			public float Perc
			{
				get{ return perc;}
			}

			public string Key
			{
				get{ return key; }
			}

			public statusPerc(float _perc, string _key){
				perc = _perc;
				key = _key;
			}
		}

		private string[] steps;
		private FileInfo log;
        private Thread parseThread;

		/// <summary>
		/// Thresholds on step progress: Update shows the label of the first entry greater than the
		/// progress. For example, 0.2 shows ProgressCopyingFiles, and progress of 0.90 or more
		/// matches no entry and leaves the text unchanged.
		/// </summary>
		private readonly List<statusPerc> statusPercentage = new List<statusPerc>()
		{
			new statusPerc(0.05f,"ProgressComputeSpace"),
			new statusPerc(0.10f,"ProgressValidatingInstall"),
			new statusPerc(0.35f,"ProgressCopyingFiles"),
			new statusPerc(0.45f,"ProgressComponentRegistry"),
			new statusPerc(0.70f,"ProgressRemovingFiles"),
			new statusPerc(0.90f,"ProgressCopyingFiles")

		};

        private int parseWait = 100;
		private int FileCopied = 0;

		private bool WatchForFiles = false;

		/// <summary>
		/// Fraction of the bar given to steps, with the rest filled by file count; Patch uses 1, so
		/// its steps fill the whole bar.
		/// </summary>
		float stepsPerc = 0.5f;

		public InstallParser(string logPath){
			
			// Fresh steps are the default for any UpgradeType other than Patch and Major.
			steps = InstallParser_steps.freshSteps;
			stepsPerc = 0.5f;
			if(mtgaGlobal.UpgradeType == UpgradeType.Patch)
			{
				steps = InstallParser_steps.patchSteps;
				stepsPerc = 1f;
			}else if(mtgaGlobal.UpgradeType == UpgradeType.Major)
			{
				steps = InstallParser_steps.majorUpgradeSteps;
				stepsPerc = 0.5f;
			}
			log = new FileInfo (logPath);
			mtgaGlobal.Output ("Starting logParser for " + logPath);
			// If the log doesn't exist yet, no thread is started and this instance never reports
			// progress.
			if(log.Exists)
			{				
				if(parseThread != null)
				{
					parseThread.Abort();
				}
                parseThread = new Thread (() => Update ());
				parseThread.IsBackground = true;
				parseThread.Start ();
			}else
			{
				mtgaGlobal.Output ("Log file didn't exist?");
			}
		}



		private void Update(){			

 			int lineCount = 0;
			int currentStep = 0;

			double waitTime = 120; //Wait for 2 Minutes
			// Each new line pushes this back by two minutes, so the loop ends only after two quiet
			// minutes.
			DateTime timeoutAt= DateTime.Now.AddSeconds(waitTime);
			mtgaGlobal.Output ("Starting Log Parse Thread");
			while (DateTime.Now < timeoutAt) {
				try{
					
					// FileShare.ReadWrite lets the parser read while the installer still has the
					// log open for writing.
					FileStream fs =new FileStream(log.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    StreamReader sr = new StreamReader(fs);
                    List<string> lines = new List<string> ();
					while(!sr.EndOfStream)
					{
						
						lines.Add(sr.ReadLine());
						// lineCount is the number of lines seen in the previous pass. Since the
						// file is reread from the start each pass, only the lines after those are
						// processed.
						if(lines.Count > lineCount)
						{
							//We've got something
							string currentLine = lines.Last ();						

							if(!WatchForFiles)
							{
								timeoutAt = DateTime.Now.AddSeconds(waitTime);
								string commandPattern = @"(?:Doing action: )(.*)";
								// Group 1 captures the rest of the line after "Doing action: ".
								Regex commandPatternRegEx = new Regex (commandPattern);

								MatchCollection m = commandPatternRegEx.Matches (currentLine);
					
								if (m.Count > 0) {
									string command = m [0].Groups [1].Value;

									for(int i = 0; i < steps.Length; i++)
									{
										if (steps [i] == command) {
											// Steps are 1-based, so progress is currentStep over
											// steps.Length; for example, step 3 of 12 gives 0.25.
											int newStep = i + 1;

											mtgaGlobal.Output ("At install step " + newStep + " - " + command);

											// Only forward moves count, so progress never goes
											// back when an earlier action repeats.
											if(newStep > currentStep){

												currentStep = newStep;
												//All the file writin is done at the end and confuses the average calculation
												//We'll be at 90% when we get to that step and can calculate progress from there using File Count
												float progress = (float)currentStep / steps.Length;
												for(int p = 0; p < statusPercentage.Count; p++)
												{
													if(progress < statusPercentage[p].Perc)
													{
														mtgaGlobal.ui.UpdateProgressText(MTGALoc.GetString(statusPercentage[p].Key));
														break;
													}
												}

												// Scaled into the steps' share; for example, 0.25
												// with stepsPerc 0.5 puts the bar at 0.125.
												mtgaGlobal.ui.UpdateProgressBar(progress * stepsPerc);
												// A repeated action name moves only to its next position.
												break;
											}
										}
									}
									// From here on only file lines are read; Patch never switches,
									// since its steps already cover the whole bar.
									if(command == "InstallExecute" && mtgaGlobal.UpgradeType != UpgradeType.Patch)
									{
										WatchForFiles = true;
									}
								}
							}
							else
							{
								timeoutAt = DateTime.Now.AddSeconds(waitTime);
								// Group 1 captures the text after "File: " up to a semicolon.
								string commandPattern = @"(?:File: )(.*)(?:;)";
								Regex commandPatternRegEx = new Regex (commandPattern);

								MatchCollection m = commandPatternRegEx.Matches (currentLine);

								if (m.Count > 0) {
									FileCopied++;

									// For example, 300 of 1200 files gives 0.25, so with stepsPerc
									// 0.5 the bar goes to 0.5 + 0.5 × 0.25 = 0.625.
									float progress = (float)FileCopied / mtgaGlobal.FileCount;

									mtgaGlobal.ui.UpdateProgressBar((1f - stepsPerc)*progress + stepsPerc);
								}
							}
						}
					}
					sr.Dispose();
					// The next pass skips this many lines.
					lineCount = lines.Count;
				}catch(Exception e)
				{
					// Errors are logged and polling continues until the timeout.
					mtgaGlobal.Output ("Exception:" + e.ToString());
				}
				System.Threading.Thread.Sleep (parseWait);
			}
			mtgaGlobal.Output ("Log Parse Ended as no activity in " + waitTime + " seconds.");
		}

		public void Kill()
		{
			// Clears the progress text even when no thread is running.
			mtgaGlobal.ui.UpdateProgressText ("");
            if (parseThread != null)
            {
				parseThread.Abort();
				mtgaGlobal.Output ("Log Parse Terminated through Kill()");
			}else
			{
				mtgaGlobal.Output ("Log Parse Kill() attempted while parseThread not running.");
			}
		}

	}

} // namespace MTGALauncher
