/*
 * Runs the interactive logon and logoff cycle of a domain session over a server connection.
 * OnServerData fetches the script settings and builds the domain list into m_domains. OnMainLoop
 * then uses the session state and the "logout" argument to log out, run the logon loop or run the
 * logged-in loop. LogIn sends the credentials, stores a session credential, and authenticates
 * online servers and configured printers. It records what succeeded in the Session.Servers and
 * Session.Printers settings, then builds and runs the logon script; LogOut undoes this from those
 * same settings. Subclasses supply the dialogs through the abstract OnShow methods, and Settings
 * carries state from one run to the next.
 */
#region Using

using System;
using System.Collections.Generic;
using System.Linq;

using BelleFen.Application;
using BelleFen.Application.UI;
using BelleFen.Application.Zander;
using BelleFen.Authenticator.Authentication;
using BelleFen.Authenticator.CredentialStorageProviders;
using BelleFen.Authenticator.PrinterConfigurationProviders;
using BelleFen.Logging;
using BelleFen.ScriptConversion;
using BelleFen.SystemInformation;
using BelleFen.Util;
using BelleFen.Util.Extensions;
using BelleFen.Util.FileSystem;
using BelleFen.Util.Processes;

using ApplicationBase = BelleFen.Application.UI.ApplicationBase;

#endregion

