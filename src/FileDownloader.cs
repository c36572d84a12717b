using System;
using System.Collections.Generic;
using System.IO;

namespace MTGALauncher
{
	public class FileDownloadRequest
	{
		public Uri DownloadUri { get; private set; }
		public FileInfo DownloadTargetFile { get; private set; }
		public Action<FileDownloadResponse> OnComplete { get; private set; }

		public FileDownloadRequest(Uri downloadUri, FileInfo downloadTargetFile, Action<FileDownloadResponse> onComplete)
		{
			DownloadUri = downloadUri;
			DownloadTargetFile = downloadTargetFile;
			OnComplete = onComplete;
		}
	}

	/// <summary>
	/// A success carries DownloadedFile and MD5, a failure only Error, a cancelled download only
	/// Cancelled.
	/// </summary>
	public class FileDownloadResponse
	{
		public Uri Uri { get; private set; }
		public FileInfo DownloadedFile { get; private set; }
		public string MD5 { get; private set; }
		public AssetError Error { get; private set; }
		public bool Cancelled { get; private set; }

		public FileDownloadResponse(Uri uri, FileInfo downloadedFile, string md5)
		{
			Uri = uri;
			DownloadedFile = downloadedFile;
			MD5 = md5;
		}

		public FileDownloadResponse(Uri uri, AssetError error)
		{
			Uri = uri;
			Error = error;
		}

		public FileDownloadResponse(Uri uri, bool cancelled)
		{
			Uri = uri;
			Cancelled = cancelled;
		}
	}

	/// <summary>
	/// First-in, first-out download queue. Requests may be queued from any thread; Update starts
	/// them, at most AssetDownloadManager.MaxActiveDownloads at a time, each as a
	/// ThreadedFileDownload.
	/// </summary>
	public class FileDownloader
	{
		public static readonly FileDownloader Instance = new FileDownloader();

		public event Action<FileDownloadRequest> OnDownloadStarted;

		private readonly object queueLock = new object();
		private readonly Queue<FileDownloadRequest> queuedRequests = new Queue<FileDownloadRequest>();
		private readonly List<ThreadedFileDownload> activeDownloads = new List<ThreadedFileDownload>();
		private List<ThreadedFileDownload> cancelledDownloads;
		private Action onCancelled;

		public void QueueRequest(FileDownloadRequest request)
		{
			lock (queueLock)
			{
				queuedRequests.Enqueue(request);
			}
		}

		public void Update()
		{
			Action cancelDone = null;
			List<FileDownloadRequest> started = new List<FileDownloadRequest>();

			lock (queueLock)
			{
				activeDownloads.RemoveAll(download => download.IsComplete);

				if (onCancelled != null && cancelledDownloads.TrueForAll(download => download.IsComplete))
				{
					cancelDone = onCancelled;
					onCancelled = null;
					cancelledDownloads = null;
				}

				// The downloads are created under the lock, so a cancel from another thread
				// always sees them.
				while (queuedRequests.Count > 0 && activeDownloads.Count < AssetDownloadManager.MaxActiveDownloads)
				{
					FileDownloadRequest request = queuedRequests.Dequeue();
					activeDownloads.Add(new ThreadedFileDownload(request));
					started.Add(request);
				}
			}

			// Handlers call back into the downloader, so they run outside the lock.
			foreach (FileDownloadRequest request in started)
			{
				OnDownloadStarted?.Invoke(request);
			}

			cancelDone?.Invoke();

			AssetDownloadManager.outputProgress();
		}

		/// <summary>
		/// Drops the queued requests and cancels the running ones; onCancelled runs from Update
		/// once all of those have completed.
		/// </summary>
		public void CancelAllDownloads(Action onCancelled)
		{
			lock (queueLock)
			{
				Quit();
				cancelledDownloads = new List<ThreadedFileDownload>(activeDownloads);
				this.onCancelled = onCancelled;
			}
		}

		public void Quit()
		{
			lock (queueLock)
			{
				queuedRequests.Clear();
				foreach (ThreadedFileDownload download in activeDownloads)
				{
					download.Cancel();
				}
			}
		}
	}
}
