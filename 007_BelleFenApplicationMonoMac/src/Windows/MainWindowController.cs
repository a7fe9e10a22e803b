/*
 * Controls the main window: a toolbar of link buttons and a config button, a logo and title, and a
 * content area that shows one page at a time. AwakeFromNib sets up the toolbar from application
 * settings and embedded images, and wires handlers that open configured URLs or the config screen.
 * EnableDisableSideBarButtons and EnableDisableConfigButton keep their flags in fields, so a call
 * made before the nib loads is applied when AwakeFromNib runs. SetPage swaps the content area for
 * a page controller's view.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using MonoMac.CoreAnimation;
using MonoMac.CoreGraphics;
using MonoMac.CoreImage;
using MonoMac.CoreVideo;
using MonoMac.Foundation;
using MonoMac.AppKit;
using BelleFen.Application;
using BelleFen.Application.MonoMac;

namespace BelleFen.Application.MonoMac.Windows
{
	[Register("MainWindowController")]
	public class MainWindowController : NSWindowController
	{
		#region Members

		/// <summary>
		/// Defaults to false, so the config button starts disabled until
		/// EnableDisableConfigButton(true) is called.
		/// </summary>
		private bool m_configEnabled;
		/// <summary>
		/// Defaults to true and is combined with each link button's own setting.
		/// </summary>
		private bool m_sideBarEnabled = true;
		
		#endregion
		
		#region Constructors
		
		/// <summary>
		/// Loads the MainWindow nib.
		/// </summary>
		public MainWindowController() : base("MainWindow")
		{
		}

		#endregion

		#region Properties

		[Outlet]
		NSToolbarItem cmdConfig { get; set; }

		[Outlet]
		NSToolbarItem cmdFacebook { get; set; }

		[Outlet]
		NSToolbarItem cmdSupport { get; set; }

		[Outlet]
		NSToolbarItem cmdTwitter { get; set; }

		[Outlet]
		NSToolbarItem cmdWebsite { get; set; }

		[Outlet]
		NSImageView imgLogo { get; set; }

		[Outlet]
		NSTextField lblApplicationTitle { get; set; }

		[Outlet]
		NSToolbar tbMain { get; set; }

		[Outlet]
		NSView viewMain { get; set; }

		#endregion

		#region Helper Methods

		void ReleaseDesignerOutlets()
		{
			if (tbMain != null)
			{
				tbMain.Dispose ();
				tbMain = null;
			}
			if (cmdConfig != null)
			{
				cmdConfig.Dispose ();
				cmdConfig = null;
			}
			if (cmdFacebook != null)
			{
				cmdFacebook.Dispose ();
				cmdFacebook = null;
			}
			if (cmdSupport != null)
			{
				cmdSupport.Dispose ();
				cmdSupport = null;
			}
			if (cmdTwitter != null)
			{
				cmdTwitter.Dispose ();
				cmdTwitter = null;
			}
			if (cmdWebsite != null)
			{
				cmdWebsite.Dispose ();
				cmdWebsite = null;
			}
			if (imgLogo != null)
			{
				imgLogo.Dispose ();
				imgLogo = null;
			}
			if (lblApplicationTitle != null)
			{
				lblApplicationTitle.Dispose ();
				lblApplicationTitle = null;
			}
			if (viewMain != null)
			{
				viewMain.Dispose ();
				viewMain = null;
			}
		}

		#endregion
		
		#region Overrides Methods
		
		public override void AwakeFromNib()
		{
			base.AwakeFromNib();
			
			// Set default Logo
			this.imgLogo.Image = NSImage.FromStream(BelleFen.Util.Resources.Streams.GetStream("Resources.Images.Default.png"));
			
			// Load Application Title
			this.lblApplicationTitle.StringValue = ApplicationBase.Current.ApplicationTitle;

			// Show Tool Bar
			tbMain.Visible = true;
			
			// Each link button is enabled only when m_sideBarEnabled is true and its
			// SideBar.*.Enabled setting is false; with the flag true and the setting false the
			// button is enabled, and a true setting disables it.
			ApplicationBase app = ApplicationBase.Current;
			
			//Set Default ToolBar settings
			this.cmdWebsite.Enabled = m_sideBarEnabled && !app.Settings["SideBar.Website.Enabled"].CastValue<bool>();
			// Label text comes from settings and the icon from an embedded image resource.
			this.cmdWebsite.Label = app.Settings["SideBar.Website.Text"].CastValue<string>();
			this.cmdWebsite.Image = NSImage.FromStream(BelleFen.Util.Resources.Streams.GetStream("Resources.Images.Button_Website.png"));
			this.cmdWebsite.Activated += cmdWebsite_Activated;
			
			this.cmdFacebook.Enabled = m_sideBarEnabled && !app.Settings["SideBar.Facebook.Enabled"].CastValue<bool>();
			this.cmdFacebook.Label = app.Settings["SideBar.Facebook.Text"].CastValue<string>();
			this.cmdFacebook.Image = NSImage.FromStream(BelleFen.Util.Resources.Streams.GetStream("Resources.Images.Button_Facebook.png"));
			this.cmdFacebook.Activated += cmdFacebook_Activated;
			
			this.cmdTwitter.Enabled = m_sideBarEnabled && !app.Settings["SideBar.Twitter.Enabled"].CastValue<bool>();
			this.cmdTwitter.Label = app.Settings["SideBar.Twitter.Text"].CastValue<string>();
			this.cmdTwitter.Image = NSImage.FromStream(BelleFen.Util.Resources.Streams.GetStream("Resources.Images.Button_Twitter.png"));
			this.cmdTwitter.Activated += cmdTwitter_Activated;
			
			this.cmdSupport.Enabled = m_sideBarEnabled && !app.Settings["SideBar.Support.Enabled"].CastValue<bool>();
			this.cmdSupport.Label = app.Settings["SideBar.Support.Text"].CastValue<string>();
			this.cmdSupport.Image = NSImage.FromStream(BelleFen.Util.Resources.Streams.GetStream("Resources.Images.Button_Support.png"));
			this.cmdSupport.Activated += cmdSupport_Activated;

			// Uses the stored flag, so an EnableDisableConfigButton call made before the nib
			// loaded still applies.
			this.cmdConfig.Enabled = m_configEnabled;
			this.cmdConfig.Image = NSImage.FromStream(BelleFen.Util.Resources.Streams.GetStream("Resources.Images.Button_Config.png"));
			this.cmdConfig.Activated += cmdConfig_Activated;
		}

		#endregion

		#region Event Handlers

		/// <summary>
		/// The program that opens a URL with the user's default application: "open" on the Mac,
		/// the desktop's "xdg-open" elsewhere.
		/// </summary>
		static string Opener
		{
			get { return BelleFen.SystemInformation.OperatingSystem.PlatformID == BelleFen.SystemInformation.PlatformID.MacOSX ? "open" : "xdg-open"; }
		}

		void cmdWebsite_Activated(object sender, EventArgs e)
		{
			// The configured URL is passed as the opener's single argument string; Process.Start
			// returns without waiting for the opener to finish.
			System.Diagnostics.Process.Start(new ProcessStartInfo(Opener, ApplicationBase.Current.Settings["SideBar.Website.Url"].CastValue<string>()));
		}

		void cmdFacebook_Activated(object sender, EventArgs e)
		{
			System.Diagnostics.Process.Start(new ProcessStartInfo(Opener, ApplicationBase.Current.Settings["SideBar.Facebook.Url"].CastValue<string>()));
		}

		void cmdTwitter_Activated(object sender, EventArgs e)
		{
			System.Diagnostics.Process.Start(new ProcessStartInfo(Opener, ApplicationBase.Current.Settings["SideBar.Twitter.Url"].CastValue<string>()));
		}

		void cmdSupport_Activated(object sender, EventArgs e)
		{
			System.Diagnostics.Process.Start(new ProcessStartInfo(Opener, ApplicationBase.Current.Settings["SideBar.Support.Url"].CastValue<string>()));
		}

		/// <summary>
		/// Opens the config screen; the button can only be clicked while m_configEnabled holds.
		/// </summary>
		void cmdConfig_Activated(object sender, EventArgs e)
		{
			ApplicationBase.Current.ShowConfig();	
		}

		#endregion

		#region Methods

		/// <summary>
		/// Stores the flag for AwakeFromNib, then updates only the buttons already connected; the
		/// null checks let this run before the nib loads. It uses the same enable rule as
		/// AwakeFromNib.
		/// </summary>
		public void EnableDisableSideBarButtons(bool enabled)
		{
			m_sideBarEnabled = enabled;
			
			if (this.cmdWebsite != null) {
				this.cmdWebsite.Enabled = enabled && !ApplicationBase.Current.Settings["SideBar.Website.Enabled"].CastValue<bool>();
			}
			if (this.cmdFacebook != null) {
				this.cmdFacebook.Enabled = enabled && !ApplicationBase.Current.Settings["SideBar.Facebook.Enabled"].CastValue<bool>();
			}
			if (this.cmdTwitter != null) {
				this.cmdTwitter.Enabled = enabled && !ApplicationBase.Current.Settings["SideBar.Twitter.Enabled"].CastValue<bool>();
			}
			if (this.cmdSupport != null) {
				this.cmdSupport.Enabled = enabled && !ApplicationBase.Current.Settings["SideBar.Support.Enabled"].CastValue<bool>();
			}
		}

		/// <summary>
		/// Same pattern as the side bar method: the flag is stored for AwakeFromNib and the button
		/// is updated only if it is connected.
		/// </summary>
		public void EnableDisableConfigButton(bool enabled)
		{
			m_configEnabled = enabled;
			
			if (this.cmdConfig != null) {
				this.cmdConfig.Enabled = enabled;
			}
		}

		/// <summary>
		/// Reading page.View makes NSViewController load the page's nib on first use, which also
		/// runs the page's AwakeFromNib. The array replaces all current subviews, so only one page
		/// is shown at a time.
		/// </summary>
		public void SetPage(NSViewController page)
		{
			this.viewMain.Subviews = new NSView[] { page.View };
		}

		#endregion
	}
}
