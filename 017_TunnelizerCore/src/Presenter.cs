/*
 * Connects the view to the tunnel service. Connect authenticates off the UI thread, stores the
 * credentials and starts a poll loop; each poll fetches the wanted tunnel requests, opens a tunnel
 * for any that are new or disconnected, closes those no longer requested, then rearms the one-shot
 * timer to poll again. Background work reports through SafeInvoke. Disconnect and the poll share
 * the tunnels lock, and polls compare their captured credentials with the current ones so that
 * work from an ended session is discarded.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Tunnelizer.Core.ControlAdapters;
using Tunnelizer.Core.Logging;

namespace Tunnelizer.Core
{
	public class Presenter
	{
		private const int DefaultPortNumber = 80;
		private const string TitleText = "Mobilizer Local Testing";
		private const string ConnectText = "Connect";
		private const string DisconnectText = "Disconnect";

		/// <summary>
		/// Keyed by "host:port" of the request; values are the open tunnels.
		/// </summary>
		private readonly ConcurrentDictionary<string, ReverseTunnel> tunnels = new ConcurrentDictionary<string, ReverseTunnel>();
		private IView view;
		private Configuration config;
		private IMobilizerService mobilizerService;
		private IReverseTunnelFactory tunnelFactory;
		private ILog fileLog;
		private ILog status;
		private ILog statusAndLog;
		private ManualResetTimer timer;
		/// <summary>
		/// Null while logged out; a new instance per login, so reference equality identifies the
		/// session.
		/// </summary>
		private Credentials credentials;
		private bool connected;
		/// <summary>
		/// Written by Disconnect and read from the poll's background thread before rearming the
		/// timer.
		/// </summary>
		private bool polling;

		public Presenter(Configuration configuration, IView view, IReverseTunnelFactory tunnelFactory, IMobilizerService mobilizerService)
		{
			config = configuration;
			this.view = view;
			this.tunnelFactory = tunnelFactory;
			this.mobilizerService = mobilizerService;
			Initialize();
		}

		private void Initialize()
		{
			// Must run first because the log objects are used by LogConfiguration and
			// SetStartMessage.
			InitializeDependencies();
			WireEventHandlers();
			InitializeTimer();

			LogConfiguration(config);

			view.Title = TitleText;
			view.ConnectButton.Text = ConnectText;
			// Stays disabled until UpdateConnectButtonEnabledState sees text in both fields.
			view.ConnectButton.Enabled = false;
			SetStartMessage();
		}

		private void InitializeDependencies()
		{
			fileLog = new NLogLog();
			status = new LabelAdapterLog(view.StatusMessageLabel);
			statusAndLog = new CompositeLog(fileLog, status);
		}

		private void WireEventHandlers()
		{
			view.ConnectButton.Clicked += HandleConnectButtonClicked;
			view.EmailAddressTextBox.TextChanged += UpdateConnectButtonEnabledState;
			view.PasswordTextBox.TextChanged += UpdateConnectButtonEnabledState;
		}

		private void SetStartMessage()
		{
			status.Info("Log in with your Mobilizer account");
		}

		private void InitializeTimer()
		{
			timer = new ManualResetTimer(Poll, config.PollingRate);
		}

		private void LogConfiguration(Configuration config)
		{
			fileLog.Info("Mobilizer web service: {0}", config.MobilizerRestServiceBaseUrl);
		}

		private void UpdateConnectButtonEnabledState()
		{
			// Whitespace-only input counts as empty, so "  " keeps the button disabled.
			view.ConnectButton.Enabled = !string.IsNullOrWhiteSpace(view.EmailAddressTextBox.Text) &&
																	 !string.IsNullOrWhiteSpace(view.PasswordTextBox.Text);
		}

		private void HandleConnectButtonClicked()
		{
			if (!connected)
				Connect();
			else
				Disconnect();
		}

		/// <summary>
		/// Async void, so every failure has to be handled inside; the catch below restores the
		/// login form.
		/// </summary>
		private async void Connect()
		{
			view.ConnectButton.Enabled = false;
			view.EmailAddressTextBox.Enabled = false;
			view.PasswordTextBox.Enabled = false;
			view.EmailAddressTextBox.Hide();
			view.PasswordTextBox.Hide();
			try
			{
				var emailAddress = view.EmailAddressTextBox.Text;
				var password = view.PasswordTextBox.Text;
				statusAndLog.Info("Logging in as {0}...", emailAddress);
				await Task.Run(() =>
				{
					// The returned string is ignored; a thrown exception is what marks a failed
					// login, and credentials are only stored after it returns.
					mobilizerService.Authenticate(emailAddress, password);
					credentials = new Credentials(emailAddress, password);
				});
				statusAndLog.Info("Logged in as {0}", emailAddress);

				// Credentials are already set here, so the first poll has a session to serve.
				StartPolling();
				connected = true;
				view.ConnectButton.Text = DisconnectText;
				view.ConnectButton.Enabled = true;
			}
			catch (Exception ex)
			{
				// Routed through SafeInvoke so the form is restored through the view whatever
				// thread the exception arrives on.
				view.SafeInvoke(() =>
				{
					statusAndLog.Error(ex, "Login failed");
					view.ConnectButton.Text = ConnectText;
					view.ConnectButton.Enabled = true;
					view.EmailAddressTextBox.Enabled = true;
					view.PasswordTextBox.Enabled = true;
					view.EmailAddressTextBox.Show();
					view.PasswordTextBox.Show();
				});
			}
		}

		private void Disconnect()
		{
			// Under the lock a running poll takes to add a tunnel or start the timer again
			lock (tunnels)
			{
				StopPolling();

				connected = false;
				credentials = null;
				view.ConnectButton.Text = ConnectText;
				view.ConnectButton.Enabled = true;
				view.EmailAddressTextBox.Enabled = true;
				view.PasswordTextBox.Enabled = true;
				view.EmailAddressTextBox.Show();
				view.PasswordTextBox.Show();
				foreach (var tunnel in tunnels.Values)
					tunnel.Dispose();
				tunnels.Clear();
			}
			SetStartMessage();
		}

		private void StartPolling()
		{
			statusAndLog.Info("Connected");
			polling = true;
			Poll();
		}

		private void StopPolling()
		{
			this.polling = false;
			timer.Cancel();
		}

		private void Poll()
		{
			Task.Run(() =>
			{
				// The session this poll serves; a disconnect ends it
				var credentials = this.credentials;
				// Null after Disconnect, so a poll queued by the timer after logout does nothing.
				if (credentials == null)
					return;

				// Get the set of tunnel requests from the service
				IEnumerable<TunnelRequest> tunnelRequests = null;
				try
				{
					// Tells the service which requests already have tunnels.
					var activeTunnelRequestIds = tunnels.Values.Select(reverseTunnel => reverseTunnel.TunnelRequestId).ToArray();
					var stopwatch = Stopwatch.StartNew();
					tunnelRequests = mobilizerService.GetTunnelRequests(credentials.EmailAddress, credentials.Password, activeTunnelRequestIds);
					stopwatch.Stop();
				}
				catch (Exception ex)
				{
					view.SafeInvoke(() => statusAndLog.Error(ex, "There was a problem retrieving tunnel requests"));
				}

				var stopwatch2 = Stopwatch.StartNew();
				// Track which tunnels are no longer requested; none are when the requests could not be read
				var staleTunnels = new HashSet<string>(tunnelRequests != null ? tunnels.Keys : Enumerable.Empty<string>());

				if (tunnelRequests != null)
				{
					// Create tunnels for new tunnel requests
					foreach (var tunnelRequest in tunnelRequests)
					{
						ReverseTunnel tunnel = null;
						try
						{
							// A request for host "localhost" with port 8080 gives
							// "localhost:8080"; with no port it gives "localhost:" although the
							// tunnel uses port 80.
							var tunnelRequestKey = tunnelRequest.LocalHost + ":" + tunnelRequest.LocalPortNumber;
							// Removing the key marks the request as still wanted; a known but
							// disconnected tunnel falls through and is rebuilt.
							if (staleTunnels.Remove(tunnelRequestKey) && tunnels[tunnelRequestKey].IsConnected)
								continue; // Same tunnel request we've already fulfilled and it's connected

							tunnel = CreateTunnel(tunnelRequest);
							tunnel.TunnelRequestId = tunnelRequest.Id;
							mobilizerService.FulfillTunnelRequest(credentials.EmailAddress, credentials.Password, tunnel);
							lock (tunnels)
							{
								// If the session changed while fulfilling, Disconnect has already
								// cleared the map, so the new tunnel is closed instead of leaking
								// into the next session.
								if (credentials == this.credentials)
									tunnels[tunnelRequestKey] = tunnel;
								else
									tunnel.Dispose();
							}
						}
						catch (Exception ex)
						{
							if (tunnel != null)
								tunnel.Dispose();
							view.SafeInvoke(() => statusAndLog.Error(ex, "There was a problem fulfilling the tunnel request"));
						}
					}
				}

				// Close old tunnels
				foreach (var staleTunnel in staleTunnels)
				{
					ReverseTunnel tunnel;
					// A missing key means Disconnect already removed and disposed this tunnel.
					if (!tunnels.TryRemove(staleTunnel, out tunnel))
					{
						fileLog.Info("Could not find tunnel for {0}", staleTunnel);
						continue;
					}
					try
					{
						tunnel.Dispose();
						// Puts the status label back to the connected message after the tunnel's
						// messages.
						view.SafeInvoke(() => statusAndLog.Info("Connected"));
					}
					catch (Exception ex)
					{
						fileLog.Error(ex, "Error disposing tunnel for {0}", staleTunnel);
					}
				}

				lock (tunnels)
				{
					// Checked under the lock so a Disconnect cannot run between this test and
					// Start, which would leave the timer running after logout.
					if (this.polling && credentials == this.credentials)
						timer.Start();
				}
			});
		}

		private ReverseTunnel CreateTunnel(TunnelRequest tunnelRequest)
		{
			view.SafeInvoke(() => statusAndLog.Info("Establishing a tunnel to {0}:{1}...", tunnelRequest.LocalHost,
				tunnelRequest.LocalPortNumber));

			// A request without a port number gets port 80.
			var tunnel = tunnelFactory.Create(tunnelRequest.LocalHost, tunnelRequest.LocalPortNumber ?? DefaultPortNumber, tunnelRequest.ProxyServer);
			tunnel.TunnelRequestId = tunnelRequest.Id;

			view.SafeInvoke(() => statusAndLog.Info("Tunnel created to {0}:{1}", tunnelRequest.LocalHost, tunnelRequest.LocalPortNumber));
			return tunnel;
		}
	}
}
