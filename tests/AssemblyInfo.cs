using Xunit;

// AssetDownloadManager, FileDownloader.Instance and mtgaGlobal hold static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
