/*
 * Drives the login page. Show fills the domain list and credential fields through InvokeOnUI, then
 * blocks in m_pageState.Wait until the login button calls Continue. On Ok it reads the fields back
 * on the UI thread and copies them into the ref parameters; any other result returns Cancel and
 * leaves them as passed in.
 */
using System;
using System.Linq;
using MonoMac.Foundation;
using MonoMac.AppKit;
using BelleFen.Application.MonoMac;
using BelleFen.MonoMac.Util;

namespace BelleFen.Authenticator.MonoMac.Pages
{
	[Register("LoginController")]
	public class LoginController : NSViewController
	{
		/// <summary>
		/// Shared between Show, which waits on it, and cmdLogin_Activated, which releases it;
		/// Result decides Ok or Cancel.
		/// </summary>
		DialogPageState m_pageState;

		public LoginController() : base("Login", NSBundle.MainBundle)
		{
			m_pageState = new DialogPageState(this);
		}

		public override void AwakeFromNib()
		{
			base.AwakeFromNib();

			var application = ApplicationBase.Current;
			application.EnableDisableSideBarButtons(true);
			application.EnableDisableConfigButton(true);

			// Hooked here because outlets such as cmdLogin are connected by the time the nib is
			// awakened.
			cmdLogin.Activated += cmdLogin_Activated;
		}

		public LoginAction Show(DomainCollection domains, ref string domainName, ref string username, ref string password, ref bool saveCredentials)
		{
			// C# forbids capturing ref parameters in anonymous methods, so they are copied into
			// locals the delegates can use and written back only on Ok.
			var domainNameValue = domainName;
			var usernameValue = username;
			var passwordValue = password;
			var saveCredentialsValue = saveCredentials ? true : false;
			ApplicationBase.Current.InvokeOnUI(delegate
			{
				ApplicationBase.Current.SetPage(this);

				lstDomain.RemoveAll();
				foreach (var domain in domains)
				{
					lstDomain.Add(new NSString(domain.Name));
				}

				// With saving disabled the checkbox is hidden and forced off and the fields start
				// blank, whatever was passed in.
				if (ApplicationBase.Current.Settings["Credentials.SaveEnabled"].CastValue<bool>())
				{
					chkSavePassword.State = saveCredentialsValue ? NSCellStateValue.On : NSCellStateValue.Off;
					chkSavePassword.Hidden = false;
					// Saved domain, username and password are restored only when the incoming
					// saveCredentials flag turned the checkbox on; otherwise the first domain is
					// selected and the fields are cleared.
					if (chkSavePassword.State == NSCellStateValue.On)
					{
						lstDomain.Select(new NSString(domainNameValue));
						txtUsername.StringValue = usernameValue;
						txtPassword.StringValue = passwordValue;
					}
					else
					{
						lstDomain.Select(lstDomain.Values.First());
						txtUsername.StringValue = string.Empty;
						txtPassword.StringValue = string.Empty;
					}
				}
				else
				{
					lstDomain.Select(lstDomain.Values.First());
					txtUsername.StringValue = string.Empty;
					txtPassword.StringValue = string.Empty;
					chkSavePassword.State = NSCellStateValue.Off;
					chkSavePassword.Hidden = true;
				}
			});

			m_pageState.Wait();
			if (m_pageState.Result == DialogPageResult.Ok)
			{
				ApplicationBase.Current.InvokeOnUI(delegate
				{
					domainNameValue = lstDomain.SelectedValue.ToString();
					usernameValue = txtUsername.StringValue;
					passwordValue = txtPassword.StringValue;
					// A hidden checkbox counts as unchecked, so with saving disabled
					// saveCredentials always comes back false.
					saveCredentialsValue = !chkSavePassword.Hidden && chkSavePassword.State == NSCellStateValue.On;
				});

				domainName = domainNameValue;
				username = usernameValue;
				password = passwordValue;
				saveCredentials = saveCredentialsValue;
				return LoginAction.Ok;
			}
			else
			{
				return LoginAction.Cancel;
			}
		}

		void cmdLogin_Activated(object sender, EventArgs e)
		{
			// Releases the Wait in Show.
			m_pageState.Continue();
		}

		[Outlet]
		NSButton chkSavePassword { get; set; }

		[Outlet]
		NSButton cmdLogin { get; set; }

		[Outlet]
		NSComboBox lstDomain { get; set; }

		[Outlet]
		NSSecureTextField txtPassword { get; set; }

		[Outlet]
		NSTextField txtUsername { get; set; }

		/// <summary>
		/// Disposes each connected outlet and nulls it, so a repeated call skips everything already
		/// released.
		/// </summary>
		void ReleaseDesignerOutlets()
		{
			if (chkSavePassword != null)
			{
				chkSavePassword.Dispose();
				chkSavePassword = null;
			}

			if (cmdLogin != null)
			{
				cmdLogin.Dispose();
				cmdLogin = null;
			}

			if (lstDomain != null)
			{
				lstDomain.Dispose();
				lstDomain = null;
			}

			if (txtPassword != null)
			{
				txtPassword.Dispose();
				txtPassword = null;
			}

			if (txtUsername != null)
			{
				txtUsername.Dispose();
				txtUsername = null;
			}
		}
	}
}
