/*
 * Null-checked delegate invocation extensions, a log-directory helper and a version-string
 * sanitizer.
 */
using System;
using System.IO;
using System.Dynamic;

namespace MTGALauncher{
	public static class Utilities{
		public static void SafeInvoke(this Action action) { if(action != null) action(); }
		public static void SafeInvoke<T1>(this Action<T1> action, T1 p1) { if(action != null) action(p1); }
		public static void SafeInvoke<T1, T2>(this Action<T1, T2> action, T1 p1, T2 p2) { if(action != null) action(p1, p2); }

		public static string GetLogPath(){
			string _output = string.Format ("{0}/Logs/",AssetDownloadManager.dataPath);

			// CreateDirectory leaves an existing folder as it is, so every call returns a path
			// that exists.
			Directory.CreateDirectory (_output);

			return _output;
		}

		public static string GetSafeVersionString(string Version)
		{
			string v = Version;

			// For example, "Editor (1.2)" becomes "Dev_Build_1.2)", then "Dev_Build_1_2)", and the
			// filter drops ")" to give "Dev_Build_1_2".
			if (v.Contains ("Editor (")) {
				v = v.Replace ("Editor (", "Dev_Build_");
			}

			v = v.Replace(".","_");
			
			char[] arr = v.ToCharArray();

			arr = Array.FindAll(arr, (c => (char.IsLetterOrDigit(c) || c == '_')));

			return new string(arr);
		}
	}
}
