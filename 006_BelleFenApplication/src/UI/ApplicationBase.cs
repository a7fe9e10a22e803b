using System;
using System.IO;

using BelleFen.Application.Zander;
using BelleFen.Logging;

namespace BelleFen.Application.UI
{
	/// <summary>
	/// An application with a user interface: message boxes, the exception display, the message of
	/// the day, notices and the about box, each shown by the front end's On* override.
	/// </summary>
	public abstract class ApplicationBase : BelleFen.Application.ApplicationBase
	{
		public enum MessageBoxButtons
		{
			OK,
			OKCancel,
			YesNo,
			YesNoCancel,
		}

		public enum MessageBoxIcons
		{
			Information,
			Exclamation,
			Warning,
			Error,
			Stop,
		}

		public enum MessageBoxResults
		{
			Error,
			OK,
			Cancel,
			Yes,
			No,
		}

		protected ApplicationBase() : base()
		{
		}

		public static new ApplicationBase Current
		{
			get { return BelleFen.Application.ApplicationBase.Current as ApplicationBase; }
		}

		#region Static Methods

		/// <summary>
		/// Shows a message; the format is only filled when arguments are given.
		/// </summary>
		public static MessageBoxResults ShowMessageBox(MessageBoxButtons buttons, MessageBoxIcons icon, string format, params object[] args)
		{
			string message = (args == null || args.Length == 0) ? format : string.Format(format, args);
			return Current.OnShowMessageBox(buttons, icon, message);
		}

		public static MessageBoxResults ShowMessageBox(MessageBoxButtons buttons, MessageBoxIcons icon, StringWriter writer)
		{
			return Current.OnShowMessageBox(buttons, icon, writer.ToString());
		}

		public static void ShowException(Exception ex, bool isFatal)
		{
			Log.WriteException(ex);
			Current.OnShowException(ex, isFatal);
		}

		/// <summary>
		/// Asks the server for the message of the day and shows it when it is newer than the one
		/// shown last ("MOTD.LastShown"), or always when forced.
		/// </summary>
		public static void ShowMOTD(bool force)
		{
			var application = Current;
			var connection = application.Connection;
			if (connection == null || !connection.IsConnected)
			{
				if (force)
				{
					ShowMessageBox(MessageBoxButtons.OK, MessageBoxIcons.Information, "The message of the day needs a connection to the server.");
				}
				return;
			}

			using (var packetResponse = connection.Send("MessageOfTheDay"))
			{
				string message = (packetResponse.Success && packetResponse.Parameters.ContainsKey("Message")) ? (string)packetResponse.Parameters["Message"] : string.Empty;
				if (string.IsNullOrEmpty(message))
				{
					if (force)
					{
						ShowMessageBox(MessageBoxButtons.OK, MessageBoxIcons.Information, "There is no message of the day.");
					}
					return;
				}

				DateTime lastSet = packetResponse.Parameters.ContainsKey("LastSet") ? (DateTime)packetResponse.Parameters["LastSet"] : DateTime.MinValue;
				if (force || lastSet > application.Settings["MOTD.LastShown"].CastValue<DateTime>())
				{
					application.OnShowMOTD(message, lastSet);
					application.Settings["MOTD.LastShown"].Value = lastSet;
				}
			}
		}

		#endregion

		#region UI Abstract Methods

		protected abstract MessageBoxResults OnShowMessageBox(MessageBoxButtons buttons, MessageBoxIcons icon, string message);

		protected abstract void OnShowNotice(string title, string messageRtf);

		protected abstract void OnShowMOTD(string message, DateTime lastSet);

		protected abstract void OnShowAbout();

		#endregion
	}
}
