/*
 * Collects small asset helpers: the download folder, MD5 hashes as lowercase hex, and the error
 * record passed to download completion handlers.
 */
using System.Text;
using System;
using System.IO;
using System.Security.Cryptography;

namespace MTGALauncher
{
    public class AssetUtil
	{

        static DirectoryInfo downloadDirectoryInfo = null;

        /// <summary>
        /// Only the Windows and OSX platform values get a real path, dataPath plus Downloads, which
        /// is created if absent and cached after the first call so later calls skip the check; any
        /// other platform gets the literal text NULL.
        /// </summary>
        public static string GetAssetDownloadPath()
        {
            if (AssetDownloadManager.platform == "Windows" || AssetDownloadManager.platform == "OSX")
            {
                if (downloadDirectoryInfo == null)
                {
                    downloadDirectoryInfo = new DirectoryInfo(Path.Combine(AssetDownloadManager.dataPath, "Downloads"));
                    if (!downloadDirectoryInfo.Exists)
                    {
                        downloadDirectoryInfo.Create();
                    }
                }

                return downloadDirectoryInfo.FullName;
            }
            else
                return "NULL";
        }

        /// <summary>
        /// Streams the file through MD5 rather than loading it whole.
        /// </summary>
        public static string GetMD5(FileInfo fileInfo)
        {
            using (MD5 md5 = MD5.Create())
            {
                using (FileStream fileStream = fileInfo.OpenRead())
                {
                    byte[] bytes = md5.ComputeHash(fileStream);
                    return GetStringFromBytes(bytes);
                }
            }
        }

        public static string GetMD5(byte[] bytes)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(bytes);
                return GetStringFromBytes(hash);
            }
        }

        /// <summary>
        /// Each byte becomes two lowercase hex digits, so a 16-byte MD5 digest yields 32
        /// characters.
        /// </summary>
        public static string GetStringFromBytes(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                sb.Append(bytes[i].ToString("x2"));
            }

            return sb.ToString();
        }
               
	}

    public class AssetError
    {
        public Exception Exception;
        public string Message;
        public object Context;

        public AssetError(Exception exception, string message, object context = null)
        {
            Exception = exception;
            Message = message;
            Context = context;
        }

        /// <summary>
        /// True only for an IOException carrying one of the two HResult values tested; a missing
        /// exception or any other type gives false.
        /// </summary>
        public bool IsOutOfDiskSpaceError()
        {
            if (Exception == null)
                return false;

            if (Exception is IOException
                && (Exception.HResult == -2147024857 || Exception.HResult == -2147024784))
            {
                return true;
            }
            return false;
        }
    }
}
