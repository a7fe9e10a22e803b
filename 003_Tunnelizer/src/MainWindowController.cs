/*
 * Loads the "MainWindow" nib, wraps its button and text field outlets in core control adapters and
 * exposes them through IView. After the nib wakes, Init builds the wrappers, then a core Presenter
 * given the configuration, this view, an SSH reverse tunnel factory and a REST client for the
 * configured base URL. SafeInvoke queues work onto the main thread.
 */
using System;
using MonoMac.Foundation;
using MonoMac.AppKit;
using MonoMac.ObjCRuntime;
using Tunnelizer.Core;
using Tunnelizer.Core.ControlAdapters;
using Tunnelizer.Mac;

namespace Tunnelizer
{
	[Register("MainWindowController")]
	public class MainWindowController : MonoMac.AppKit.NSWindowController, IView
	{
		#region Constructors

		/// <summary>
		/// These stay null until AwakeFromNib runs Init, so the IView properties return null before
		/// then.
		/// </summary>
		private NSButtonWrapper connectButtonWrapper;
		private NSTextFieldWrapper emailAddressTextFieldWrapper;
		private NSTextFieldWrapper passwordTextFieldWrapper;
		private NSTextFieldWrapper statusMessageLabelWrapper;

		// Called when created from unmanaged code
		public MainWindowController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public MainWindowController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}
		
		// Call to load from the XIB/NIB file
		public MainWindowController () : base ("MainWindow")
		{
			Initialize ();
		}

		#endregion

		/// <summary>
		/// Queues the action to run later on the main thread, where AppKit controls must be
		/// touched; the call returns without waiting for it.
		/// </summary>
		public void SafeInvoke(Action action){
			this.BeginInvokeOnMainThread (new NSAction(delegate{
				action();
			}));
		}

		// Shared initialization code
		private void Initialize ()
		{
		}

		/// <summary>
		/// Hides the base Window property behind a cast to MainWindow, which throws if the nib's
		/// window is of another class.
		/// </summary>
		public new MainWindow Window
		{
			get { return (MainWindow)base.Window; }
		}

		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();
			// Outlets are connected only once the nib has loaded, so the wrappers are built here
			// and not in the constructors.
			Init ();
		}

		private void Init()
		{
			connectButtonWrapper = new NSButtonWrapper (this.ConnectButton);
			emailAddressTextFieldWrapper = new NSTextFieldWrapper (this.EmailAddressTextField);
			passwordTextFieldWrapper = new NSTextFieldWrapper (this.PasswordTextField);
			// The status label is an NSTextField, so it gets the text field wrapper, which IView
			// hands out as a LabelAdapter.
			statusMessageLabelWrapper = new NSTextFieldWrapper (this.StatusMessageLabel);

			var configuration = new Tunnelizer.Core.Configuration ();
			// Built after the wrappers, so the view it is given already exposes non-null adapters.
			var presenter = new Tunnelizer.Core.Presenter (configuration, this, new RenciSsh.SshDotNetReverseTunnelFactory (), new RestClientMobilizerService.RestClientMobilizerService (configuration.MobilizerRestServiceBaseUrl));
		}

		ButtonAdapter IView.ConnectButton
		{
			get { return connectButtonWrapper; }
		}

		TextBoxAdapter IView.PasswordTextBox
		{
			get { return passwordTextFieldWrapper; }
		}

		TextBoxAdapter IView.EmailAddressTextBox
		{
			get { return emailAddressTextFieldWrapper; }
		}

		LabelAdapter IView.StatusMessageLabel
		{
			get { return statusMessageLabelWrapper; }
		}

		public string Title 
		{ 
			get { return this.Window.Title; }
			set { this.Window.Title = value; }
		}

		#region Designer

		#pragma warning disable 169, 414
		[Outlet]
		private MonoMac.AppKit.NSButton asdf { get; set; }


		[Outlet]
		private MonoMac.AppKit.NSButton ConnectButton { get; set; }

		[Outlet]
		private MonoMac.AppKit.NSTextField EmailAddressTextField { get; set; }

		[Outlet]
		private MonoMac.AppKit.NSSecureTextField PasswordTextField { get; set; }

		[Outlet]
		private MonoMac.AppKit.NSTextField StatusMessageLabel { get; set; }
		#pragma warning restore 169, 414
		/// <summary>
		/// Disposes each connected outlet and clears its reference, skipping outlets that were
		/// never connected.
		/// </summary>
		private void ReleaseDesignerOutlets ()
		{
			if (ConnectButton != null) {
				ConnectButton.Dispose ();
				ConnectButton = null;
			}

			if (EmailAddressTextField != null) {
				EmailAddressTextField.Dispose ();
				EmailAddressTextField = null;
			}

			if (PasswordTextField != null) {
				PasswordTextField.Dispose ();
				PasswordTextField = null;
			}

			if (StatusMessageLabel != null) {
				StatusMessageLabel.Dispose ();
				StatusMessageLabel = null;
			}

			if (asdf != null) {
				asdf.Dispose ();
				asdf = null;
			}
		}
		#endregion
	}
}