namespace BelleFen.Authenticator
{
	/// <summary>
	/// Abstract base for a front end: a subclass supplies only the dialogs and optional hooks,
	/// while this class holds the whole logon, logoff, password and script flow.
	/// </summary>
	public abstract class ApplicationCore
		: BelleFen.Application.UI.ApplicationCoreBase
	{
		/// <summary>
		/// Timeout passed to Connection.Send for the logout packet only; every other request in
		/// this class uses the Send overload without a timeout.
		/// </summary>
		private readonly TimeSpan m_timeoutLogout = TimeSpan.FromMinutes(1);

		/// <summary>
		/// Domain list built by OnServerData. It stays null until that method has run, so
		/// OnMainLoop depends on OnServerData having been called first on the same instance.
		/// </summary>
		private DomainCollection m_domains = null;

		protected ApplicationCore()
			: base()
		{
		}

		#region UI Abstract Methods / Properties

		/// <summary>
		/// Shows the logon dialog. The ref values arrive prefilled from saved settings or the
		/// previous attempt, and the dialog may change them; the caller reads them back. Any action
		/// other than Login makes ConnectionCompleteLogon return without logging in.
		/// </summary>
		protected abstract LoginAction OnShowLogin(DomainCollection domains,
			ref string domainName, ref string username, ref string password, ref bool savedCredentials);

		/// <summary>
		/// Shows the logged-in window and returns the chosen action. ConnectionCompleteLogout calls
		/// it again after each action for as long as the session stays logged in.
		/// </summary>
		protected abstract LogoutAction OnShowLogout(DomainCollection domains,
			UserInformation userInformation, DateTime loginTime);

		/// <summary>
		/// Shows the change-password dialog. The three ref strings come back as typed; only the
		/// ChangePassword action leads to a server request.
		/// </summary>
		protected abstract ChangePasswordAction OnShowChangePassword(UserInformation userInformation,
			ref string passwordOld, ref string passwordNew, ref string passwordConfirm);

		/// <summary>
		/// Lets the user pick a server of the named domain. The two ref hostnames start as the
		/// domain's first server and may be replaced; returning false cancels the jump.
		/// </summary>
		protected abstract bool OnShowGoToServer(DomainCollection domains, string domainName,
			ref string hostname, ref string hostnameFQDN);

		/// <summary>
		/// Opens the given server name; the result matters only when GoToServer.AlwaysExit is set,
		/// where true ends the logged-in loop.
		/// </summary>
		protected abstract bool OnShowServer(string hostname);

		#endregion

		#region ApplicationCoreBase Overrides / Implementations

		/// <summary>
		/// Copies settings from the older key names to the current ones. Each key is moved only if
		/// it exists, so a missing legacy key leaves the current value unchanged rather than
		/// clearing it.
		/// </summary>
		protected override void OnLegacyImport(Progress progress, Connection connection, Settings legacySettings)
		{
			progress.SetProgress("Importing Legacy Configuration ...");

			if (legacySettings.HasSetting("Last_Domain"))
			{
				Settings["Credentials.Last.Domain"].Value = legacySettings["Last_Domain"].CastValue<string>();
			}

			if (legacySettings.HasSetting("Last_Username"))
			{
				Settings["Credentials.Last.Username"].Value = legacySettings["Last_Username"].CastValue<string>();
			}

			if (legacySettings.HasSetting("Last_Password"))
			{
				Settings["Credentials.Last.Password"].Value = legacySettings["Last_Password"].CastValue<string>();
			}

			if (legacySettings.HasSetting("SavePassword"))
			{
				Settings["Credentials.SavedLast"].Value = legacySettings["SavePassword"].CastValue<bool>();
			}

			if (legacySettings.HasSetting("NetLogon_ServerFQDN"))
			{
				// The legacy NetLogon_ServerFQDN flag maps onto FQDN.Enabled, which later chooses
				// between short and fully qualified host names for servers, printers and the
				// NETLOGON share.
				Settings["FQDN.Enabled"].Value = legacySettings["NetLogon_ServerFQDN"].CastValue<bool>();
			}
		}

		/// <summary>
		/// Fetches the script paths, then builds the domain list. Both results are stored on this
		/// instance for the logon and logoff paths to read later.
		/// </summary>
		protected override void OnServerData(Progress progress, Connection connection)
		{
			progress.SetProgress("Retrieving Script Configuration ...");

			using (var packetGetSetting = new Packet("GetSetting"))
			{
				// Each parameter maps a server-side setting name to the key under which the
				// response returns it; the response is read back below by the second string,
				// "Script.Common" and "Script.Printer".
				packetGetSetting.Parameters.Add("BelleFen.ActiveDirectory[Script.Common]", "Script.Common");
				packetGetSetting.Parameters.Add("BelleFen.ActiveDirectory[Script.Printers]", "Script.Printer");

				using (var packetResponse = connection.Send(packetGetSetting))
				{
					// On a failed response, or when a key is absent, the existing Script.Common
					// and Script.Printer values are kept as they were.
					if (packetResponse.Success)
					{
						if (packetResponse.Parameters.ContainsKey("Script.Common"))
						{
							Settings["Script.Common"].Value = (string)packetResponse.Parameters["Script.Common"];
						}

						if (packetResponse.Parameters.ContainsKey("Script.Printer"))
						{
							Settings["Script.Printer"].Value = (string)packetResponse.Parameters["Script.Printer"];
						}
					}
				}
			}

			progress.SetProgress("Retrieving Domain Information ...");

			// Replaces any earlier list, so a reconnect that runs this again gives OnMainLoop
			// fresh domain and server data.
			m_domains = new DomainCollection(connection);
		}

		/// <summary>
		/// Chooses the session path. If logged in: on a lost connection it logs out with no user
		/// data and stops; on an unknown domain or an invalid user it logs out and shows the logon
		/// loop; with the logout argument it only logs out; otherwise it shows the logged-in loop.
		/// If not logged in, it shows the logon loop unless the logout argument is present, in
		/// which case it does nothing.
		/// </summary>
		protected override void OnMainLoop(Connection connection)
		{
			using (Progress progress = Application.GetProgress())
			{
				progress.SetProgress("Checking Session State ...");

				// Presence of a "logout" application argument forces a logout instead of showing
				// any window; its value is not read.
				bool forceLogout = Application.ApplicationArguments.ContainsKey("logout");

				if (Session.IsLoggedIn)
				{
					progress.SetProgress("Checking Session Credentials ...");

					string domainName;
					string username;
					string password;
					DateTime loginTime;
					// The stored session credential supplies the password and login time that the
					// logged-in window and script actions need later.
					Session.GetSessionCredential(out domainName, out username, out password, out loginTime);

					if (!connection.IsConnected) // Lost our connection?
					{
						// Passing null user information makes LogOut skip the server logout
						// request, which needs a live connection, but it still runs the logoff
						// script and clears the local session state.
						LogOut(connection, m_domains, null);
					}
					else if (!CheckCredentialsForValidity(m_domains, domainName, username))
					{
						LogOut(connection, m_domains, null);

						ConnectionCompleteLogon(connection, m_domains);
					}
					else
					{
						progress.SetProgress("Retrieving User Information ...");

						UserInformation userInformation = UserInformation.GetUserInformation(connection, domainName, username);

						if (!CheckUserForValidity(userInformation))
						{
							LogOut(connection, m_domains, userInformation);

							ConnectionCompleteLogon(connection, m_domains);
						}
						else
						{
							// Reached only after the connection, domain and account checks pass,
							// so a forced logout can send the server logout request with full user
							// details.
							if (forceLogout)
							{
								LogOut(connection, m_domains, userInformation);
							}
							else
							{
								// The hook runs here as well as at the end of LogIn, so a subclass
								// sees a logged-in user both after a fresh logon and when it finds
								// an existing session.
								OnLoggedIn(userInformation);

								ConnectionCompleteLogout(connection, m_domains, userInformation, loginTime, password);
							}
						}
					}
				}
				else if (!forceLogout)
				{
					ConnectionCompleteLogon(connection, m_domains);
				}
			}
		}

		/// <summary>
		/// Repeats the logged-in window until the session ends or the user closes it. Each action
		/// runs inside its own try block, so a failing action shows the error and the window
		/// returns. Cancellation is rethrown so it leaves the loop.
		/// </summary>
		public void ConnectionCompleteLogout(Connection connection, DomainCollection domains, UserInformation userInformation, DateTime loginTime, string password)
		{
			while (Session.IsLoggedIn)
			{
				try
				{
					var result = OnShowLogout(domains, userInformation, loginTime);

					switch (result)
					{
						// Rerunning the logon scripts first runs the current logoff script, then
						// regenerates and runs the logon script with forced set, so a user with no
						// logon script is told so.
						case LogoutAction.LoginScript:
							RunLogoffScript();

							RunLogonScript(domains, userInformation, password, true);
							break;

						case LogoutAction.PrinterScript:
							RunPrinterScript(domains, userInformation, password);
							break;

						case LogoutAction.MessageOfTheDay:
							ApplicationBase.ShowMOTD(true);
							break;

						// Chooses a server of the user's domain. First() throws
						// InvalidOperationException when the domain has no servers; the catch
						// below shows it and the loop goes on.
						case LogoutAction.GoToServer:
							{
								bool alwaysPrompt = Settings["GoToServer.AlwaysPrompt"].CastValue<bool>();
								bool alwaysExit = Settings["GoToServer.AlwaysExit"].CastValue<bool>();
								bool useFQDN = Settings["FQDN.Enabled"].CastValue<bool>();
								var domain = domains[userInformation.Domain];
								var server = domain.Servers.First();
								string hostname = server.Hostname;
								string hostnameFQDN = server.HostnameFQDN;

								int count = domain.Servers.Count();

								// Example: one server and AlwaysPrompt off opens that server
								// directly; two servers, or AlwaysPrompt on, shows the picker,
								// which may change both hostnames.
								bool direct = ((count == 1) && !alwaysPrompt);
								if (direct || OnShowGoToServer(domains, domain.Name, ref hostname, ref hostnameFQDN))
								{
									// FQDN.Enabled decides which of the two names is opened; the
									// window closes only when the open succeeds and AlwaysExit is
									// set.
									if (OnShowServer(useFQDN ? hostnameFQDN : hostname))
									{
										if (alwaysExit)
										{
											return;
										}
									}
								}
							}

							break;

						case LogoutAction.ChangePassword:
							// A successful password change forces a logout so the session does not
							// go on with the old password. If the logout fails the loop continues
							// and the window is shown again.
							if (ChangePassword(connection, userInformation))
							{
								ApplicationBase.ShowMessageBox(ApplicationBase.MessageBoxButtons.OK, ApplicationBase.MessageBoxIcons.Information, "Your password has been changed.  You will now be logged out.");

								if (LogOut(connection, domains, userInformation) == LogoutResult.Success)
								{
									return;
								}
								else
								{
									ApplicationBase.ShowMessageBox(ApplicationBase.MessageBoxButtons.OK, ApplicationBase.MessageBoxIcons.Error, "We were not able to log you out!  Please attempt to log out manually.");
								}
							}

							break;

						case LogoutAction.Logout:
							// On a failed logout the session stays logged in, so the while
							// condition keeps the window open after the error message.
							if (LogOut(connection, domains, userInformation) == LogoutResult.Success)
							{
								return;
							}
							else
							{
								ApplicationBase.ShowMessageBox(ApplicationBase.MessageBoxButtons.OK, ApplicationBase.MessageBoxIcons.Error, "We were not able to log you out!");
							}

							break;

						case LogoutAction.Close:
							return;

						default:
							break;
					}
				}
				catch (OperationCanceledException)
				{
					throw;
				}
				catch (Exception ex)
				{
					ApplicationBase.ShowException(ex, false);
				}
			}
		}

		/// <summary>
		/// Repeats the logon dialog until a logon succeeds or the user picks a non-Login action. It
		/// first removes conflicting stored credentials, then prefills the dialog from the saved
		/// credential settings.
		/// </summary>
		public void ConnectionCompleteLogon(Connection connection, DomainCollection domains)
		{
			CheckCredentialsForConflicts(domains);

			string domainName;
			string username;
			string password;
			bool savedCredentials;
			GetSavedCredential(out domainName, out username, out password, out savedCredentials);

			while (!Session.IsLoggedIn)
			{
				try
				{
					var result = LoginAction.Login;

					bool noPrompt = Settings["StartUp.NoPromptIfSaved"].CastValue<bool>();
					// The dialog is skipped only at startup when a full saved credential exists,
					// StartUp.NoPromptIfSaved is set and the saved domain is still in the list.
					// Example: startup, saved values for domain D, and D listed gives an immediate
					// logon with the saved values.
					bool prompt = (!Application.IsStartup) || (!savedCredentials) || (!noPrompt) ||
						(!domains.Any(d => String.Equals(d.Name, domainName, StringComparison.OrdinalIgnoreCase)));
					if (prompt)
					{
						result = OnShowLogin(domains, ref domainName, ref username, ref password, ref savedCredentials);
					}

					switch (result)
					{
						case LoginAction.Login:
							{
								UserInformation userInformation = null;
								var loginResult = LogIn(connection, domains, domainName, username, password, ref userInformation);
								switch (loginResult)
								{
									case LoginResult.Success:
										// Only a successful logon writes the dialog's values back,
										// so the values typed in a failed attempt never replace
										// the saved ones.
										SetSavedCredential(domainName, username, password, savedCredentials);

										return;

									case LoginResult.PasswordExpired:
										ApplicationBase.ShowMessageBox(ApplicationBase.MessageBoxButtons.OK, ApplicationBase.MessageBoxIcons.Information, "You must change your password because it has expired.");

										// The expired password is passed as the old password so
										// the change dialog opens with it filled in. The loop then
										// returns to the logon dialog so the user logs on with the
										// new password.
										if (ChangePassword(connection, domainName, username, password))
										{
											ApplicationBase.ShowMessageBox(ApplicationBase.MessageBoxButtons.OK, ApplicationBase.MessageBoxIcons.Information, "Your password has been changed.");
										}

										break;

									default:
										break;
								}

								// Clears the password after any unsuccessful attempt so the next
								// dialog starts with an empty password field.
								password = String.Empty;

								break;
							}

						// Any dialog result other than Login, such as a cancel, leaves without
						// logging in.
						default:
							return;
					}
				}
				catch (OperationCanceledException)
				{
					throw;
				}
				catch (Exception ex)
				{
					ApplicationBase.ShowException(ex, false);
				}
			}
		}

		/// <summary>
		/// Validates the input, asks the server to check the credentials, and then sets up the
		/// local session in nested stages. Each stage's catch undoes its own work and rethrows:
		/// printers first, then servers, then the session credential. The outermost catch shows the
		/// error and returns Unknown. userInformation is filled as soon as it is fetched.
		/// </summary>
		private LoginResult LogIn(Connection connection, DomainCollection domains, string domainName, string username, string password, ref UserInformation userInformation)
		{
			// These checks run in order and stop at the first empty value, so only one
			// missing-field message is shown per attempt.
			if (String.IsNullOrEmpty(domainName))
			{
				ApplicationBase.ShowMessageBox(ApplicationBase.MessageBoxButtons.OK, ApplicationBase.MessageBoxIcons.Exclamation, "You must select a domain to log into.");
				return LoginResult.MissingCredentials;
			}
			else if (String.IsNullOrEmpty(username))
			{
				ApplicationBase.ShowMessageBox(ApplicationBase.MessageBoxButtons.OK, ApplicationBase.MessageBoxIcons.Exclamation, "You must enter a username.");
				return LoginResult.MissingCredentials;
			}
			else if (String.IsNullOrEmpty(password))
			{
				ApplicationBase.ShowMessageBox(ApplicationBase.MessageBoxButtons.OK, ApplicationBase.MessageBoxIcons.Exclamation, "You must enter a password.");
				return LoginResult.MissingCredentials;
			}

			using (Progress progress = Application.GetProgress())
			{
				progress.SetProgress("Validating Credentials ...");

				using (var packetLogin = new Packet("ActiveDirectory_Login"))
				{
					packetLogin.Parameters.Add("Domain", domainName);
					packetLogin.Parameters.Add("Username", username);
					packetLogin.Parameters.Add("Password", password);

					using (var packetResponse = connection.Send(packetLogin))
					{
						// When the server rejects the logon, its LoginResult string picks both the
						// message and the returned code. A response without that key gives Other.
						if (!packetResponse.Success)
						{
							if (packetResponse.Parameters.ContainsKey("LoginResult"))
							{
								string loginResult = (string)packetResponse.Parameters["LoginResult"];
								switch (loginResult)
								{
									case "Bad":
										ApplicationBase.ShowMessageBox(ApplicationBase.MessageBoxButtons.OK, ApplicationBase.MessageBoxIcons.Error, "Login Failed.  Invalid Username and/or Password.");
										return LoginResult.Bad;

									case "PasswordExpired":
										// An expired password is reported without a message here;
										// the caller shows the change dialog unless the server
										// marked the password as not changeable.
										if (packetResponse.Parameters.ContainsKey("NoChangePassword") &&
											((bool)packetResponse.Parameters["NoChangePassword"]))
										{
											ApplicationBase.ShowMessageBox(ApplicationBase.MessageBoxButtons.OK, ApplicationBase.MessageBoxIcons.Error, "Your password is expired, but you can not change it.  Please contact your Network Administrator.");
											return LoginResult.PasswordExpired_NoChange;
										}
										else
										{
											return LoginResult.PasswordExpired;
										}

									case "Disabled":
										ApplicationBase.ShowMessageBox(ApplicationBase.MessageBoxButtons.OK, ApplicationBase.MessageBoxIcons.Error, "Your account is disabled.  Please contact your Network Administrator.");
										return LoginResult.Disabled;

									case "AccountExpired":
										ApplicationBase.ShowMessageBox(ApplicationBase.MessageBoxButtons.OK, ApplicationBase.MessageBoxIcons.Error, "Your account has expired.  Please contact your Network Administrator.");
										return LoginResult.AccountExpired;

									case "Locked":
										ApplicationBase.ShowMessageBox(ApplicationBase.MessageBoxButtons.OK, ApplicationBase.MessageBoxIcons.Error, "Your account is locked.  This could be because of too many login failures.  Please contact your Network Administrator.");
										return LoginResult.Locked;

									case "Hours":
										ApplicationBase.ShowMessageBox(ApplicationBase.MessageBoxButtons.OK, ApplicationBase.MessageBoxIcons.Error, "Your account is not allowed to login at this time.  Please try again later.");
										return LoginResult.Hours;

									case "Workstation":
										ApplicationBase.ShowMessageBox(ApplicationBase.MessageBoxButtons.OK, ApplicationBase.MessageBoxIcons.Error, "Your account is not allowed to login at this workstation.  Please try another workstation.");
										return LoginResult.Workstation;

									case "Unknown":
										ApplicationBase.ShowMessageBox(ApplicationBase.MessageBoxButtons.OK, ApplicationBase.MessageBoxIcons.Error, "Login Failed.  Unknown login failure.  Please contact your Network Administrator.");
										return LoginResult.Unknown;

									default:
										// An unrecognised result string from the server is shown
										// to the user as it is.
										ApplicationBase.ShowMessageBox(ApplicationBase.MessageBoxButtons.OK, ApplicationBase.MessageBoxIcons.Error, "Login Failed. {0}", loginResult);
										return LoginResult.Other;
								}
							}
							else
							{
								ApplicationBase.ShowMessageBox(ApplicationBase.MessageBoxButtons.OK, ApplicationBase.MessageBoxIcons.Error, "Login Failed. Unknown Failure");
								return LoginResult.Other;
							}
						}

						try
						{
							// Set before the later steps because they may read the session. The
							// outer catch clears it again if anything after this point throws.
							Session.SetSessionCredential(domainName, username, password);

							progress.SetProgress("Retrieving User Information ...");

							userInformation = UserInformation.GetUserInformation(connection, domainName, username);

							progress.SetProgress("Checking Session Credentials ...");

							// The result is not checked here; a failed check only shows its
							// message, and logon carries on.
							CheckUserForValidity(userInformation);

							// Runs again now that the session is set, so stored credentials
							// matching server or printer names are removed before the new
							// authentication below.
							CheckCredentialsForConflicts(domains);

							progress.SetProgress("Authenticating Network Resources ...");

							try
							{
								var names = new List<string>();
								var serversAuthed = new List<string>();

								bool hostFQDN = Settings["FQDN.Enabled"].CastValue<bool>();
								bool authServer = Settings["LoginLogoff.AuthenticateServers"].CastValue<bool>();
								bool authAllServerNames = Settings["LoginLogoff.AuthenticateAllServerNames"].CastValue<bool>();

								// Only servers marked online are used. Their names are collected
								// even when server authentication is off, because the printer
								// filter below compares printer servers against this list.
								foreach (var domain in domains)
								{
									foreach (var server in domain.Servers)
									{
										if (server.IsOnline)
										{
											// AuthenticateAllServerNames uses both the FQDN and
											// the short name; otherwise FQDN.Enabled picks one.
											// Example: with both flags off, only Hostname is
											// tried.
											var serverNames = authAllServerNames ? new[] { server.HostnameFQDN, server.Hostname } :
												(hostFQDN ? new[] { server.HostnameFQDN } : new[] { server.Hostname });

											names.AddRange(serverNames);

											if (authServer)
											{
												progress.SetProgress("Authenticating Server ({0}) ...", server.Hostname);

												foreach (var name in serverNames)
												{
													try
													{
														// Up to three tries per name. DeviceBusy and
														// Cancelled retry, results not listed count as
														// success, and the listed errors throw at once.
														// Example: Busy, Busy, Success records the name on
														// the third try; three Busy results record nothing
														// and show no warning.
														for (int x = 1; x <= 3; x++)
														{
															bool loggedOn = false;

															var resultAuth = Servers.Authenticate(name, domainName, username, password);
															switch (resultAuth)
															{
																case AuthenticationResult.Success:
																case AuthenticationResult.AlreadyConnected:
																	loggedOn = true;
																	break;

																case AuthenticationResult.BadNetworkName:
																case AuthenticationResult.NoNetworkOrBadPath:
																	throw new ArgumentException(String.Format("Could not find network resource: {0}", name));

																case AuthenticationResult.NoNetwork:
																	throw new ArgumentException(String.Format("Network is not available for resource: {0}", name));

																case AuthenticationResult.AlreadyAssigned:
																	throw new ArgumentException(String.Format("Already authenticated to network resource: {0}", name));

																case AuthenticationResult.InvalidPassword:
																	throw new ArgumentException(String.Format("Invalid credentials for network resource: {0}", name));

																case AuthenticationResult.DeviceBusy:
																case AuthenticationResult.Cancelled:
																	break;

																default:
																	loggedOn = true;
																	break;
															}

															if (loggedOn)
															{
																serversAuthed.Add(name);

																break;
															}
														}
													}
													catch (Exception ex)
													{
														if (Settings["LoginLogoff.ShowResourceExceptions"].CastValue<bool>())
														{
															using (var writer = new System.IO.StringWriter())
															{
																writer.WriteLine("Warning - Could not authenticate server: {0}", name);
																writer.WriteLine();
																writer.WriteLine(ex.Message);
																writer.WriteLine("Resources on this server may not be available during this logon session.");

																ApplicationBase.ShowMessageBox(ApplicationBase.MessageBoxButtons.OK, ApplicationBase.MessageBoxIcons.Warning, writer);
															}
														}
													}
												}
											}
										}
									}
								}

								try
								{
									// Stored as a semicolon-joined list of the names that actually
									// authenticated; LogOut splits this same setting to disconnect
									// them.
									Settings["Session.Servers"].Value = String.Join(";", serversAuthed.ToArray());

									var printersAuthed = new List<string>();
									var printers = new List<string>();

									bool authPrinter = Settings["LoginLogoff.AuthenticatePrinters"].CastValue<bool>();
									bool authAllPrinters = Settings["LoginLogoff.AuthenticateAllPrinters"].CastValue<bool>();
									bool authAltCreds = Settings["LoginLogoff.AlternatePrinterCredentials"].CastValue<bool>();

									if (PrinterConfigurationProviderBase.Current != null)
									{
										foreach (var printerConfiguration in PrinterConfigurationProviderBase.Current)
										{
											Log.WriteLine("Auth Printer: {0} - '{1}'", printerConfiguration.Name, printerConfiguration.Server);

											// Unless AuthenticateAllPrinters is set, a printer is
											// used only when its server matches one of the
											// collected server names, ignoring case.
											if (!authAllPrinters)
											{
												if (!names.Any(s => String.Equals(s, printerConfiguration.Server, StringComparison.OrdinalIgnoreCase)))
												{
													continue;
												}
											}

											string printerShare = printerConfiguration.Name;
											string printerServer = printerConfiguration.Server;

											printers.Add(printerShare);

											if (authPrinter)
											{
												progress.SetProgress("Authenticating Printer ({0}) ...", printerShare);

												try
												{
													// Same three-try rule as for servers. The printer
													// share name is what gets recorded, and later
													// unauthenticated, on success.
													for (int x = 1; x <= 3; x++)
													{
														bool loggedOn = false;

														var resultAuth = Printers.Authenticate(printerShare, printerServer, domainName, username, password, authAltCreds);
														switch (resultAuth)
														{
															case AuthenticationResult.Success:
															case AuthenticationResult.AlreadyConnected:
																loggedOn = true;
																break;

															case AuthenticationResult.BadNetworkName:
															case AuthenticationResult.NoNetworkOrBadPath:
																throw new ArgumentException(String.Format("Could not find network resource: {0}", printerShare));

															case AuthenticationResult.NoNetwork:
																throw new ArgumentException(String.Format("Network is not available for resource: {0}", printerShare));

															case AuthenticationResult.AlreadyAssigned:
																throw new ArgumentException(String.Format("Already authenticated to network resource: {0}", printerShare));

															case AuthenticationResult.InvalidPassword:
																throw new ArgumentException(String.Format("Invalid credentials for network resource: {0}", printerShare));

															case AuthenticationResult.DeviceBusy:
															case AuthenticationResult.Cancelled:
																break;

															default:
																loggedOn = true;
																break;
														}

														if (loggedOn)
														{
															printersAuthed.Add(printerShare);

															break;
														}
													}
												}
												catch (Exception ex)
												{
													if (Settings["LoginLogoff.ShowResourceExceptions"].CastValue<bool>())
													{
														using (var writer = new System.IO.StringWriter())
														{
															writer.WriteLine("Warning - Could not authenticate printer: {0}", printerShare);
															writer.WriteLine();
															writer.WriteLine(ex.Message);
															writer.WriteLine("You may not be able to utilize this printer during this logon session.");

															ApplicationBase.ShowMessageBox(ApplicationBase.MessageBoxButtons.OK, ApplicationBase.MessageBoxIcons.Warning, writer);
														}
													}
												}
											}
										}
									}

									try
									{
										Settings["Session.Printers"].Value = String.Join(";", printersAuthed.ToArray());

										// The logon script runs after resources are authenticated,
										// so script commands that reach those servers and printers
										// run with the session's connections already made.
										RunLogonScript(domains, userInformation, password);

										ApplicationBase.ShowMOTD(false);

										OnLoggedIn(userInformation);

										// Fills the progress bar in 100 steps of 25 ms, about two
										// and a half seconds, before returning.
										for (int p = 1; p <= 100; p++)
										{
											progress.SetProgress(p, "You have been logged in!");

											System.Threading.Thread.Sleep(25);
										}

										return LoginResult.Success;
									}
									catch
									{
										foreach (var printer in printersAuthed)
										{
											Printers.Unauthenticate(printer);
										}

										throw;
									}
								}
								catch
								{
									foreach (var name in serversAuthed)
									{
										Servers.Unauthenticate(name);
									}

									throw;
								}
							}
							catch
							{
								Session.ClearSessionCredential();

								throw;
							}
						}
						catch (Exception ex)
						{
							ApplicationBase.ShowException(ex, false);

							return LoginResult.Unknown;
						}
					}
				}
			}
		}

		/// <summary>
		/// Hook for subclasses, called once logon setup is complete and also when OnMainLoop finds
		/// a valid existing session.
		/// </summary>
		protected virtual void OnLoggedIn(UserInformation userInformation)
		{
		}

		/// <summary>
		/// Runs the logoff script, asks the server to end the session, then disconnects the
		/// recorded servers and printers and clears the session settings. If the server rejects the
		/// logout, the local steps are skipped and Failed is returned. A thrown error while sending
		/// is only logged and still counts as success.
		/// </summary>
		private LogoutResult LogOut(Connection connection, DomainCollection domains, UserInformation userInformation)
		{
			using (Progress progress = Application.GetProgress())
			{
				progress.SetProgress("Preparing to Log Out ...");

				// Runs first, while the Session.Logoff.UserScript.Local setting still holds the
				// script path; the settings are cleared further down.
				RunLogoffScript();

				bool success = true;

				// Without a connection or user data no logout request is sent, and success stays
				// true, so the local cleanup below still happens.
				if (connection.IsConnected && (userInformation != null))
				{
					try
					{
						using (var packetLogout = new Packet("ActiveDirectory_Logout"))
						{
							packetLogout.Parameters.Add("Domain", userInformation.Domain);
							packetLogout.Parameters.Add("Username", userInformation.Username);

							progress.SetProgress("Closing Server Sessions ...");

							using (var packetResponse = connection.Send(packetLogout, m_timeoutLogout))
							{
								success = packetResponse.Success;
							}
						}
					}
					catch (Exception ex)
					{
						Log.WriteException(ex);
					}
				}

				if (success)
				{
					// RemoveEmptyEntries makes an empty setting yield no names. Example: "" gives
					// nothing to disconnect, and "A;B" gives A and B.
					var servers = Settings["Session.Servers"].CastValue<string>().Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
					foreach (var server in servers)
					{
						progress.SetProgress("Disconnecting Server ({0}) ...", server);

						try
						{
							// Up to three tries. BadNetworkName, NoNetwork, DeviceBusy, Cancelled
							// and DeviceInUse retry, NotConnected and OpenFiles stop with a
							// warning, and any other result counts as disconnected.
							for (int x = 1; x <= 3; x++)
							{
								bool loggedOff = false;

								var resultUnauth = Servers.Unauthenticate(server);
								switch (resultUnauth)
								{
									case AuthenticationResult.Success:
										loggedOff = true;
										break;

									case AuthenticationResult.BadNetworkName:
									case AuthenticationResult.NoNetwork:
									case AuthenticationResult.DeviceBusy:
									case AuthenticationResult.Cancelled:
									case AuthenticationResult.DeviceInUse:
										break;

									case AuthenticationResult.NotConnected:
										throw new ArgumentException(String.Format("Not connected to network resource: {0}", server));

									case AuthenticationResult.OpenFiles:
										throw new ArgumentException(String.Format("There are open files on network resource: {0}", server));

									default:
										loggedOff = true;
										break;
								}

								if (loggedOff)
								{
									break;
								}
							}
						}
						catch (Exception ex)
						{
							if (Settings["LoginLogoff.ShowResourceExceptions"].CastValue<bool>())
							{
								using (var writer = new System.IO.StringWriter())
								{
									writer.WriteLine("Warning - Could not disconnect server: {0}", server);
									writer.WriteLine();
									writer.WriteLine(ex.Message);
									writer.WriteLine("Resources on this server may not be disconnected properly.");

									ApplicationBase.ShowMessageBox(ApplicationBase.MessageBoxButtons.OK, ApplicationBase.MessageBoxIcons.Warning, writer);
								}
							}
						}
					}

					var printers = Settings["Session.Printers"].CastValue<string>().Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
					foreach (var printer in printers)
					{
						progress.SetProgress("Disconnecting Printer ({0}) ...", printer);

						try
						{
							// Same retry rules as for servers, applied to the printer share names
							// that LogIn recorded.
							for (int x = 1; x <= 3; x++)
							{
								bool loggedOff = false;

								var resultUnauth = Printers.Unauthenticate(printer);
								switch (resultUnauth)
								{
									case AuthenticationResult.Success:
										loggedOff = true;
										break;

									case AuthenticationResult.BadNetworkName:
									case AuthenticationResult.NoNetwork:
									case AuthenticationResult.DeviceBusy:
									case AuthenticationResult.Cancelled:
									case AuthenticationResult.DeviceInUse:
										break;

									case AuthenticationResult.NotConnected:
										throw new ArgumentException(String.Format("Not connected to network printer: {0}", printer));

									case AuthenticationResult.OpenFiles:
										throw new ArgumentException(String.Format("There are pending jobs on network printer: {0}", printer));

									default:
										loggedOff = true;
										break;
								}

								if (loggedOff)
								{
									break;
								}
							}
						}
						catch (Exception ex)
						{
							if (Settings["LoginLogoff.ShowResourceExceptions"].CastValue<bool>())
							{
								using (var writer = new System.IO.StringWriter())
								{
									writer.WriteLine("Warning - Could not disconnect printer: {0}", printer);
									writer.WriteLine();
									writer.WriteLine(ex.Message);
									writer.WriteLine("This printer may not be disconnected properly.");

									ApplicationBase.ShowMessageBox(ApplicationBase.MessageBoxButtons.OK, ApplicationBase.MessageBoxIcons.Warning, writer);
								}
							}
						}
					}

					// Clears the stored session and every session setting, so a later logon starts
					// with no recorded resources or script paths.
					Session.ClearSessionCredential();

					Settings["Session.Servers"].Value = String.Empty;
					Settings["Session.Printers"].Value = String.Empty;

					Settings["Session.Logon.UserScript.Remote"].Value = String.Empty;
					Settings["Session.Logon.UserScript.Local"].Value = String.Empty;
					Settings["Session.Logoff.UserScript.Local"].Value = String.Empty;

					Settings["Session.Logon.CommonScript.Remote"].Value = String.Empty;
					Settings["Session.Logon.CommonScript.Local"].Value = String.Empty;
					Settings["Session.Logoff.CommonScript.Local"].Value = String.Empty;

					// Hook called only on a successful logout, after local state has been cleared.
					OnLoggedOut();

					for (int p = 1; p <= 100; p++)
					{
						progress.SetProgress(p, "You have been logged out.");

						System.Threading.Thread.Sleep(25);
					}
				}

				return success ? LogoutResult.Success : LogoutResult.Failed;
			}
		}

		/// <summary>
		/// Hook for subclasses; called at the end of a successful LogOut.
		/// </summary>
		protected virtual void OnLoggedOut()
		{
		}

		/// <summary>
		/// Looks up the user's details first because the change dialog and the request need the
		/// user's domain, name and permission flag.
		/// </summary>
		private bool ChangePassword(Connection connection, string domainName, string username, string password = null)
		{
			var userInformation = UserInformation.GetUserInformation(connection, domainName, username);
			return ChangePassword(connection, userInformation, password);
		}

		/// <summary>
		/// Keeps showing the change dialog until the server accepts a change or the user picks
		/// another action. Validation or server failures show a message and reopen the dialog with
		/// the new fields emptied.
		/// </summary>
		private bool ChangePassword(Connection connection, UserInformation userInformation, string password = null)
		{
			if (!userInformation.CanChangePassword)
			{
				ApplicationBase.ShowMessageBox(ApplicationBase.MessageBoxButtons.OK, ApplicationBase.MessageBoxIcons.Exclamation, "You are not allowed to change your password at this time.");
				return false;
			}

			while (true)
			{
				// When a current password is known, as after an expired logon, it prefills the
				// old-password field; otherwise that field starts empty.
				string passwordOld = String.IsNullOrEmpty(password) ? String.Empty : password;
				string passwordNew = String.Empty;
				string passwordConfirm = String.Empty;
				var result = OnShowChangePassword(userInformation, ref passwordOld,
					ref passwordNew, ref passwordConfirm);

				switch (result)
				{
					case ChangePasswordAction.ChangePassword:
						using (Progress progress = Application.GetProgress())
						{
							progress.SetProgress("Changing Password ...");

							var result2 = ChangePassword(connection, userInformation, passwordOld, passwordNew, passwordConfirm);

							switch (result2)
							{
								case ChangePasswordResult.Success:
									return true;

								default:
									break;
							}
						}

						break;

					default:
						return false;
				}
			}
		}

		/// <summary>
		/// Checks that all three fields are filled and that the new and confirm fields match, then
		/// sends the change request. Example: "abc" and "abd" stop at the match check and return
		/// MissingCredentials with no request sent.
		/// </summary>
		private ChangePasswordResult ChangePassword(Connection connection, UserInformation userInformation, string passwordOld, string passwordNew, string passwordConfirm)
		{
			if (String.IsNullOrEmpty(passwordOld))
			{
				ApplicationBase.ShowMessageBox(ApplicationBase.MessageBoxButtons.OK, ApplicationBase.MessageBoxIcons.Exclamation, "You must enter your current password.");
				return ChangePasswordResult.MissingCredentials;
			}
			else if (String.IsNullOrEmpty(passwordNew))
			{
				ApplicationBase.ShowMessageBox(ApplicationBase.MessageBoxButtons.OK, ApplicationBase.MessageBoxIcons.Exclamation, "You must enter a new password.");
				return ChangePasswordResult.MissingCredentials;
			}
			else if (String.IsNullOrEmpty(passwordConfirm))
			{
				ApplicationBase.ShowMessageBox(ApplicationBase.MessageBoxButtons.OK, ApplicationBase.MessageBoxIcons.Exclamation, "You must confirm your new password.");
				return ChangePasswordResult.MissingCredentials;
			}
			else if (passwordNew != passwordConfirm)
			{
				ApplicationBase.ShowMessageBox(ApplicationBase.MessageBoxButtons.OK, ApplicationBase.MessageBoxIcons.Exclamation, "Your new password and confirmation must match.");
				return ChangePasswordResult.MissingCredentials;
			}

			using (var packetChangePassword = new Packet("ActiveDirectory_ChangePassword"))
			{
				packetChangePassword.Parameters.Add("Domain", userInformation.Domain);
				packetChangePassword.Parameters.Add("Username", userInformation.Username);
				packetChangePassword.Parameters.Add("Password_Old", passwordOld);
				packetChangePassword.Parameters.Add("Password_New", passwordNew);

				using (var packetResponse = connection.Send(packetChangePassword))
				{
					if (packetResponse.Success)
					{
						// Clears the saved password and turns off credential saving, so the next
						// startup cannot try the old password without prompting.
						Settings["Credentials.SavedLast"].Value = false;
						Settings["Credentials.Last.Password"].Value = String.Empty;

						OnChangedPassword();

						return ChangePasswordResult.Success;
					}
					else
					{
						// If the server returns a PasswordPolicy text, that text is shown as the
						// reason; otherwise a generic failure message appears.
						if (packetResponse.Parameters.ContainsKey("PasswordPolicy"))
						{
							string message = (string)packetResponse.Parameters["PasswordPolicy"];
							ApplicationBase.ShowMessageBox(ApplicationBase.MessageBoxButtons.OK, ApplicationBase.MessageBoxIcons.Exclamation, message);
							return ChangePasswordResult.Failed_Policy;
						}
						else
						{
							ApplicationBase.ShowMessageBox(ApplicationBase.MessageBoxButtons.OK, ApplicationBase.MessageBoxIcons.Exclamation, "Unknown Failure!");
							return ChangePasswordResult.Failed;
						}
					}
				}
			}
		}

		protected virtual void OnChangedPassword()
		{
		}

		/// <summary>
		/// Builds the short and fully qualified name of every server, plus the share names of
		/// non-local printers on those servers. Any credential stored under one of those names in
		/// the current credential storage provider is removed.
		/// </summary>
		private void CheckCredentialsForConflicts(DomainCollection domains)
		{
			var servers = new List<string>();

			foreach (var domain in domains)
			{
				foreach (var server in domain.Servers)
				{
					servers.Add(server.Hostname);
					servers.Add(server.HostnameFQDN);
				}
			}

			var printers = PrinterConfigurationProviderBase.Current;
			if (printers != null)
			{
				foreach (var printer in printers)
				{
					// Printer servers are matched ignoring case; a printer on an unlisted server,
					// or a local printer, keeps its stored credential.
					if (!printer.IsLocal && servers.ContainsIgnoreCase(printer.Server))
					{
						servers.Add(printer.Name);
					}
				}
			}

			var credentialProviders = CredentialStorageProviderBase.Current;
			foreach (var s in servers)
			{
				if (credentialProviders.HasCredential(s))
				{
					credentialProviders.Remove(s);
				}
			}
		}

		/// <summary>
		/// Returns true only when domainName matches a listed domain name, ignoring case; a null or
		/// empty name matches none unless such a domain exists.
		/// </summary>
		private bool CheckCredentialsForValidity(DomainCollection domains,
			string domainName, string username)
		{
			if (!domains.Any(d => String.Equals(d.Name, domainName, StringComparison.OrdinalIgnoreCase)))
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Rejects an expired, locked or disabled account with a message and false, checking in
		/// that order. If the account passes, it may still warn of an upcoming expiry and returns
		/// true.
		/// </summary>
		private bool CheckUserForValidity(UserInformation userInformation)
		{
			if (userInformation.IsAccountExpired)
			{
				ApplicationBase.ShowMessageBox(ApplicationBase.MessageBoxButtons.OK, ApplicationBase.MessageBoxIcons.Exclamation, "Your account is expired!");
				return false;
			}

			if (userInformation.IsAccountLocked)
			{
				ApplicationBase.ShowMessageBox(ApplicationBase.MessageBoxButtons.OK, ApplicationBase.MessageBoxIcons.Exclamation, "Your account is locked!");
				return false;
			}

			if (!userInformation.IsEnabled)
			{
				ApplicationBase.ShowMessageBox(ApplicationBase.MessageBoxButtons.OK, ApplicationBase.MessageBoxIcons.Exclamation, "Your account is disabled!");
				return false;
			}

			if (Settings["LoginLogoff.WarnOnAccountExpiration"].CastValue<bool>())
			{
				if (userInformation.AccountExpires != null)
				{
					// TimeSpan.Days drops the fractional day. Example: expiry 10 days and 5 hours
					// ahead gives 10, which with a warning limit of 14 shows "Your account expires
					// in 10 days."
					int days = (userInformation.AccountExpires.Value -
						DateTime.Now.ToLocalTime()).Days;
					int daysWarn = Settings["LoginLogoff.WarnOnAccountExpirationDays"].CastValue<int>();
					if (days <= daysWarn)
					{
						ApplicationBase.ShowMessageBox(ApplicationBase.MessageBoxButtons.OK, ApplicationBase.MessageBoxIcons.Warning, "Your account expires in {0:#,##0} days.",
							days);
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Reads the saved logon values. SavedLast restores all three values; without it, the
		/// domain and username come back only if their own SaveLast flags are set, and the password
		/// stays empty.
		/// </summary>
		private void GetSavedCredential(out string domainName, out string username, out string password, out bool savedCredentials)
		{
			savedCredentials = Settings["Credentials.SavedLast"].CastValue<bool>();

			if (savedCredentials || Settings["Credentials.SaveLast.Domain"].CastValue<bool>())
			{
				domainName = Settings["Credentials.Last.Domain"].CastValue<string>();
			}
			else
			{
				domainName = String.Empty;
			}

			if (savedCredentials || Settings["Credentials.SaveLast.Username"].CastValue<bool>())
			{
				username = Settings["Credentials.Last.Username"].CastValue<string>();
			}
			else
			{
				username = String.Empty;
			}

			if (savedCredentials)
			{
				password = Settings["Credentials.Last.Password"].CastValue<string>();
			}
			else
			{
				password = String.Empty;
			}

			// The saved flag holds only when all three values are present. Example: SavedLast set
			// but the stored password empty gives false, so the logon dialog is shown.
			savedCredentials = (savedCredentials && !String.IsNullOrEmpty(domainName) &&
				!String.IsNullOrEmpty(username) && !String.IsNullOrEmpty(password));
		}

		/// <summary>
		/// Writes the values of a successful logon back to settings; GetSavedCredential later
		/// chooses from its flags which of them are reused.
		/// </summary>
		private void SetSavedCredential(string domainName, string username, string password, bool savedCredentials)
		{
			Settings["Credentials.SavedLast"].Value = savedCredentials;
			Settings["Credentials.Last.Domain"].Value = domainName;
			Settings["Credentials.Last.Username"].Value = username;
			Settings["Credentials.Last.Password"].Value = password;
			if (!savedCredentials)
			{
				// Clearing Application.IsStartup when credentials are not saved stops the next
				// logon from being treated as a startup logon that could skip the prompt.
				Settings["Application.IsStartup"].Value = false;
			}
		}

		/// <summary>
		/// Downloads the user's logon script and the common script and converts them to local logon
		/// and logoff files. It records their paths in session settings and runs the local logon
		/// file. With no logon script it clears the stored paths and returns false, and tells the
		/// user so only when forced.
		/// </summary>
		public bool RunLogonScript(DomainCollection domains, UserInformation userInformation, string password, bool forced = false)
		{
			try
			{
				if (String.IsNullOrEmpty(userInformation.LogonScript))
				{
					if (forced)
					{
						ApplicationBase.ShowMessageBox(ApplicationBase.MessageBoxButtons.OK, ApplicationBase.MessageBoxIcons.Information, "You do not have a Logon Script for this network.");
					}

					Settings["Session.RemotePath.LogonScript"].Value = String.Empty;
					Settings["Session.LocalPath.LogonScript"].Value = String.Empty;
					Settings["Session.LocalPath.LogoffScript"].Value = String.Empty;

					return false;
				}

				using (Progress progress = Application.GetProgress())
				{
					progress.SetProgress("Processing Log On Scripts ...");

					// All generated files go into the application's script folder, with names
					// built from the user name and the current platform's script extension.
					var pathScript = Application.Path_Script;

					string extScript = Script.CurrentPlatformExtension;

					// User Functions

					progress.SetProgress("Processing Log On Scripts (User) ...");

					Settings["Session.Logon.UserScript.Remote"].Value = userInformation.LogonScript;

					var scriptUser = RetrieveNetLogonScript(domains, userInformation, password, userInformation.LogonScript);
					// References to common.bat in the user script are rewritten to a different
					// name, so the user script does not call the common script under that name;
					// the block below handles the common script.
					scriptUser.Replacements.Add("common.bat", "DISABLED_common.bat");

					string nameLogon = "belleFen.script." + userInformation.Username + ".logon" + extScript;
					string pathLogon = BelleFen.Util.FileSystem.Path.Combine(new[] { pathScript, nameLogon });
					// The same converted script is written twice, once to the logon file and once
					// to the logoff file with the second argument true. LogOut later runs the file
					// recorded in Session.Logoff.UserScript.Local.
					scriptUser.ToFile(pathLogon, false, false);

					Settings["Session.Logon.UserScript.Local"].Value = pathLogon;

					string nameLogoff = "belleFen.script." + userInformation.Username + ".logoff" + extScript;
					string pathLogoff = Path.Combine(pathScript, nameLogoff);
					scriptUser.ToFile(pathLogoff, true, false);

					Settings["Session.Logoff.UserScript.Local"].Value = pathLogoff;

					try
					{
						progress.SetProgress("Processing Log On Scripts (Common) ...");

						Settings["Session.Logon.CommonScript.Remote"].Value = userInformation.CommonScript;

						var scriptCommon = RetrieveNetLogonScript(domains, userInformation, password, userInformation.CommonScript);

						string nameLogonCommon = "belleFen.script.common.logon" + extScript;
						string pathLogonCommon = Path.Combine(pathScript, nameLogonCommon);
						scriptCommon.ToFile(pathLogonCommon, false, false);

						// The common script is also written to the user logon and logoff files
						// with the last argument true, after those files have already been written
						// from the user script above.
						scriptCommon.ToFile(pathLogon, false, true);

						Settings["Session.Logon.CommonScript.Local"].Value = pathLogonCommon;

						string nameLogoffCommon = "belleFen.script.common.logoff" + extScript;
						string pathLogoffCommon = Path.Combine(pathScript, nameLogoffCommon);
						scriptCommon.ToFile(pathLogoffCommon, true, false);

						scriptCommon.ToFile(pathLogoff, true, true);

						Settings["Session.Logoff.CommonScript.Local"].Value = pathLogoffCommon;
					}
					catch (System.IO.FileNotFoundException)
					{
					}
					catch (ArgumentNullException)
					{
					}

					progress.SetProgress("Executing Log On Scripts ...");

					bool silentExec = Settings["NetLogon.SilentExecute"].CastValue<bool>();

					bool result = Execution.ExecuteScript(pathLogon, false, silentExec);
					return result;
				}
			}
			catch (Exception ex)
			{
				if (Settings["NetLogon.RaiseExceptions"].CastValue<bool>())
				{
					throw new NetLogonException("Logon Script", ex);
				}
				else
				{
					Log.WriteException(ex);
					return false;
				}
			}
		}

		/// <summary>
		/// Runs the logoff file recorded at logon. It returns true whenever a path is recorded,
		/// even if the file no longer exists, and false when none is recorded.
		/// </summary>
		public bool RunLogoffScript()
		{
			try
			{
				string path = Settings["Session.Logoff.UserScript.Local"].CastValue<string>();
				if (!String.IsNullOrEmpty(path))
				{
					using (Progress progress = Application.GetProgress())
					{
						progress.SetProgress("Executing Log Off Scripts ...");

						bool silentExec = Settings["NetLogon.SilentExecute"].CastValue<bool>();

						if (System.IO.File.Exists(path))
						{
							Execution.ExecuteScript(path, false, silentExec);
						}

						return true;
					}
				}

				return false;
			}
			catch (Exception ex)
			{
				if (Settings["NetLogon.RaiseExceptions"].CastValue<bool>())
				{
					throw new NetLogonException("Logoff Script", ex);
				}
				else
				{
					Log.WriteException(ex);
					return false;
				}
			}
		}

		/// <summary>
		/// Downloads the printer script from the path OnServerData stored in Script.Printer and
		/// runs it directly from the converted script. A false result from execution shows a
		/// message.
		/// </summary>
		public bool RunPrinterScript(DomainCollection domains, UserInformation userInformation, string password)
		{
			try
			{
				using (Progress progress = Application.GetProgress())
				{
					progress.SetProgress("Processing Printer Script ...");

					var pathScript = Settings["Script.Printer"].CastValue<string>();

					BelleFen.ScriptConversion.Script script = RetrieveNetLogonScript(domains, userInformation, password, pathScript);

					progress.SetProgress("Executing Printer Script ...");

					bool silentExec = Settings["NetLogon.SilentExecute"].CastValue<bool>();

					bool result = script.ExecuteScript(false, silentExec, false, true);
					if (!result)
					{
						ApplicationBase.ShowMessageBox(ApplicationBase.MessageBoxButtons.OK, ApplicationBase.MessageBoxIcons.Exclamation, "Printer Script Not Executed!");
					}

					return result;
				}
			}
			catch (Exception ex)
			{
				if (Settings["NetLogon.RaiseExceptions"].CastValue<bool>())
				{
					throw new NetLogonException("Printer Script", ex);
				}
				else
				{
					Log.WriteException(ex);
					return false;
				}
			}
		}

		/// <summary>
		/// Brings a NETLOGON script to the local script folder by the method the platform allows,
		/// then wraps it as a Windows NT script. The wrapper carries the user's domain, name and
		/// password in its state, plus host name replacements. It throws when the path is empty or
		/// when no local copy appears.
		/// </summary>
		protected Script RetrieveNetLogonScript(DomainCollection domains, UserInformation userInformation, string password, string pathRemote)
		{
			if (String.IsNullOrEmpty(pathRemote))
			{
				throw new ArgumentNullException("pathRemote");
			}

			bool isFQDN = Settings["FQDN.Enabled"].CastValue<bool>();

			// The local name keeps only the remote file name without its extension. Example: a
			// remote logon.bat becomes "belleFen.script.logon" plus the platform's script
			// extension.
			string fileNameLocal = "belleFen.script." + BelleFen.Util.FileSystem.Path.GetFileNameWithoutExtension(pathRemote) + BelleFen.ScriptConversion.Script.CurrentPlatformExtension;
			string pathLocal = Path.Combine(Application.Path_Script, fileNameLocal);
			// Any older copy is removed first, so the existence check at the end only passes if
			// this call actually produced the file.
			if (System.IO.File.Exists(pathLocal))
			{
				System.IO.File.Delete(pathLocal);
			}

			switch (BelleFen.SystemInformation.OperatingSystem.PlatformID)
			{
				case BelleFen.SystemInformation.PlatformID.Win32NT:
					if (System.IO.File.Exists(pathRemote))
					{
						System.IO.File.Copy(pathRemote, pathLocal);
					}

					break;

				// Writes a one-shot shell script that fetches the file with smbclient from the
				// first domain controller of the user's domain, then runs it. First() throws if
				// that domain lists no controllers.
				case BelleFen.SystemInformation.PlatformID.Unix:
					{
						// Unix has no smbfs mount: smbclient copies the script from the NETLOGON share.
						string shellScriptPath = Path.Combine(Application.Path_Script, "belleFen.script.netlogon" + Script.CurrentPlatformExtension);

						using (var writer = new System.IO.StreamWriter(shellScriptPath, false))
						{
							var domain = domains[userInformation.Domain];
							var hostname = isFQDN ? domain.DomainControllers.First().HostnameFQDN : domain.DomainControllers.First().Hostname;
							writer.WriteLine("#!/bin/sh");
							writer.WriteLine("echo Copying scripts to Local Machine");
							writer.WriteLine("smbclient {0} -U {1} -c {2}", QuoteShellArgument(String.Format("//{0}/NETLOGON", hostname)),
								QuoteShellArgument(String.Format("{0}/{1}%{2}", userInformation.Domain, userInformation.Username, password)),
								QuoteShellArgument(String.Format("get \"{0}\" \"{1}\"", Path.GetFileName(pathRemote), pathLocal)));

							if (Settings["NetLogon.CleanupTemp"].CastValue<bool>())
							{
								// With NetLogon.CleanupTemp set, the generated script deletes
								// itself after it runs, since $0 is its own path.
								writer.WriteLine("rm $0");
							}
						}

						Execution.ExecuteScript(shellScriptPath, false, true);
					}

					break;

				// Writes and runs a shell script that clears any old /Volumes/NETLOGON mount point
				// and mounts the share read-only from the first domain controller. It copies the
				// file across and then unmounts and removes the mount point again.
				case BelleFen.SystemInformation.PlatformID.MacOSX:
					{
						string shellScriptPath = Path.Combine(Application.Path_Script, "belleFen.script.netlogon" + Script.CurrentPlatformExtension);

						Log.WriteLine("Creating: {0}", shellScriptPath);

						using (var writer = new System.IO.StreamWriter(shellScriptPath, false))
						{
							writer.WriteLine("#!/bin/sh");

							writer.WriteLine("if [ -e /Volumes/NETLOGON ]; then");
							writer.WriteLine("  echo Unmounting: NETLOGON");
							writer.WriteLine("  umount -f /Volumes/NETLOGON");
							writer.WriteLine("fi");

							writer.WriteLine("if [ -e /Volumes/NETLOGON ]; then");
							writer.WriteLine("  echo Removing Directory: NETLOGON");
							writer.WriteLine("  rmdir /Volumes/NETLOGON");
							writer.WriteLine("fi");
							writer.WriteLine();

							writer.WriteLine("echo Creating Directory: NETLOGON");
							writer.WriteLine("mkdir /Volumes/NETLOGON");
							writer.WriteLine();

							writer.WriteLine("echo Mounting: NETLOGON");
							var domain = domains[userInformation.Domain];
							var hostname = isFQDN ? domain.DomainControllers.First().HostnameFQDN : domain.DomainControllers.First().Hostname;
							// Percent-encodes characters that would break the user:password part
							// of the smbfs URL. "%" is replaced first so the percent signs added
							// by later replacements are not encoded twice. Example: "a@b" becomes
							// "a%40b".
							var passwordAlt = password.Replace("%", "%25").Replace("@", "%40").Replace("/", "%2F").Replace("\\", "%5C").Replace(":", "%3A").Replace(";", "%3B").Replace("'", "%27");
							var resourceName = String.Format("{0}:{1}", userInformation.Username, passwordAlt);
							writer.WriteLine("if mount -o nobrowse,automounted -r -v -t smbfs {0} /Volumes/NETLOGON; then", QuoteShellArgument(String.Format("//{0}@{1}/NETLOGON", resourceName, hostname)));
							writer.WriteLine("  echo SUCCESS");
							writer.WriteLine("elif [ -e /Volumes/NETLOGON ]; then");
							writer.WriteLine("  rmdir /Volumes/NETLOGON");
							writer.WriteLine("  echo FAILED");
							writer.WriteLine("fi");
							writer.WriteLine();

							writer.WriteLine("if [ -e /Volumes/NETLOGON ]; then");
							writer.WriteLine("  echo Copying scripts to Local Machine");
							var pathFile = Path.GetFileName(pathRemote);
							writer.WriteLine("  cp {0} {1}", QuoteShellArgument("/Volumes/NETLOGON/" + pathFile), QuoteShellArgument(pathLocal));
							writer.WriteLine("else");
							writer.WriteLine("  echo Could not copy scripts to Local Machine");
							writer.WriteLine("fi");
							writer.WriteLine();

							writer.WriteLine("if [ -e /Volumes/NETLOGON ]; then");
							writer.WriteLine("  echo Unmounting: NETLOGON");
							writer.WriteLine("  umount -f /Volumes/NETLOGON");
							writer.WriteLine();
							// The pause after the forced unmount gives the system time to release
							// the mount point before the script tries to remove the directory.
							writer.WriteLine("  sleep 3");
							writer.WriteLine();

							writer.WriteLine("  if [ -e /Volumes/NETLOGON ]; then");
							writer.WriteLine("    echo Removing Directory: NETLOGON");
							writer.WriteLine("    rmdir /Volumes/NETLOGON");
							writer.WriteLine();

							writer.WriteLine("    if [ -e /Volumes/NETLOGON ]; then");
							writer.WriteLine("      echo FAILED");
							writer.WriteLine("    else");
							writer.WriteLine("      echo SUCCESS");
							writer.WriteLine("    fi");
							writer.WriteLine("  else");
							writer.WriteLine("    echo SUCCESS");
							writer.WriteLine("  fi");
							writer.WriteLine("fi");

							if (Settings["NetLogon.CleanupTemp"].CastValue<bool>())
							{
								writer.WriteLine();
								writer.WriteLine("rm $0");
							}
						}

						Log.WriteLine("Executing: {0}", shellScriptPath);

						Execution.ExecuteScript(shellScriptPath, false, true);
					}

					break;

				default:
					// On other platforms nothing is fetched, so after this warning the existence
					// check below throws FileNotFoundException.
					ApplicationBase.ShowMessageBox(ApplicationBase.MessageBoxButtons.OK, ApplicationBase.MessageBoxIcons.Warning, "The logon script can not be downloaded or converted on the current platform.");
					break;
			}

			if (!System.IO.File.Exists(pathLocal))
			{
				throw new System.IO.FileNotFoundException("Could not retrieve script!", pathRemote);
			}

			// Local scripts are always read as Windows NT scripts, whatever platform retrieved
			// them; the state entries give the conversion the session's domain, user name and
			// password.
			var netLogonScript = new BelleFen.ScriptConversion.Script(Platforms.WinNT, pathLocal, false);
			netLogonScript.State["domain"] = userInformation.Domain;
			netLogonScript.State["username"] = userInformation.Username;
			netLogonScript.State["password"] = password;

			foreach (var domain in domains)
			{
				// Every server's FQDN is mapped to its short name. Servers in other domains, or in
				// all domains when FQDN.Enabled is set, also get a short-name-to-FQDN mapping.
				// Example: with FQDN off, servers in the user's own domain get only the
				// FQDN-to-short mapping.
				bool cleanupDomainNetbios = (!domain.Name.Equals(userInformation.Domain, StringComparison.OrdinalIgnoreCase)) || isFQDN;

				foreach (var server in domain.Servers)
				{
					netLogonScript.Replacements.Add(server.HostnameFQDN, server.Hostname);

					if (cleanupDomainNetbios)
					{
						netLogonScript.Replacements.Add(server.Hostname, server.HostnameFQDN);
					}
				}
			}

			return netLogonScript;
		}

		/// <summary>
		/// Wraps a value in single quotes for /bin/sh, turning each embedded quote into '\''
		/// (close, escaped quote, reopen). Example: O'Brien becomes 'O'\''Brien', and null becomes
		/// ''.
		/// </summary>
		private static string QuoteShellArgument(string value)
		{
			return "'" + (value ?? String.Empty).Replace("'", "'\\''") + "'";
		}

		#endregion

		/// <summary>
		/// Result of one password change request; Success is the only value that ends the change
		/// dialog loop.
		/// </summary>
		private enum ChangePasswordResult
		{
			Success = 0,
			Cancelled = 1,
			MissingCredentials = 2,
			Failed = 3,
			Failed_Policy = 4,
		}

		/// <summary>
		/// Result of one logon attempt. ConnectionCompleteLogon acts only on Success and
		/// PasswordExpired; every other value has already shown its own message and just loops back
		/// to the dialog.
		/// </summary>
		private enum LoginResult
		{
			Success = 0,
			Bad = 1,
			PasswordExpired = 2,
			PasswordExpired_NoChange = 3,
			Disabled = 4,
			AccountExpired = 5,
			Locked = 6,
			Hours = 7,
			Workstation = 8,
			Unknown = 9,
			Other = 10,
			MissingCredentials = 11,
		}

		/// <summary>
		/// Result of LogOut; Failed means the server rejected the logout request and local state
		/// was left as it was.
		/// </summary>
		private enum LogoutResult
		{
			Success = 0,
			Failed = 1,
		}
	}
}
