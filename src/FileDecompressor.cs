/*
 * Decompresses a gzip file to a target path in one synchronous call. It reports either the written
 * file and its MD5 hash, or an error, in a DecompressResult. Data is streamed through a 4096-byte
 * per-instance buffer.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace MTGALauncher
{
	/**
	 * FileDecompressor expects to be fed the full path to the compressed
	 * file source (.gz compressed) and the target location
	 */
	public class FileDecompressor
	{
		protected readonly string compressedSourcePath;
		protected readonly string decompressedTargetPath;
		/// <summary>
		/// The buffer belongs to the instance, so two concurrent Decompress calls on one instance
		/// would share it.
		/// </summary>
		protected byte[] buffer = new byte[4096];

		public FileDecompressor (string compressedSourcePath, string decompressedTargetPath)
		{
			this.compressedSourcePath = compressedSourcePath;
			this.decompressedTargetPath = decompressedTargetPath;
		}

		public DecompressResult Decompress ()
		{
			int bytesRead = 0;

			AssetError decompressError = null;

			try {
				using (FileStream compressedInStream = File.OpenRead (compressedSourcePath)) {
					// File.Create overwrites an existing target.
					using (FileStream decompressedOutStream = File.Create (decompressedTargetPath)) {
						using (GZipStream readZip = new GZipStream (compressedInStream, CompressionMode.Decompress)) {
							bytesRead = readZip.Read (buffer, 0, buffer.Length);
							// Read returns 0 only at the end of the stream, so this loop copies
							// the whole decompressed content.
							while (bytesRead != 0) {
								decompressedOutStream.Write (buffer, 0, bytesRead);
								bytesRead = readZip.Read (buffer, 0, buffer.Length);
							}
						}
					}
				}
			} catch (Exception e) {
				// Removes partial output so a failed run leaves no truncated file at the target;
				// the compressed source is kept.
				if (File.Exists (decompressedTargetPath)) {
					File.Delete (decompressedTargetPath);
				}

				mtgaGlobal.Output (string.Format ("Error decompressing file {0} to {1} : {2}", compressedSourcePath, decompressedTargetPath, e.Message));
				decompressError = new AssetError (e, string.Format ("Error decompressing file {0} to {1} : {2}", compressedSourcePath, decompressedTargetPath, e.Message), null);
			}

			DecompressResult result = new DecompressResult ();

			if (decompressError != null) {
				// if there was a decompress error, pass it back to the caller
				result.Error = decompressError;
			} else {
				// The hash is computed from the written file after all streams are closed.
				result.FileInfo = new FileInfo (decompressedTargetPath);
				result.FileHash = AssetUtil.GetMD5 (result.FileInfo);
			}

			return result;
		}

		/**
		* Public interface for the results of a file decompress
		*/
		public class DecompressResult
		{
			public FileInfo FileInfo;
			public string FileHash;
			public AssetError Error;
		}
	}

}
