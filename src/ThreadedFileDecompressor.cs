/*
 * Runs FileDecompressor.Decompress on a BackgroundWorker started by the constructor, and passes
 * the result to an optional callback when the worker finishes.
 */
using System;
using System.ComponentModel;

namespace MTGALauncher
{
	public class ThreadedFileDecompressor : FileDecompressor
	{
		private Action<DecompressResult> onComplete;
		private BackgroundWorker backgroundWorker;
		private DecompressResult decompressResult;

		public ThreadedFileDecompressor (string compressedSourcePath, string decompressedTargetPath,
			Action<DecompressResult> onComplete) : base (compressedSourcePath, decompressedTargetPath)
		{
			this.onComplete = onComplete;
			this.backgroundWorker = new BackgroundWorker ();
			this.backgroundWorker.DoWork += new DoWorkEventHandler (DoDecompressWork);
			this.backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler (OnBackgroundWorkerCompleted);
			// Work begins at construction; there is no separate start call.
			this.backgroundWorker.RunWorkerAsync ();
		}

		protected void DoDecompressWork (object sender, DoWorkEventArgs args)
		{
			decompressResult = Decompress ();
		}

		/// <summary>
		/// Reads the result through the field set in DoDecompressWork; when the callback is null,
		/// the result is dropped.
		/// </summary>
		private void OnBackgroundWorkerCompleted (object sender, RunWorkerCompletedEventArgs args)
		{
			if(onComplete != null) {
				onComplete (decompressResult);
			}
		}

	}
}
