/*
 * Reports an available update without opening a window: it sends the parsed version parts and a
 * critical flag through ResponseHandler as an eUpdateAvailable response. The constructor or
 * UpdateVersion fills the fields first, so the response carries the latest version given.
 */
using System;
using Gardalia.Interfaces;
using Gardalia.Mac;

namespace MacClient.UI
{
	internal class UpdateAvailableDialog : IUpdateAvailableDialog
	{
		private int major;
		private int minor;
		private int build;
		private int revision;
		private bool minimum;

		public UpdateAvailableDialog(string newVersion, bool minimum)
		{
			SetVersion(newVersion, minimum);
		}
		
		#region IUpdateAvailableDialog implementation
		public void UpdateVersion(string newVersion, bool minimum)
		{
			SetVersion(newVersion, minimum);
			ShowWindowDialog();
		}

		private void SetVersion(string newVersion, bool minimum)
		{
			string[] arr = newVersion.Split('.');
			major = int.Parse(arr[0]);
			minor = int.Parse(arr[1]);
			build = int.Parse(arr[2]);
			revision = int.Parse(arr[3]);
			this.minimum = minimum;
		}
		#endregion
		
		#region IDialog implementation
		public event System.ComponentModel.CancelEventHandler Closing;

		public event EventHandler Closed;
		
		public void ShowWindow()
		{
		}
		
		public GardaliaDialogResult ShowWindowDialog()
		{
			// Builds one response: start it, set each argument, then execute and complete it.
			ResponseHandler.ResponseStart(ResponseType.eUpdateAvailable, 0);
			ResponseHandler.ResponseSetIntArgument("major", major);
			ResponseHandler.ResponseSetIntArgument("minor", minor);
			ResponseHandler.ResponseSetIntArgument("build", build);
			ResponseHandler.ResponseSetIntArgument("revision", revision);
			ResponseHandler.ResponseSetIntArgument("updatecritical", minimum ? 1 : 0);
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
			
			// Always returns Cancel, the same value the GardaliaDialogResult property reports.
			return GardaliaDialogResult.Cancel;
		}
		
		public void CloseWindow()
		{
			
		}
		
		public void FlashWindow()
		{
		}
		
		public GardaliaDialogResult GardaliaDialogResult {
			get {
				return GardaliaDialogResult.Cancel;
			}
		}
		
		
		public void Dispose()
		{
		}
		#endregion
	}


}
