/*
 * Downloads one file on a BackgroundWorker started by the constructor. The body is written to a
 * "TEMP__" file beside the target and checked against Content-Length. It is then either gunzipped
 * into the target for ".mtga" targets or moved into place, and an MD5 hash is taken either way.
 * Byte counts are reported to AssetDownloadManager as data arrives. On completion the temp file is
 * removed, request.OnComplete gets a success, cancellation or error response, and IsComplete is
 * set.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;

namespace MTGALauncher
{
	public class ThreadedFileDownload
	{
		const int ByteBuffer = 512;

		private BackgroundWorker backgroundWorker;
		private FileDownloadRequest request;
		private FileDecompressor.DecompressResult decompressResult;
		/// <summary>
		/// Written on the worker thread and readable through TotalBytesRead while the download
		/// runs.
		/// </summary>
		private ulong totalBytesRead = 0;

		public ulong TotalBytesRead { get { return totalBytesRead; } }
		public bool IsComplete { get; private set; }

		public ThreadedFileDownload (FileDownloadRequest request)
		{
			this.request = request;

			backgroundWorker = new BackgroundWorker ();
			backgroundWorker.WorkerSupportsCancellation = true;
			backgroundWorker.DoWork += DoDownloadWork;
			backgroundWorker.RunWorkerCompleted += OnBackgroundWorkerCompleted;
			backgroundWorker.RunWorkerAsync (request);
		}

		public void Cancel ()
		{
			if (backgroundWorker != null) {
				// Only requests cancellation; the read loop notices after its next chunk, and
				// completion reports the download as cancelled.
				backgroundWorker.CancelAsync ();
			}
		}

		private void DoDownloadWork (object sender, DoWorkEventArgs args)
		{
			var webRequest = WebRequest.Create (request.DownloadUri);

			// 60 seconds, given in milliseconds, for obtaining the response.
			webRequest.Timeout = 60000;

			// Exceptions from here, such as timeouts or HTTP errors, are caught by
			// BackgroundWorker and reach OnBackgroundWorkerCompleted as args.Error.
			using (var webResponse = webRequest.GetResponse ()) {
				HandleFileStream (webResponse, request, sender as BackgroundWorker, args);
			}
		}

		private void HandleFileStream (WebResponse webResponse, FileDownloadRequest downloadRequest, BackgroundWorker backgroundWorker, DoWorkEventArgs args)
		{
			var tempFile = GetTempFileInfo (downloadRequest.DownloadTargetFile);

			using (var responseStream = webResponse.GetResponseStream ()) {
				if (!tempFile.Directory.Exists) {
					tempFile.Directory.Create ();
				}

				totalBytesRead = 0;

				using (var fileStream = tempFile.Create ()) {
					byte[] buffer = new byte[ByteBuffer];
					int read = 0;
					do {
						read = responseStream.Read (buffer, 0, buffer.Length);

						// On the final read, read is 0 and this writes nothing.
						fileStream.Write (buffer, 0, read);

						if (read != 0) { // only add to totalBytesRead if legit data was read.
							totalBytesRead += (ulong)read;

							// Update the static size "current" value for this file
							AssetDownloadManager.update_activeDownloadLength (downloadRequest.DownloadTargetFile.Name, totalBytesRead);
						}

						// Returning here leaves a partial temp file, which the completion handler
						// deletes.
						if (backgroundWorker.CancellationPending) {
							args.Cancel = true;
							return;
						}
					} while(read > 0);
				}
			}

			// ensure temp file is correct lenthe
			tempFile = GetTempFileInfo (downloadRequest.DownloadTargetFile);
			// Catches truncated transfers. If the server sends no Content-Length, ContentLength is
			// -1 and there is nothing to check against.
			if (webResponse.ContentLength >= 0 && tempFile.Length != webResponse.ContentLength) {

				// The last URI segment is used only in the message.
				string fileDownloaded = webResponse.ResponseUri.Segments[webResponse.ResponseUri.Segments.Length - 1];
				string errorMessage = string.Format ("Invalid file length {0} {1}/{2} downloaded to {3}", fileDownloaded, tempFile.Length, webResponse.ContentLength, tempFile.FullName);
				mtgaGlobal.Output (errorMessage);

				// Thrown on the worker thread, so it reaches the completion handler as args.Error
				// and is reported as an error.
				throw new InvalidDataException (errorMessage);
			}

			string downloadMD5 = "";
			// Reported only after the length check passes.
			AssetDownloadManager.update_downloadedLength (downloadRequest.DownloadTargetFile.Name);
            FileInfo downloadFile = null;

			if (NeedsDecompressing ()) {
				// final filename cannot have 'TEMP__' in front of it
				// we need to get rid of the temp file.

				FileDecompressor decompressor = new FileDecompressor (tempFile.FullName, downloadRequest.DownloadTargetFile.FullName);

				// Decompresses from the temp file straight to the final path.
				decompressResult = decompressor.Decompress ();

				if (decompressResult.Error == null) {
					File.Delete (tempFile.FullName);
					downloadMD5 = decompressResult.FileHash;
				} else {
					// decompress failed...
					args.Result = new FileDownloadResponse (request.DownloadUri, decompressResult.Error);
					return;
				}
			} else {
				// The hash is taken before the move, from the same bytes.
				downloadMD5 = AssetUtil.GetMD5 (tempFile);
				// MoveTo throws if the target already exists.
				tempFile.MoveTo (downloadRequest.DownloadTargetFile.FullName);
			}

			downloadFile = new FileInfo (downloadRequest.DownloadTargetFile.FullName);
			args.Result = new FileDownloadResponse (downloadRequest.DownloadUri, downloadFile, downloadMD5);
		}

		private void OnBackgroundWorkerCompleted (object sender, RunWorkerCompletedEventArgs  args)
		{
			// Also runs after success, when the temp file has already been moved or deleted;
			// FileInfo.Delete does nothing for a missing file.
			if (request.DownloadTargetFile != null) {
				var tempFile = GetTempFileInfo (request.DownloadTargetFile);
				// if this call throws we just want to continue onward, it is only removing a tempfile.
				try {
					tempFile.Delete ();
				} catch (Exception) {
					mtgaGlobal.Output (string.Format ("Failed to delete file {0}", tempFile.FullName));
				}
			}


			// args.Result can't be read when Cancelled or Error is set, so each of those cases
			// builds its own response.
			if (args.Cancelled) {
				var response = new FileDownloadResponse (request.DownloadUri, true);
				if (request.OnComplete != null) {
					request.OnComplete (response);
				}
				IsComplete = true;
			} else if (args.Error != null) {
				AssetError error = null;
				WebException webEx = args.Error as WebException;
				if (webEx != null) { // WebEx includes DNS errors
					HttpWebResponse hwr = webEx.Response as HttpWebResponse;
					string responseCode = string.Empty;
					if (hwr != null) {
						responseCode = string.Format ("response code: {0} {1}", hwr.StatusCode, hwr.StatusDescription);
					} else {
						// Without an HTTP response, such as on a name-resolution failure, the
						// WebExceptionStatus number is reported instead.
						responseCode = string.Format ("status code: {0}", (int)webEx.Status);
					}
					error = new AssetError (args.Error, string.Format ("{0} - {1} : {2}", responseCode, args.Error.GetType (), args.Error.Message), null);
				} else {
					error = new AssetError (args.Error, string.Format ("{0} : {1}", args.Error.GetType (), args.Error.Message), null);
				}

				var response = new FileDownloadResponse (request.DownloadUri, error);

				if (request.OnComplete != null) {
					request.OnComplete (response);
				}
				IsComplete = true;
			} else {
				if (request.OnComplete != null) {
					request.OnComplete (args.Result as FileDownloadResponse);
				}
				IsComplete = true;
			}
		}

		private FileInfo GetTempFileInfo (FileInfo original)
		{
			string tempFileName = string.Format ("TEMP__{0}", original.Name);
			// For example, dir/a.mtga becomes dir/TEMP__a.mtga.
			string tempFilePath = string.Format ("{0}{1}{2}", original.DirectoryName, Path.DirectorySeparatorChar, tempFileName);

			return new FileInfo (tempFilePath);
		}

		public bool NeedsDecompressing ()
		{
			// The comparison is exact and case-sensitive, so ".MTGA" is not decompressed.
			return request.DownloadTargetFile.Extension == ".mtga";
		}

	}
}
