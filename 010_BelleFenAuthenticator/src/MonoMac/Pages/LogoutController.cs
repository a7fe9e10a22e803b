/*
 * Shows the logged-in user's details on a page and waits until one of five buttons is clicked,
 * then returns that button's LogoutAction. Show hands the label updates to the UI thread, then
 * waits on the shared DialogPageState. Each button handler calls Continue with OK and its own
 * action code, which ends the wait. AwakeFromNib attaches those handlers, so it must run before a
 * click can end Show's wait.
 */
using System;

using BelleFen.MonoMac.Util;
using MonoMac.Foundation;
using MonoMac.AppKit;

using BelleFen.Application.MonoMac;

namespace BelleFen.Authenticator.MonoMac.Pages
{
	public partial class LogoutController : NSViewController
	{
		/// <summary>
		/// Shared between Show, which waits on it, and the button handlers, which set its result
		/// and end the wait.
		/// </summary>
		private DialogPageState m_pageState;
		
		#region Constructors

		// Call to load from the XIB/NIB file
		public LogoutController () : base("Logout", NSBundle.MainBundle)
		{
			m_pageState = new DialogPageState(this);
		}

		#endregion

		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();

			var app = ApplicationBase.Current;
			app.EnableDisableSideBarButtons (true);
			app.EnableDisableConfigButton (true);

			cmdChangePassword.Activated += cmdChangePassword_Activated;
			cmdLoginScript.Activated += cmdLoginScript_Activated;
			cmdMessageOfTheDay.Activated += cmdMessageOfTheDay_Activated;
			cmdGoToServer.Activated += cmdGoToServer_Activated;
			cmdLogOff.Activated += cmdLogOff_Activated;
		}

		public LogoutAction Show (UserInformation userInformation, DateTime loginTime)
		{
			ApplicationBase.Current.InvokeOnUI (new Action (() => {
				var app = ApplicationBase.Current;
				app.SetPage(this);

				lblFullName.StringValue = userInformation.FullName;
				lblDomain.StringValue = userInformation.Domain;
				lblUsername.StringValue = userInformation.Username;
				// hh is the 12-hour clock, so 14:05:09 shows as 02:05:09 PM.
				lblLoginTime.StringValue = loginTime.ToString("(yyyy-MM-dd) hh:mm:ss tt");
			}));
			
			m_pageState.Wait();
			
			// ResultCode holds the int that a handler passed to Continue, cast back to the action.
			return (LogoutAction)m_pageState.ResultCode;
		}

		private void cmdChangePassword_Activated (object sender, EventArgs e)
		{
			m_pageState.Continue(DialogPageResult.OK, (int)LogoutAction.ChangePassword);
		}

		private void cmdLoginScript_Activated (object sender, EventArgs e)
		{
			m_pageState.Continue(DialogPageResult.OK, (int)LogoutAction.LoginScript);
		}

		private void cmdMessageOfTheDay_Activated (object sender, EventArgs e)
		{
			m_pageState.Continue(DialogPageResult.OK, (int)LogoutAction.MessageOfTheDay);
		}

		private void cmdGoToServer_Activated (object sender, EventArgs e)
		{
			m_pageState.Continue(DialogPageResult.OK, (int)LogoutAction.GoToServer);
		}

		private void cmdLogOff_Activated (object sender, EventArgs e)
		{
			m_pageState.Continue(DialogPageResult.OK, (int)LogoutAction.LogOff);
		}
	}
}
