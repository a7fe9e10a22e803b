/*
 * Runs the standard registration page, which shows a message, an installation key and a
 * registration key, as a blocking dialog. Show fills the controls on the UI thread, then waits on
 * DialogPageState until the Register or Cancel handler resolves it. On OK it reads both key fields
 * back into its ref parameters. Register continues only once the registration key field is
 * non-empty.
 */
using System;
using MonoMac.CoreAnimation;
using MonoMac.CoreGraphics;
using MonoMac.CoreImage;
using MonoMac.CoreVideo;
using MonoMac.Foundation;
using MonoMac.AppKit;
using BelleFen.Application;
using BelleFen.Application.MonoMac;
using BelleFen.Application.UI;
using BelleFen.MonoMac.Util;

namespace BelleFen.Application.MonoMac.Pages
{
	[Register("RegistrationStandardController")]
	public class RegistrationStandardController : NSViewController
	{
		#region Members

		private DialogPageState m_pageState;

		#endregion

		#region Constructors

		/// <summary>
		/// Loads its view from the RegistrationStandard nib in the main bundle.
		/// </summary>
		public RegistrationStandardController() : base("RegistrationStandard", NSBundle.MainBundle)
		{
			m_pageState = new DialogPageState(this);
		}

		#endregion

		#region Properties

		[Outlet]
		NSButton cmdCancel { get; set; }

		[Outlet]
		NSButton cmdRegister { get; set; }

		[Outlet]
		NSTextField txtKey_Installation { get; set; }

		[Outlet]
		NSTextField txtKey_Registration { get; set; }

		[Outlet]
		NSTextView txtRegister { get; set; }

		#endregion
		
		#region Helper Methods
		
		void ReleaseDesignerOutlets()
		{
			if (cmdCancel != null) {
				cmdCancel.Dispose ();
				cmdCancel = null;
			}
			if (cmdRegister != null) {
				cmdRegister.Dispose ();
				cmdRegister = null;
			}
			if (txtKey_Installation != null) {
				txtKey_Installation.Dispose ();
				txtKey_Installation = null;
			}
			if (txtKey_Registration != null) {
				txtKey_Registration.Dispose ();
				txtKey_Registration = null;
			}
			if (txtRegister != null) {
				txtRegister.Dispose ();
				txtRegister = null;
			}
		}
		
		
		#endregion
		
		#region Overrides Methods
		
		public override void AwakeFromNib()
		{
			base.AwakeFromNib ();
			
			ApplicationBase app = ApplicationBase.Current;
			
			app.EnableDisableSideBarButtons (true);
			app.EnableDisableConfigButton (true);
			
			// Wired when the nib loads; these two handlers are the only calls here that resolve
			// m_pageState.
			this.cmdRegister.Activated += cmdRegister_Activated;
			this.cmdCancel.Activated += cmdCancel_Activated;
		}

		#endregion

		#region Event Handlers
		
		void cmdRegister_Activated (object sender, EventArgs e)
		{
			// Validate Registration Key
			if (string.IsNullOrEmpty (this.txtKey_Registration.StringValue))
			{
				// Only empty text is refused, so a key made of spaces passes; on refusal the page
				// stays open for another try.
				ApplicationBase.ShowMessageBox (ApplicationBase.MessageBoxButtons.OK, ApplicationBase.MessageBoxIcons.Warning, "You must enter a valid Registration Key.");
			}
			else
			{
				m_pageState.Continue ();	
			}
		}
		
		void cmdCancel_Activated (object sender, EventArgs e)
		{
			m_pageState.Cancel();
		}
		
		#endregion

		#region Methods

		public bool Show(string message, string installationKey, ref string registrationKey)
		{
			// Copies are needed because ref parameters cannot be captured by the anonymous methods
			// below.
			string installationKeyValue = installationKey;
			string registrationKeyValue = registrationKey;

			// Show Dialog
			ApplicationBase.Current.InvokeOnUI(delegate ()
			{
				// Set Page
				ApplicationBase.Current.SetPage (this);
				this.txtRegister.Value = message;

				// An empty incoming value leaves whatever the field already shows.
				if (!string.IsNullOrEmpty (installationKeyValue))
				{
					this.txtKey_Installation.StringValue = installationKeyValue;
				}

				if (!string.IsNullOrEmpty (registrationKeyValue))
				{
					this.txtKey_Registration.StringValue = registrationKeyValue;
				}
			});

			// Wait for Result
			m_pageState.Wait ();
			
			// Return Result
			if (m_pageState.Result == DialogPageResult.OK)
			{
				// The fields are read back inside InvokeOnUI, the same way they were written; any
				// edit to the installation key is returned as well.
				ApplicationBase.Current.InvokeOnUI(delegate ()
				{
					installationKeyValue = this.txtKey_Installation.StringValue;
					registrationKeyValue = this.txtKey_Registration.StringValue;
				});

				// Update OUT Values
				installationKey = installationKeyValue;
				registrationKey = registrationKeyValue;

				// Return
				return true;
			}
			else
			{
				// On cancel both ref values are left as they were passed in.
				return false;
			}
		}
		
		#endregion
	}
}
