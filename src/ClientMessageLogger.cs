using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Wizards.MDN;

namespace MTGALauncher
{
	/// <summary>
	/// Sends BI messages to the BI service, which is outside this project, and keeps messages for
	/// the next launcher session.
	/// </summary>
	public static class ClientMessageLogger
	{
		public enum LogLevel
		{
			INFO,
			ERROR,
			Info
		}

		public enum MessageType
		{
			ManifestDlStart,
			ManifestDlFailed,
			OnManifestDlStart,
			OnManifestDlFailed,
			OnManifestDlSuccess,
			AssetDlNormal,
			AssetDlCheckFiles,
			AssetDlFailed,
			AssetDlError,
			DlBundleStart,
			UpgradeData,
			ReinstallData,
			NPEInstallData,
			InstallData
		}

		public static string BIServiceURL = "https://bi.launcher.example/messages";

		public static MessageType BItype;

		private static string StagedMessagesPath { get { return mtgaGlobal.logFolder + "StagedBIMessages.json"; } }

		/// <summary>
		/// Posts in the background; the caller does not wait for the answer.
		/// </summary>
		public static void SendMessage(LogLevel level, MessageType type, JObject message)
		{
			JObject body = new JObject();
			body.Add("Level", level.ToString());
			body.Add("Type", type.ToString());
			body.Add("UserID", BIManager.UserID);
			body.Add("Message", message);
			string bodyText = body.ToString(Formatting.None);

			mtgaGlobal.Output("BI " + bodyText);

			MdnWebRequest request = MdnWebRequest.Post(BIServiceURL, bodyText);
			request.SetRequestHeader("Content-Type", "application/json");
			request.SetBody(bodyText);
			request.Send();
		}

		public static void StageMessage(JObject message)
		{
			File.AppendAllText(StagedMessagesPath, message.ToString(Formatting.None) + Environment.NewLine);
		}

		/// <summary>
		/// Returns the staged messages in the order they were staged, or null when none are
		/// staged. The file is removed, so each message is sent once.
		/// </summary>
		public static List<JObject> RetrieveStagedMessages()
		{
			if (!File.Exists(StagedMessagesPath))
				return null;

			List<JObject> messages = new List<JObject>();
			foreach (string line in File.ReadAllLines(StagedMessagesPath))
				messages.Add(JObject.Parse(line));
			File.Delete(StagedMessagesPath);
			return messages;
		}
	}
}
