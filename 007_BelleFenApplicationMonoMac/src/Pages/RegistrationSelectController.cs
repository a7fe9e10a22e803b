/*
 * Runs the registration-type choice page as a blocking dialog. Show sets up the page on the UI
 * thread through InvokeOnUI, then blocks the calling thread on the shared DialogPageState until a
 * button handler wired in AwakeFromNib calls Continue or Cancel. Each choice button continues with
 * OK and its own result code, which Show maps back to a type name through the ref parameter.
 * Cancel makes Show return false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MonoMac.CoreAnimation;
using MonoMac.CoreGraphics;
using MonoMac.CoreImage;
using MonoMac.CoreVideo;
using MonoMac.Foundation;
using MonoMac.AppKit;
using BelleFen.Application;
using BelleFen.Application.MonoMac;
using BelleFen.Util;
using BelleFen.Util.Extensions;
using BelleFen.MonoMac.Util;

namespace BelleFen.Application.MonoMac.Pages
{
	[Register("RegistrationSelectController")]
	public class RegistrationSelectController : NSViewController
	{
		#region Members

		/// <summary>
		/// Carries the dialog result and result code from the UI-thread button handlers to the
		/// thread blocked in Show.
		/// </summary>
		private DialogPageState m_pageState;

		#endregion

		#region Constructors

		/// <summary>
		/// Loads its view from the RegistrationSelect nib in the main bundle.
		/// </summary>
		public RegistrationSelectController() : base("RegistrationSelect", NSBundle.MainBundle)
		{
			m_pageState = new DialogPageState(this);
		}

		#endregion

		#region Properties

		[Outlet]
		NSButton cmdCancel { get; set; }

		[Outlet]
		NSButton cmdStandard { get; set; }

		[Outlet]
		NSButton cmdTrial { get; set; }

		[Outlet]
		NSButton cmdUniqueSiteCode { get; set; }

		[Outlet]
		NSBox gbStandard { get; set; }

		[Outlet]
		NSBox gbTrial { get; set; }

		[Outlet]
		NSBox gbUniqueSiteCode { get; set; }

		[Outlet]
		NSTextField txtStandard { get; set; }

		[Outlet]
		NSTextField txtTrial { get; set; }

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
			if (cmdStandard != null) {
				cmdStandard.Dispose ();
				cmdStandard = null;
			}
			if (cmdTrial != null) {
				cmdTrial.Dispose ();
				cmdTrial = null;
			}
			if (cmdUniqueSiteCode != null) {
				cmdUniqueSiteCode.Dispose ();
				cmdUniqueSiteCode = null;
			}
			if (txtStandard != null) {
				txtStandard.Dispose ();
				txtStandard = null;
			}
			if (txtTrial != null) {
				txtTrial.Dispose ();
				txtTrial = null;
			}
			if (txtUniqueSiteCode != null) {
				txtUniqueSiteCode.Dispose ();
				txtUniqueSiteCode = null;
			}
			if (gbTrial != null) {
				gbTrial.Dispose ();
				gbTrial = null;
			}
			if (gbUniqueSiteCode != null) {
				gbUniqueSiteCode.Dispose ();
				gbUniqueSiteCode = null;
			}
			if (gbStandard != null) {
				gbStandard.Dispose ();
				gbStandard = null;
			}
		}
		
		
		#endregion
		
		#region Overrides Methods
		
		/// <summary>
		/// Runs when the nib loads, so the buttons are wired here; until then no handler exists to
		/// resolve the page state Show waits on.
		/// </summary>
		public override void AwakeFromNib()
		{
			base.AwakeFromNib ();
			
			ApplicationBase app = ApplicationBase.Current;
			
			app.EnableDisableSideBarButtons (true);
			app.EnableDisableConfigButton (true);
			
			this.cmdTrial.Activated += cmdTrial_Activated;
			this.cmdUniqueSiteCode.Activated += cmdUniqueSiteCode_Activated;
			this.cmdStandard.Activated += cmdStandard_Activated;
			this.cmdCancel.Activated += cmdCancel_Activated;
		}

		#endregion

		#region Event Handlers

		void cmdTrial_Activated(object sender, EventArgs e)
		{
			// Result codes are shared with Show's switch: 101 is Trial, 102 is UniqueSiteCode and
			// 103 is Standard.
			m_pageState.Continue(DialogPageResult.OK, 101);
		}
		
		void cmdUniqueSiteCode_Activated(object sender, EventArgs e)
		{
			m_pageState.Continue(DialogPageResult.OK, 102);
		}
		
		void cmdStandard_Activated(object sender, EventArgs e)
		{
			m_pageState.Continue(DialogPageResult.OK, 103);
		}
		
		void cmdCancel_Activated(object sender, EventArgs e)
		{
			m_pageState.Cancel();
		}
		
		#endregion

		#region Methods
		
		public bool Show(SortedList<string, object> variables, IEnumerable<string> registrationTypes, ref string registrationType)
		{
			// Show Dialog
			ApplicationBase.Current.InvokeOnUI(delegate ()
			{
				// Set Page
				ApplicationBase.Current.SetPage (this);

				// The stored value is cast to TimeSpan, so any other type under this key throws.
				if (variables.ContainsKey ("Registration.Trial.Period"))
				{
					TimeSpan trialPeriod = (TimeSpan)variables["Registration.Trial.Period"];
					// Days are truncated, so 14.75 days gives 14; SortedList.Add throws if the
					// Days key is already in the caller's list.
					variables.Add ("Registration.Trial.Period.Days", (int)trialPeriod.TotalDays);
				}

				// Each text is a resource template with the variables, including the derived Days
				// entry, substituted in.
				txtTrial.StringValue = Util.Resources.Strings.GetString ("Resources.Strings.txtRegistrationSelect_Trial.txt").ReplaceVariables(variables);
				txtUniqueSiteCode.StringValue = Util.Resources.Strings.GetString ("Resources.Strings.txtRegistrationSelect_UniqueSiteCode.txt").ReplaceVariables(variables); 
				txtStandard.StringValue = Util.Resources.Strings.GetString ("Resources.Strings.txtRegistrationSelect_Standard.txt").ReplaceVariables(variables); 

				// Only the Trial and UniqueSiteCode boxes depend on the allowed types; the
				// Standard box keeps its nib visibility.
				gbTrial.Hidden = !registrationTypes.Contains ("Trial");
				gbUniqueSiteCode.Hidden = !registrationTypes.Contains ("UniqueSiteCode");

			});
			
			// Wait for Result
			m_pageState.Wait ();
			
			// Return Result
			if (m_pageState.Result == DialogPageResult.OK)
			{
				// An OK with any other code leaves registrationType unchanged and still returns
				// true.
				switch (m_pageState.ResultCode)
				{
					case 101: registrationType = "Trial"; break;
					case 102: registrationType = "UniqueSiteCode"; break;
					case 103: registrationType = "Standard"; break;
				}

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
