/*
 * Runs the unique site code page as a blocking dialog. Show writes the message and any existing
 * code on the UI thread, waits on DialogPageState, and on OK reads the code field back into its
 * ref parameter. The Register handler continues only when the code field is non-empty. Cancel
 * makes Show return false and leaves the ref value as passed.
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
	[Register("RegistrationUniqueSiteCodeController")]
	public class RegistrationUniqueSiteCodeController : NSViewController
	{
		#region Members

		private DialogPageState m_pageState;

		#endregion

		#region Constructors

		/// <summary>
		/// Loads its view from the RegistrationUniqueSiteCode nib in the main bundle.
		/// </summary>
		public RegistrationUniqueSiteCodeController() : base("RegistrationUniqueSiteCode", NSBundle.MainBundle)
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
		NSTextView txtRegister { get; set; }

		[Outlet]
		NSTextField txtUniqueSiteCode { get; set; }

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
			if (txtRegister != null) {
				txtRegister.Dispose ();
				txtRegister = null;
			}
			if (txtUniqueSiteCode != null) {
				txtUniqueSiteCode.Dispose ();
				txtUniqueSiteCode = null;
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
			
			// These handlers are the only calls here that resolve m_pageState, so they must be
			// wired before Show waits.
			this.cmdRegister.Activated += cmdRegister_Activated;
			this.cmdCancel.Activated += cmdCancel_Activated;
		}

		#endregion

		#region Event Handlers
		
		void cmdRegister_Activated (object sender, EventArgs e)
		{
			// Validate Unique Site Code
			if (string.IsNullOrEmpty (this.txtUniqueSiteCode.StringValue))
			{
				// Whitespace-only text passes this check; on refusal the page stays open for
				// another try.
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

		public bool Show(string message, ref string uniqueSiteCode)
		{
			// Copied because a ref parameter cannot be captured by the anonymous methods below;
			// the copy also carries the result back out.
			string uniqueSiteCodeValue = uniqueSiteCode;

			// Show Dialog
			ApplicationBase.Current.InvokeOnUI(delegate ()
			{
				// Set Page
				ApplicationBase.Current.SetPage (this);
				this.txtRegister.Value = message;

				// An empty incoming code leaves the field's current text in place.
				if (!string.IsNullOrEmpty (uniqueSiteCodeValue))
				{
					this.txtUniqueSiteCode.StringValue = uniqueSiteCodeValue;
				}
			});

			// Wait for Result
			m_pageState.Wait ();
			
			// Return Result
			if (m_pageState.Result == DialogPageResult.OK)
			{
				// Return Dialog Values
				ApplicationBase.Current.InvokeOnUI(delegate ()
				{
					// The field is read on the UI thread, just as it was written.
					uniqueSiteCodeValue = this.txtUniqueSiteCode.StringValue;
				});

				// Update OUT Values
				uniqueSiteCode = uniqueSiteCodeValue;

				return true;
			}
			else
			{
				return false;
			}
		}
		
		#endregion
	}
}
