/*
 * Runs a blocking change-password page. Show puts the page and the supplied values on screen
 * through InvokeOnUI, then waits on a DialogPageState that the Change Password and Cancel button
 * handlers signal. The handlers are wired in AwakeFromNib. Only an accepted result reads the three
 * fields back into the caller's ref arguments.
 */
using System;

using MonoMac.Foundation;
using MonoMac.AppKit;

using BelleFen.MonoMac.Util;
using BelleFen.Application.MonoMac;
using BelleFen.Application.UI;

using ApplicationBase = BelleFen.Application.MonoMac.ApplicationBase;

namespace BelleFen.Authenticator.MonoMac.Pages
{
	[Register ("ChangePasswordController")]
	public partial class ChangePasswordController
		: NSViewController
	{
		#region Constructors

		/// <summary>
		/// Loads the "ChangePassword" nib from the main bundle and creates the page state, so Show
		/// can wait on it.
		/// </summary>
		public ChangePasswordController ()
			: base ("ChangePassword", NSBundle.MainBundle)
		{
			m_pageState = new DialogPageState (this);
		}

		#endregion Constructors

		#region NSViewController Members

		/// <summary>
		/// Outlets are connected only once the nib has loaded, so the button handlers are attached
		/// here rather than in the constructor.
		/// </summary>
		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();

			var app = ApplicationBase.Current;

			app.EnableDisableSideBarButtons (true);
			app.EnableDisableConfigButton (true);

			cmdChangePassword.Activated += cmdChangePassword_Activated;
			cmdCancel.Activated += cmdCancel_Activated;
		}

		#endregion NSViewController

		#region Public Members

		public ChangePasswordAction Show (UserInformation userInformation, ref string passwordOld, ref string passwordNew, ref string passwordConfirm)
		{
			// Ref parameters cannot be captured by a lambda in C#, so the values are copied into
			// locals that the InvokeOnUI actions can read and write.
			string passwordOldValue = passwordOld;
			string passwordNewValue = passwordNew;
			string passwordConfirmValue = passwordConfirm;

			ApplicationBase.Current.InvokeOnUI (new Action (() => {
				ApplicationBase.Current.SetPage (this);

				txtUsername.StringValue = userInformation.Username;

				// A supplied current password fills the field and locks it, so the user only
				// enters the new password and its confirmation.
				if (!String.IsNullOrEmpty (passwordOldValue)) {
					txtPassword_Current.StringValue = passwordOldValue;
					txtPassword_Current.Enabled = false;
				} else {
					txtPassword_Current.StringValue = String.Empty;
					txtPassword_Current.Enabled = true;
				}

				if (!String.IsNullOrEmpty (passwordNewValue)) {
					txtPassword_New.StringValue = passwordNewValue;
				} else {
					txtPassword_New.StringValue = String.Empty;
				}

				if (!String.IsNullOrEmpty (passwordConfirmValue)) {
					txtPassword_Confirm.StringValue = passwordConfirmValue;
				} else {
					txtPassword_Confirm.StringValue = String.Empty;
				}
			}));

			// Waits until one of the button handlers signals the page state through Continue or
			// Cancel.
			m_pageState.Wait ();

			if (m_pageState.Result == DialogPageResult.Accept) {
				// The fields are read back on the UI thread, and the ref arguments are assigned
				// only on this path, so after a cancel the caller keeps its original values.
				ApplicationBase.Current.InvokeOnUI (new Action (() => {
					passwordOldValue = txtPassword_Current.StringValue;
					passwordNewValue = txtPassword_New.StringValue;
					passwordConfirmValue = txtPassword_Confirm.StringValue;
				}));

				passwordOld = passwordOldValue;
				passwordNew = passwordNewValue;
				passwordConfirm = passwordConfirmValue;

				return ChangePasswordAction.ChangePassword;
			}

			return ChangePasswordAction.Cancel;
		}

		#endregion Public Members

		#region Event Handlers

		private void cmdChangePassword_Activated (object sender, EventArgs e)
		{
			m_pageState.Continue ();
		}

		private void cmdCancel_Activated (object sender, EventArgs e)
		{
			m_pageState.Cancel ();
		}

		#endregion Event Handlers

		#region Private Members

		/// <summary>
		/// Shared by Show and both button handlers to pass the user's choice back to the waiting
		/// caller.
		/// </summary>
		private DialogPageState m_pageState;

		#endregion Private Members
	}
}
