/*
 * Macintosh layer of the authenticator that overrides the base ApplicationCore hooks for login,
 * logout, password change and server selection. Each OnShow hook creates its window controller on
 * the UI thread the first time it is needed, keeps it in a field, and returns that controller's
 * Show result to the base class. The OnLoggedIn, OnLoggedOut and OnChangedPassword hooks post a
 * notification-center message on systems that support it. OnShowServer opens an smb URL through
 * Launch Services on the Mac, or through xdg-open elsewhere. Dispose releases whichever
 * controllers were created, on the UI thread, and then calls the base Dispose.
 */
using System;

using BelleFen.Application.Settings;
using BelleFen.Application.UI;
using BelleFen.Authenticator.MonoMac.Pages;
using BelleFen.Util.Api.MacOSX;

using MonoMac.AppKit;
using MonoMac.CoreFoundation;
using MonoMac.Foundation;
using LaunchServices = BelleFen.Util.Api.MacOSX.LaunchServices;

namespace BelleFen.Authenticator.MonoMac
{
	public class ApplicationCore : BelleFen.Authenticator.ApplicationCore
	{
		#region Members

		/// <summary>
		/// Each controller is created on first use by its OnShow method and then kept, so later
		/// calls reuse the same window.
		/// </summary>
		private LoginController m_loginController;
		private LogoutController m_logoutController;
		private ChangePasswordController m_changePasswordController;
		private GoToServerController m_gotoServerController;

		#endregion

		#region Constructors

		public ApplicationCore()
		{
			// Notification-center features are used only on 10.8 or later.
			if (BelleFen.SystemInformation.OperatingSystem.Version >= new Version(10, 8))
			{
				// The handler is set on the UI thread, the same thread every other AppKit call in
				// this class is marshalled to.
				global::BelleFen.Application.UI.ApplicationBase.Current.InvokeOnUI(delegate()
				{
					// These are needed to show notifications when the app is not in focus
					NSUserNotificationCenter.DefaultUserNotificationCenter.ShouldPresentNotification = delegate(NSUserNotificationCenter center, NSUserNotification notification)
					{
						// Returning true for every notification tells the center to display it
						// rather than drop it.
						return true;
					};
				});
			}
		}

		#endregion

		#region Overriden Members

		protected override LoginAction OnShowLogin(DomainCollection domains, ref string domainName, ref string username, ref string password, ref bool saveCredentials)
		{
			if (m_loginController == null)
			{
				// The controller is built on the UI thread, and Show is called right after. This
				// relies on InvokeOnUI having run the delegate before it returns, or
				// m_loginController would still be null.
				global::BelleFen.Application.UI.ApplicationBase.Current.InvokeOnUI(delegate()
				{
					m_loginController = new LoginController();
				});
			}

			// The ref arguments carry the prefilled domain, username, password and save flag in,
			// and the user's entries back out. The returned LoginAction goes to the base class.
			return m_loginController.Show(domains, ref domainName, ref username, ref password, ref saveCredentials);
		}

		protected override void OnLoggedIn(UserInformation userInformation)
		{
			// Same version check as the constructor; on older systems the login completes with no
			// notification.
			if (BelleFen.SystemInformation.OperatingSystem.Version >= new Version(10, 8))
			{
				global::BelleFen.Application.UI.ApplicationBase.Current.InvokeOnUI(delegate()
				{
					NSUserNotification notification = new NSUserNotification();
					notification.Title = global::BelleFen.Application.UI.ApplicationBase.Current.ApplicationTitle;
					notification.InformativeText = "You have been logged in!";
					// A delivery date of now makes the notice appear at once, with the default
					// sound.
					notification.DeliveryDate = DateTime.Now;
					notification.SoundName = NSUserNotification.NSUserNotificationDefaultSoundName;
					NSUserNotificationCenter.DefaultUserNotificationCenter.DeliverNotification(notification);
				});
			}
		}

		protected override LogoutAction OnShowLogout(DomainCollection domains, UserInformation userInformation, DateTime loginTime)
		{
			if (m_logoutController == null)
			{
				global::BelleFen.Application.UI.ApplicationBase.Current.InvokeOnUI(delegate()
				{
					m_logoutController = new LogoutController();
				});
			}

			// Only the user and the login time reach the logout window; the domains argument is
			// not passed on.
			return m_logoutController.Show(userInformation, loginTime);
		}

