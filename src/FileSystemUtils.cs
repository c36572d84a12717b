using System.IO;

namespace MTGALauncher
{
	public static class FileSystemUtils
	{
		/// <summary>
		/// Bytes free to the current user on the drive that holds path.
		/// </summary>
		public static ulong GetAvailableBytes(string path)
		{
			return (ulong)new DriveInfo(Path.GetPathRoot(path)).AvailableFreeSpace;
		}
	}
}