		protected override void OnLoggedOut()
		{
			if (BelleFen.SystemInformation.OperatingSystem.Version >= new Version(10, 8))
			{
				global::BelleFen.Application.UI.ApplicationBase.Current.InvokeOnUI(delegate()
				{
					NSUserNotification notification = new NSUserNotification();
					notification.Title = global::BelleFen.Application.UI.ApplicationBase.Current.ApplicationTitle;
					notification.InformativeText = "You have been logged out!";
					notification.DeliveryDate = DateTime.Now;
					notification.SoundName = NSUserNotification.NSUserNotificationDefaultSoundName;
					NSUserNotificationCenter.DefaultUserNotificationCenter.DeliverNotification(notification);
				});
			}
		}

		protected override ChangePasswordAction OnShowChangePassword(UserInformation userInformation, ref string passwordOld, ref string passwordNew, ref string passwordConfirm)
		{
			if (m_changePasswordController == null)
			{
				global::BelleFen.Application.UI.ApplicationBase.Current.InvokeOnUI(delegate()
				{
					m_changePasswordController = new ChangePasswordController();
				});
			}

			// The three password fields are passed by ref, so what was typed in the window flows
			// back to the caller along with the returned action.
			return m_changePasswordController.Show(userInformation, ref passwordOld, ref passwordNew, ref passwordConfirm);
		}

		protected override void OnChangedPassword()
		{
			if (BelleFen.SystemInformation.OperatingSystem.Version >= new Version(10, 8))
			{
				global::BelleFen.Application.UI.ApplicationBase.Current.InvokeOnUI(delegate()
				{
					NSUserNotification notification = new NSUserNotification();
					notification.Title = global::BelleFen.Application.UI.ApplicationBase.Current.ApplicationTitle;
					notification.InformativeText = "Your password has been changed!";
					notification.DeliveryDate = DateTime.Now;
					notification.SoundName = NSUserNotification.NSUserNotificationDefaultSoundName;
					NSUserNotificationCenter.DefaultUserNotificationCenter.DeliverNotification(notification);
				});
			}
		}

		protected override bool OnShowGoToServer(DomainCollection domains, string domainName, ref string hostname, ref string hostnameFQDN)
		{
			if (m_gotoServerController == null)
			{
				global::BelleFen.Application.UI.ApplicationBase.Current.InvokeOnUI(delegate()
				{
					m_gotoServerController = new GoToServerController();
				});
			}

			// The chosen hostname and its FQDN come back through the ref parameters; the bool
			// result comes from the controller's Show.
			return m_gotoServerController.Show(domains, domainName, ref hostname, ref hostnameFQDN);
		}

		/// <summary>
		/// Opens up a window for the given hostname, using SMB.
		/// </summary>
		/// <param name="hostname">Hostname of the PC to connect to.</param>
		/// <returns><c>true</c> if the window opened successfully or <c>false</c> otherwise.</returns>
		protected override bool OnShowServer(string hostname)
		{
			string url = string.Format("smb://{0}", hostname);
			if (BelleFen.SystemInformation.OperatingSystem.PlatformID != BelleFen.SystemInformation.PlatformID.MacOSX)
			{
				// Off the Mac the desktop's opener takes the URL.
				System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xdg-open", url));
				return true;
			}
			// On the Mac the URL is handed to Launch Services, which opens it in the application
			// registered for the smb scheme.
			CFUrl finderURL = CFUrl.FromUrlString(url, null);

			LaunchServices.LSOpenCFURLRef(finderURL.Handle, IntPtr.Zero);

			// Neither branch checks whether the open succeeded, so the method returns true on both
			// paths.
			return true;
		}

		#endregion

		public override void Dispose()
		{
			// The controllers wrap AppKit windows and are disposed on the UI thread before
			// base.Dispose runs.
			global::BelleFen.Application.UI.ApplicationBase.Current.InvokeOnUI(delegate()
			{
				if (m_loginController != null)
				{
					m_loginController.Dispose();
				}
				if (m_logoutController != null)
				{
					m_logoutController.Dispose();
				}
				if (m_changePasswordController != null)
				{
					m_changePasswordController.Dispose();
				}
				if (m_gotoServerController != null)
				{
					m_gotoServerController.Dispose();
				}
			});
			base.Dispose();
		}
	}
}
