#define TRACE

using System;
using System.Data.SqlTypes;
using Gardalia.Exceptions;
using Gardalia.Interfaces;
using Gardalia.Objects;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.IO;
using Gardalia.Objects.Security;
using System.Threading;
using System.Diagnostics;

namespace Gardalia.SocketClient
{
	/// <summary>
	/// Handles the communication with an app server on Gardalias online services.
	/// By default this communicates with the Internet app server, but other servers
	/// can be specified if required
	/// </summary>
	public class SocketClient
	{
		#region Consts

		private const string DefaultAppServerIPAddress = "203.0.113.10";
		private const int BUFFER_SIZE = 1024;
		private const int MAXIMUM_STEPS = 30; //This the maximum number of steps allowed before the transaction is terminated
		private const int SSLPORT = 443;
		private const int GARDALIAPORT = 50234;

		#endregion

		#region Instance variables

		/// <summary>
		/// The hostname or IP address to connect to
		/// </summary>
		private string _hostNameOrIPAddress;
		/// <summary>
		/// The socket we're currently using
		/// </summary>
		private Stream _secureSocket;

		private Socket _clientSocket;
		/// <summary>
		/// The port we're connecting to
		/// </summary>
		private int _port = 0;
		/// <summary>
		/// The passphrase to use (if required)
		/// </summary>
		private string _passphrase;
		/// <summary>
		/// The initialisation vector to use (if required)
		/// </summary>
		private byte[] _iv;
		/// <summary>
		/// The encryption provider (if required)
		/// </summary>
		private IEncryption _encryption;
		/// <summary>
		/// Whether the client is operating in offline mode
		/// </summary>
		private bool _offlinemode;
		/// <summary>
		/// The number of connection attempts made before successful connection
		/// </summary>
		private int _connectionattempts;
		/// <summary>
		/// The maximum number of attempts before failing to connect
		/// </summary>
		private int MAX_ATTEMPTS = 3;
		/// <summary>
		/// A syncroot use to prevent multiple threads communicating over the same connection at once
		/// </summary>
		private readonly object _syncRoot = new object();
		/// <summary>
		/// The connection monitor thread
		/// </summary>
		private Thread _monitorThread;
		/// <summary>
		/// The bytes per second to throttle transfers by
		/// </summary>
		private long _throttlebytes = -1L;
		/// <summary>
		/// Data connection holders
		/// </summary>
		private Socket[] _datasockets;
		/// <summary>
		/// Whether to enforce a transfer timeout
		/// </summary>
		private readonly bool _transfertimeout = true;
		/// <summary>
		/// Whether to enforce a connection timeout
		/// </summary>
		private readonly bool _connecttimeout;
		/// <summary>
		/// Whether to disable the connection monitor
		/// </summary>
		private bool _disableofflinemonitor;
		/// <summary>
		/// Whether the monitor thread is active
		/// </summary>
		private bool _running = true;
		/// <summary>
		/// Whether the login step should ident check
		/// </summary>
		private bool _forcenoidentcheck;
		/// <summary>
		/// The proxy type
		/// </summary>
		private ProxyType _proxyType;
		/// <summary>
		/// The proxy server address
		/// </summary>
		private string _proxyServer;
		/// <summary>
		/// The port the proxy listens on
		/// </summary>
		private int _proxyPort;
		/// <summary>
		/// The username used to connect to the proxy server
		/// </summary>
		private string _proxyUsername;
		/// <summary>
		/// The password used to connect to the proxy server
		/// </summary>
		private string _proxyPassword;
		/// <summary>
		/// Matches the ISystemTools interface version
		/// </summary>
		private readonly ISystemTools _systemTools;
		/// <summary>
		/// Overrides the login details supplied by the application
		/// </summary>
		private LoginDetails _loginoverride;

		private int _transfertimeouts = 360000; //6 mins
		private int _connecttimeouts = 30000; //30 seconds

		private string _streamid;
		private int _currentTransferTimeouts;
		private bool _useserverip = true;
		private bool _encryptTransfers;

		private bool _refreshrequired;

		private AdditionalFeatures _features = new AdditionalFeatures();
		private int _reconnectBackoffWaitMillisecs = 5000;
		private ConnectionMode _connectionMode = ConnectionMode.GardaliaEncryption;
		private DateTime _sslModeRetry = DateTime.MinValue;
		
		#endregion
		

		#region Constructors

		/// <summary>
		/// Constructs an instanced of SocketClient
		/// </summary>
		/// <param name="ipAddress"></param>
		/// <param name="port"></param>
		/// <param name="systemTools"></param>
		public SocketClient(string ipAddress, int? port, ISystemTools systemTools)
			: this(ipAddress, port, true, false, systemTools)
		{
		}

		/// <summary>
		/// Constructs an instanced of SocketClient
		/// </summary>
		/// <param name="ipAddress"></param>
		/// <param name="port"></param>
		/// <param name="transfertimeout"></param>
		/// <param name="connecttimeout"></param>
		/// <param name="systemTools"></param>
		public SocketClient(string ipAddress, int? port, bool transfertimeout, bool connecttimeout, ISystemTools systemTools)
		{
			_transfertimeout = transfertimeout;
			_connecttimeout = connecttimeout;

			SetServer(ipAddress, port);
			_connectionattempts = 0;
			_systemTools = systemTools;
		}

		#endregion

		#region Events

		/// <summary>
		/// Fired if authentication at the app server is successful
		/// </summary>
		public event AuthenticationCompleteEvent OnAuthenticationComplete;
		/// <summary>
		/// Fired when authentication is required to log in at the app server
		/// </summary>
		public event AuthenticationRequiredEvent OnAuthenticationRequired;
		/// <summary>
		/// Fired when the app server rejects the authentication
		/// </summary>
		public event AuthenticationFailEvent OnAuthenticationFail;
		/// <summary>
		/// Fired when a control command received from the app server
		/// </summary>
		public event ControlCommandEvent OnControlCommand;
		/// <summary>
		/// Fired when the client enters an online mode
		/// </summary>
		public event EnteringOnlineModeEvent OnEnteringOnlineMode;
		/// <summary>
		/// Fired when the client enters an offline mode
		/// </summary>
		public event EnteringOfflineModeEvent OnEnteringOfflineMode;
		/// <summary>
		/// Fired when a conversation with an app server is completed
		/// </summary>
		public event ConversationCompleteEvent OnConversationComplete;

		#endregion

		#region Properties

		/// <summary>
		/// Gets or Sets whether transfers are encrypted over a SSL
		/// connection
		/// </summary>
		public bool EncryptTransfers
		{
			get { return _encryptTransfers; }
			set
			{
				if (_encryptTransfers != value)
				{
					if (value && _connectionMode == ConnectionMode.GardaliaEncryption && _port == GARDALIAPORT)
					{
						_port = SSLPORT;
					}
					else if (!value && _connectionMode == ConnectionMode.SSLEncryption && _port == SSLPORT)
					{
						_port = GARDALIAPORT;
					}

					_connectionMode = value ? ConnectionMode.SSLEncryption : ConnectionMode.GardaliaEncryption;
					_refreshrequired = true;
				}

				_encryptTransfers = value;
			}
		}

		/// <summary>
		/// Gets or Sets whether to connections to data servers use
		/// their IP addresses or the servers hostname
		/// </summary>
		public bool UseServerIP
		{
			get { return _useserverip; }
			set { _useserverip = value; }
		}

		/// <summary>
		/// Gets or Sets the type of proxy to use to open connections
		/// </summary>
		public ProxyType ProxyType
		{
			get { return _proxyType; }
			set { _proxyType = value; }
		}

		/// <summary>
		/// Gets or Sets the server address to connect to if using a proxy
		/// </summary>
		public string ProxyServer
		{
			get { return _proxyServer; }
			set { _proxyServer = value; }
		}

		/// <summary>
		/// Gets or Sets the port the proxy uses
		/// </summary>
		public int ProxyPort
		{
			get { return _proxyPort; }
			set { _proxyPort = value; }
		}

		/// <summary>
		/// Gets or Sets the username to use when connecting through a proxy
		/// </summary>
		public string ProxyUsername
		{
			get { return _proxyUsername; }
			set { _proxyUsername = value; }
		}

		/// <summary>
		/// Gets or Sets the username password to use when connecting through a proxy
		/// </summary>
		public string ProxyPassword
		{
			get { return _proxyPassword; }
			set { _proxyPassword = value; }
		}

		/// <summary>
		/// Gets or Sets whether the login step forces a client ident check before logging in
		/// </summary>
		public bool ForceNoIdentChecking
		{
			get { return _forcenoidentcheck; }
			set { _forcenoidentcheck = value; }
		}

		/// <summary>
		/// Gets or Sets whether to disable the offline mode monitor when a connect attempt fails
		/// </summary>
		public bool DisableOfflineMonitor
		{
			get { return _disableofflinemonitor; }
			set { _disableofflinemonitor = value; }
		}

		/// <summary>
		/// Sets the encryption object to use before login is complete
		/// </summary>
		public IEncryption Encryption
		{
			set { _encryption = value; }
		}

		/// <summary>
		/// Gets or Sets whether the system is operating in offline mode.
		/// Offline modes operates when a connection attempt fails to allow
		/// app software to continue working offline until a connection can
		/// be established
		/// </summary>
		public bool OfflineMode
		{
			get { return _offlinemode; }
			set { _offlinemode = value; }
		}

		/// <summary>
		/// Gets or Sets the rate in bytes per second to apply a throttle
		/// to transfers at
		/// </summary>
		public long ThrottleBytes
		{
			get { return _throttlebytes; }
			set { _throttlebytes = value; }
		}

		/// <summary>
		/// The number of milliseconds to wait after connecting before timing out
		/// a transfer
		/// </summary>
		public int TransferTimeouts
		{
			get { return _transfertimeouts; }
			set { _transfertimeouts = value; }
		}

		/// <summary>
		/// The number of milliseconds to wait for a connection to succeed
		/// before timing out
		/// </summary>
		public int ConnectTimeouts
		{
			get { return _connecttimeouts; }
			set { _connecttimeouts = value; }
		}
		
		/// <summary>
		/// The maximum number of attempts to make when connecting
		/// </summary>
		public int ConnectAttempts
		{
			get { return MAX_ATTEMPTS; }
			set { MAX_ATTEMPTS = value; }
		}

		/// <summary>
		/// The id of any additional socket opened the last call, used
		/// to resume transmissions
		/// </summary>
		public string StreamId
		{
			get { return _streamid; }
		}

		#endregion
		
		#region Public methods

		/// <summary>
		/// Starts the connection monitor if not already running.
		/// Returns true if the monitor was started by this call, it is possible
		/// for these calls to be made when already running
		/// </summary>
		/// <returns></returns>
		public bool EnsureOnline()
		{
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.EnsureOnline");

			if (!_offlinemode)
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.EnsureOnline not marked as offline");
				return false;
			}

			if (_offlinemode && _monitorThread != null && _monitorThread.IsAlive)
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.EnsureOnline offline but monitor already running");
				return false;
			}
			
			if (_disableofflinemonitor)
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.EnsureOnline force online without starting the monitor");
				_offlinemode = false;
			}
			else
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.EnsureOnline starting connection monitor");
				StartConnectionMonitor();
			}
			return true;
		}

		/// <summary>
		/// Changes the timeout settings at runtime
		/// </summary>
		/// <param name="timeout">The new timeout in milliseconds</param>
		public void ResetTimeouts(int timeout)
		{
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.ResetTimeouts");
			_clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, timeout);
			_clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, timeout);
			_currentTransferTimeouts = timeout;
		}
		
		/// <summary>
		/// Sets a override for login. This isn't very most applications should
		/// specify the login details in the communication object as this override
		/// applies at the client level, maintained this this object
		/// </summary>
		/// <param name="details"></param>
		public void SetLoginOverride(LoginDetails details)
		{
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.SetLoginOverride");
			_loginoverride = details;
		}

		/// <summary>
		/// Overrides the server to contact, normally this is only used to change the
		/// application server
		/// </summary>
		/// <param name="server"></param>
		/// <param name="port"></param>
		public void SetServer(string server, int? port)
		{
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.SetServer");
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, string.Format("Setting server to {0}:{1}", server, port));

			_hostNameOrIPAddress = server;
			if (port.HasValue)
			{
				if(port.Value == GARDALIAPORT && _connectionMode == ConnectionMode.SSLEncryption)
				{
					_port = SSLPORT;
				}
				else if(port.Value == SSLPORT && _connectionMode == ConnectionMode.GardaliaEncryption)
				{
					_port = SSLPORT;
					_connectionMode = ConnectionMode.SSLEncryption;
				}
				else
				{
					_port = port.Value;
				}
			}
			else
			{
				_port = _connectionMode == ConnectionMode.SSLEncryption ? SSLPORT : GARDALIAPORT;
			}
			_offlinemode = false;
		}

		/// <summary>
		/// Sends a message to the app server
		/// </summary>
		/// <param name="commobject"></param>
		public void Send(ICommunicationObject commobject)
		{
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.Send");

			lock (_syncRoot)
			{
				if (_refreshrequired || (_sslModeRetry > DateTime.MinValue && DateTime.Now >= _sslModeRetry))
				{
					if (_secureSocket != null)
					{
						_secureSocket.Close();
					}
					else if (_clientSocket != null)
					{
						_clientSocket.Close();
					}
					if (_sslModeRetry > DateTime.MinValue && _connectionMode == ConnectionMode.GardaliaEncryption)
					{
						_connectionMode = ConnectionMode.SSLEncryption;
						_port = _port == GARDALIAPORT ? SSLPORT : _port;
					}
					_sslModeRetry = DateTime.MinValue;
					_refreshrequired = false;
				}

				SetupSocket(true);

				try
				{
					Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.Send Attaching Events");
					commobject.OnGetAdditionalData += QuickSend;
					commobject.OnSendAdditionalData += GetStream;
					commobject.OnCloseDataPort += CloseDataPorts;
					commobject.OnGetInitVector += GetInitVector;
					commobject.OnGetPassPhrase += GetPassPhrase;
					commobject.OnResetTimeout += ResetTimeouts;
					commobject.OnUpdateConnection += UpdateConnection;

					PrepareSession();

					Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.Send Sendinging message");
					var data = Encrypt(commobject.Message);
					if (_secureSocket != null)
					{
						_secureSocket.Write(data, 0, data.Length);
					}
					else
					{
						if (_clientSocket.Send(data, 0, data.Length, SocketFlags.None) != data.Length)
						{
							return;
						}
					}

					using (var s = new MemoryStream())
					{
						byte[] buffer = new byte[BUFFER_SIZE];
						int expectedsize = -1;
						int steps = 0;
						while (true)
						{
							int received = 0;
							try
							{
								var state = new SendState();
								state.Socket = _clientSocket;
								state.SecureSocket = _secureSocket;

								IAsyncResult readresult = null;
								if (_secureSocket != null)
								{
									readresult = _secureSocket.BeginRead(buffer, 0, buffer.Length, ReceiveCallback, state);
								}
								else
								{
									readresult = _clientSocket.BeginReceive(buffer, 0, buffer.Length,
																				SocketFlags.None, ReceiveCallback,
																				state);
								}

								if (_currentTransferTimeouts > 0)
								{
									if (!state.Event.Wait(_currentTransferTimeouts))
									{
										throw new SocketException(10060);
									}
								}
								else
								{
									state.Event.Wait();
								}

								if (state.Error != null)
								{
									throw state.Error;
								}

								received = state.Received;
							}
							catch (SocketException ex)
							{
								Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceError, "Error during SocketClient.Send\r\n" + ex);
								throw;
							}

							if (received == 0)
							{
								Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.Send Terminating connection as no data received");
								TerminateConnection(commobject);
								return;
							}

							s.Write(buffer, 0, received);

							if (received >= 4 && expectedsize == -1)
							{
								expectedsize =
									BitConverter.ToInt32(buffer, 0);
							}
							if (s.Length == expectedsize)
							{
								expectedsize = -1;
								Message response;
								if (ProcessResponse(s.ToArray(), commobject, out response))
								{
									break;
								}
								data = Encrypt(response);
								s.SetLength(0);
								if (++steps >= MAXIMUM_STEPS)
								{
									throw new MaximumStepsReachedException();
								}
								if (_secureSocket != null)
								{
									_secureSocket.Write(data, 0, data.Length);
								}
								else
								{
									if (_clientSocket.Send(data, 0, data.Length, SocketFlags.None) != data.Length)
									{
										throw new TransmissionFailedException();
									}
								}
							}
							else if (s.Length > expectedsize)
							{
								throw new TransmissionAbortedException();
							}
						}
					}
				}
				catch (TransmissionAbortedException)
				{
					Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceWarning, "SocketClient.Send Terminating connection due to TransmissionAbortedException");
					commobject.TransmissionFail(FailureReason.CommsError, String.Empty);
					TerminateConnection(commobject);
				}
				catch (MaximumStepsReachedException)
				{
					Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceWarning, "SocketClient.Send Terminating connection due to MaximumStepsReachedException");
					commobject.TransmissionFail(FailureReason.MaximumStepsReached, String.Empty);
					TerminateConnection(commobject);
				}
				catch (IOException)
				{
					Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceWarning, "SocketClient.Send Terminating connection due to IOException");
					try
					{
						if (_secureSocket != null)
						{
							_secureSocket.Close();
							_secureSocket = null;
						}
					}
					catch
					{
					}
					throw;
				}
				catch (SocketException)
				{
					Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceWarning, "SocketClient.Send Terminating connection due to SocketException");
					if (_clientSocket != null && _clientSocket.Connected)
					{
						_clientSocket.Close();
						_clientSocket.Dispose();
					}
					_clientSocket = null;

					throw;
				}
				catch (OfflineException)
				{
					Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceWarning, "SocketClient.Send Terminating connection due to OfflineException");
					throw;
				}
				catch (Exception ex)
				{
					Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceError, "SocketClient.Send unexpected error\r\n" + ex);
					throw;
				}
				finally
				{
					if (OnConversationComplete != null)
					{
						OnConversationComplete(commobject);
					}

					Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.Send Detatching Events");
					commobject.OnGetAdditionalData -= QuickSend;
					commobject.OnSendAdditionalData -= GetStream;
					commobject.OnCloseDataPort -= CloseDataPorts;
					commobject.OnGetInitVector -= GetInitVector;
					commobject.OnGetPassPhrase -= GetPassPhrase;
					commobject.OnResetTimeout -= ResetTimeouts;
					commobject.OnUpdateConnection -= UpdateConnection;
				}
			}
		}

		/// <summary>
		/// Re-creates the socket used if a new socket is required
		/// </summary>
		public void RefreshClient()
		{
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.RefreshClient");

			if (_clientSocket == null) return;
			if (_secureSocket != null)
			{
				_secureSocket.Close();
				_secureSocket = null;
			}
			else
			{
				_clientSocket.Close();
				_clientSocket.Dispose();
				_clientSocket = null;
			}

			try
			{
				_clientSocket = ConnectSocket();
				_secureSocket = null;
			}
			catch
			{
			}
		}

		/// <summary>
		/// Closes & resets any data sockets that have been opened
		/// </summary>
		public void CloseDataPorts()
		{
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.CloseDataPorts");

			if (_datasockets == null) return;
			try
			{
				foreach (Socket socket in _datasockets)
				{
					try
					{
						if (socket.Connected)
						{
							socket.Shutdown(SocketShutdown.Both);
							socket.Close();
						}
						socket.Dispose();
					}
					catch
					{
					}
				}

				if (_transfertimeout)
				{
					_clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout,
														_transfertimeouts);
					_clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout,
														_transfertimeouts);
					_currentTransferTimeouts = _transfertimeouts;
				}
			}
			catch
			{
			}
			finally
			{
				_datasockets = null;
			}
		}

		#endregion

		#region Attached methods
		
		/// <summary>
		/// Returns the pass phrase if set
		/// </summary>
		/// <returns></returns>
		private string GetPassPhrase()
		{
			return _passphrase;
		}

		/// <summary>
		/// Returns the init vector for encryption if set
		/// </summary>
		/// <returns></returns>
		private byte[] GetInitVector()
		{
			return _iv;
		}

		#endregion

		#region Other methods

		/// <summary>
		/// Forceably closes the socket and stops all background monitoring
		/// </summary>
		public void Close()
		{
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.Close");

			try
			{
				if (_secureSocket != null)
				{
					_secureSocket.Close();
					_secureSocket = null;
				}
				else if (_clientSocket != null && _clientSocket.Connected)
				{
					
					_clientSocket.Close();
					_clientSocket.Dispose();
					_clientSocket = null;
				}
			}
			catch
			{
			}

			_running = false;
		}

		/// <summary>
		/// Fires when the connection string is updated
		/// </summary>
		/// <param name="ipAddress"></param>
		/// <param name="port"></param>
		private void UpdateConnection(string ipAddress, int? port)
		{
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.UpdateConnection");

			SetServer(ipAddress, port);
			RefreshClient();
			if (_clientSocket == null || !_clientSocket.Connected) return;
			_connectionattempts = 0;
			_passphrase = null;
			_iv = null;
			_features = null;
			PrepareSession();
		}

		/// <summary>
		/// Enables TCP keep-alive on the socket
		/// </summary>
		/// <param name="socket"></param>
		/// <param name="keepaliveTime"></param>
		/// <param name="keepaliveInterval"></param>
		private void SetTcpKeepAlive(Socket socket, uint keepaliveTime, uint keepaliveInterval)
		{
			if (Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX)
				return;

			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.SetTcpKeepAlive");

			uint dummy = 0;//lenth = 4
			byte[] inOptionValues = new byte[System.Runtime.InteropServices.Marshal.SizeOf(dummy) * 3];
			BitConverter.GetBytes((uint)1).CopyTo(inOptionValues, 0);
			BitConverter.GetBytes(keepaliveTime).CopyTo(inOptionValues, System.Runtime.InteropServices.Marshal.SizeOf(dummy));
			BitConverter.GetBytes(keepaliveInterval).CopyTo(inOptionValues, System.Runtime.InteropServices.Marshal.SizeOf(dummy) * 2);

			// of course there are other ways to marshal up this byte array, this is just one way
			// call WSAIoctl via IOControl
			int result = socket.IOControl(
					IOControlCode.KeepAliveValues,
					inOptionValues,
					null
				);
		}

		/// <summary>
		/// Sets up the socket ready for use
		/// </summary>
		private void SetupSocket(bool startMonitor)
		{
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.SetupSocket");

			string failurereason = "";

			if (_clientSocket == null || !_clientSocket.Connected)
			{
				while (_connectionattempts < MAX_ATTEMPTS)
				{
					try
					{
						_clientSocket = ConnectSocket();
						_secureSocket = null;
						if (_clientSocket != null && _clientSocket.Connected)
						{
							break;
						}
						throw new Exception("Socket not connected");
					}
					catch (SocketException ex)
					{
						Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceError,
						                  "SocketClient.SetupSocket exception during socket connect\r\n" + ex);
						failurereason = "Socket error: " + ex.ErrorCode;
						if (ex.ErrorCode != 10061 /* Connection Refused */&& ex.ErrorCode != 10060 /*Operation Timed Out*/)
						{
							if (_clientSocket != null)
							{
								_clientSocket.Close();
								_clientSocket.Dispose();
							}
							_clientSocket = null;
						}
						
						_connectionattempts++;

						if (_connectionattempts == MAX_ATTEMPTS && _connectionMode == ConnectionMode.SSLEncryption && _port == SSLPORT)
						{
							_connectionattempts = 0;
							_connectionMode = ConnectionMode.GardaliaEncryption;
							_port = GARDALIAPORT;
							_sslModeRetry = DateTime.Now.AddHours(1);
						}

						Thread.Sleep(1000);
					}
					catch (Exception ex)
					{
						Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceError,
						                  "SocketClient.SetupSocket exception during socket connect\r\n" + ex);
						failurereason = "Last exception: " + ex;
						if (_clientSocket != null)
						{
							_clientSocket.Close();
							_clientSocket.Dispose();
						}
						_connectionattempts++;

						Thread.Sleep(1000);
					}
				}

				if (_clientSocket == null || !_clientSocket.Connected)
				{
					Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceWarning, "SocketClient.SetupSocket failed to connect socket, preparing offline monitor");

					_connectionattempts = 0;
					_iv = null;
					_passphrase = null;
					_features = null;
					if (!_offlinemode)
					{
						_offlinemode = true;
						if (OnEnteringOfflineMode != null)
						{
							OnEnteringOfflineMode();
						}

						if (!_disableofflinemonitor && startMonitor)
						{
							StartConnectionMonitor();
						}
					}
					throw new OfflineException(failurereason);
				}

				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.SetupSocket connected successfully");

				_connectionattempts = 0;
				_passphrase = null;
				_iv = null;
				_features = null;

				//Force an encryption reset
				if (_offlinemode)
				{
					_offlinemode = false;
					if (OnEnteringOnlineMode != null)
					{
						OnEnteringOnlineMode();
					}
				}
			}
		}

		/// <summary>
		/// Prepares the socket ready for transmission
		/// </summary>
		/// <exception cref="AuthenticationException"></exception>
		private void PrepareSession()
		{
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.PrepareSession");
			if (_transfertimeout)
			{
				_clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout,
													_transfertimeouts);
				_clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout,
													_transfertimeouts);
				_currentTransferTimeouts = _transfertimeouts;
			}

			_clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, 1);
			if (_encryption != null && (_iv == null || _passphrase == null))
			{
				if (_connectionMode == ConnectionMode.GardaliaEncryption)
				{
					Handshake();
				}
			}

			if (_connectionMode == ConnectionMode.SSLEncryption && _secureSocket == null)
			{
				HandleWebProxy(_clientSocket, ResolveServerAddress(_hostNameOrIPAddress).ToString());

				_secureSocket = _systemTools.GetSslConnection(_clientSocket, "Gardalia Internet Limited");

				_secureSocket.Write(new byte[] { 1 }, 0, 1);
			}

			if (_features == null)
			{
				SetAdditionalFeatures();
			}
		}

		private void HandleWebProxy(Socket socket, string endpoint)
		{
			var sb = new StringBuilder();
			sb.Append(String.Format("CONNECT {0}:443 HTTP/1.1\n",endpoint));
			if (_proxyType == global::ProxyType.WEB && !String.IsNullOrEmpty(_proxyUsername) && !String.IsNullOrEmpty(_proxyPassword))
			{
				var authbytes = Encoding.UTF8.GetBytes(_proxyUsername + ":" + _proxyPassword);
				sb.AppendFormat("Proxy-Authorization:Basic {0}\n", Convert.ToBase64String(authbytes));
			}
			sb.Append(String.Format("Host: {0}\n", endpoint));
			sb.Append("Connection: keep-alive\n\n");

			var prologue = Encoding.ASCII.GetBytes(sb.ToString());

			socket.Send(prologue);

			var buffer = new byte[500];
			var received = socket.Receive(buffer);
			var data = Encoding.ASCII.GetString(buffer);

			if (data.IndexOf("200") < 0)
			{
				throw new SocketException();
			}
		}

		/// <summary>
		/// Returns a connected socket
		/// </summary>
		/// <returns></returns>
		/// <exception cref="SocketException">Thrown when unable to connect to the server</exception>
		private Socket ConnectSocket()
		{
			return ConnectSocket(_hostNameOrIPAddress, _port);
		}

		/// <summary>
		/// Returns a connected socket to a specific address
		/// </summary>
		/// <param name="address"></param>
		/// <param name="port"></param>
		/// <returns></returns>
		/// <exception cref="SocketException">Thrown when unable to connect to the server</exception>
		private Socket ConnectSocket(string address, int port)
		{
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, String.Format("SocketClient.ConnectSocket Connecting to {0}:{1}", address, port));
			Socket socket = null;

			if (_proxyType == ProxyType.SOCKS4 || _proxyType == ProxyType.SOCKS5)
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.ConnectSocket Connecting via proxy " + _proxyServer);
				if (_proxyType == ProxyType.SOCKS4)
				{
					socket = SocksProxy.ConnectToSocks4Proxy(
						_proxyServer,
						(ushort)_proxyPort,
						ResolveServerAddress(address),
						(ushort)port,
						_proxyUsername,
						"",
						_transfertimeout ? _transfertimeouts : -1,
						_connecttimeout ? _connecttimeouts : -1);
				}
				else if (_proxyType == ProxyType.SOCKS5)
				{
					socket = SocksProxy.ConnectToSocks5Proxy(
						_proxyServer,
						(ushort)_proxyPort,
						ResolveServerAddress(address),
						(ushort)port,
						_proxyUsername,
						_proxyPassword,
						_transfertimeout ? _transfertimeouts : -1,
						_connecttimeout ? _connecttimeouts : -1);
				}
				else
				{
					socket = null;
				}
			}
			else
			{
				socket = new Socket(SocketType.Stream, ProtocolType.IP);
				if (_transfertimeout)
				{
					socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, _transfertimeouts);
					socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, _transfertimeouts);
					_currentTransferTimeouts = _transfertimeouts;
				}

				SetTcpKeepAlive(socket, 30000, 30000);

				IPEndPoint ep = null;
				if (_connectionMode == ConnectionMode.SSLEncryption && _proxyType == global::ProxyType.WEB)
				{
					ep = new IPEndPoint(ResolveServerAddress(_proxyServer), _proxyPort);
				}
				else
				{
					ep = new IPEndPoint(ResolveServerAddress(address), port);
				}

				socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
				if (_connecttimeout)
				{
					Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.ConnectSocket Performing async connect");
					var result = socket.BeginConnect(ep, SocketConnected, socket);
					result.AsyncWaitHandle.WaitOne(_connecttimeouts, false);
				}
				else
				{
					Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.ConnectSocket Performing sync connect");
					try
					{
						socket.Connect(ep);
					}
					catch
					{
						socket.Close();
						throw;
					}
				}
			}

			_systemTools.SetNoSigPipe(socket);

			return socket;
		}

		/// <summary>
		/// Attempts to resolve a hostname or ip address
		/// </summary>
		/// <param name="hostNameOrIPAddress"></param>
		/// <returns></returns>
		public static IPAddress ResolveServerAddress(string hostNameOrIPAddress)
		{
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, String.Format("SocketClient.ResolveServerAddress for {0}",hostNameOrIPAddress));

			if (String.IsNullOrEmpty(hostNameOrIPAddress)) {return IPAddress.Parse(DefaultAppServerIPAddress);}
			
			IPAddress parsed;
			if (IPAddress.TryParse(hostNameOrIPAddress, out parsed)) {return parsed;}
			
			try
			{
				var he = Dns.GetHostEntry(hostNameOrIPAddress);
				if (he.AddressList.Length > 0)
				{
					Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, String.Format("SocketClient.ResolveServerAddress {0}", he.AddressList[0]));
					return he.AddressList[0];
				}
			}
			catch (SocketException)
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceWarning, String.Format("SocketClient.ResolveServerAddress returning default {0}", DefaultAppServerIPAddress));
				return IPAddress.Parse(DefaultAppServerIPAddress);
			}
			catch (ArgumentOutOfRangeException)
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceWarning, String.Format("SocketClient.ResolveServerAddress returning default {0}", DefaultAppServerIPAddress));
				return IPAddress.Parse(DefaultAppServerIPAddress);
			}
			catch (ArgumentException)
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceWarning, String.Format("SocketClient.ResolveServerAddress returning default {0}", DefaultAppServerIPAddress));
				return IPAddress.Parse(DefaultAppServerIPAddress);
			}

			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceWarning, String.Format("SocketClient.ResolveServerAddress returning default {0}", DefaultAppServerIPAddress));
			return IPAddress.Parse(DefaultAppServerIPAddress);
		}

		/// <summary>
		/// Callback for an established socket connection
		/// </summary>
		/// <param name="result"></param>
		private void SocketConnected(IAsyncResult result)
		{
			try
			{
				var socket = (Socket)result.AsyncState;
				socket.EndConnect(result);
			}
			catch (Exception ex)
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceWarning,
				                  "SocketClient.SocketConnected error during EndConnect\r\n" + ex);
			}
		}

		/// <summary>
		/// Starts the connection monitor in the background
		/// </summary>
		private void StartConnectionMonitor()
		{
			if (_monitorThread != null && _monitorThread.IsAlive) return;

			_running = true;
			ThreadStart ts = ConnectionMonitorProc;
			_monitorThread = new Thread(ts)
												{
													IsBackground = true,
													Priority = ThreadPriority.BelowNormal
												};
			_monitorThread.Start();
		}

		/// <summary>
		/// Connection monitor method
		/// </summary>
		private void ConnectionMonitorProc()
		{
			try
			{
				while ((_clientSocket == null || !_clientSocket.Connected) && _running)
				{
					try
					{
						lock (_syncRoot)
						{
							if (_clientSocket != null && !_clientSocket.Connected)
							{
								_clientSocket.Close();
								_clientSocket = null;
							}
							_clientSocket = ConnectSocket();
							_secureSocket = null;
						}

						if (_clientSocket != null && _clientSocket.Connected)
						{
							_offlinemode = false;
							_reconnectBackoffWaitMillisecs = 5000;
							break;
						}
						Thread.Sleep(_reconnectBackoffWaitMillisecs);
						if (_reconnectBackoffWaitMillisecs < 60000)
						{
							_reconnectBackoffWaitMillisecs += 5000;
						}
					}
					catch (SocketException ex)
					{
						if (ex.ErrorCode != 10061 /* Connection Refused */&& ex.ErrorCode != 10060 /*Operation Timed Out*/)
						{
							lock (_syncRoot)
							{
								if (_clientSocket != null)
								{
									_clientSocket.Close();
									_clientSocket.Dispose();
									_clientSocket = null;
								}
							}
						}
						Thread.Sleep(_reconnectBackoffWaitMillisecs);
						if (_reconnectBackoffWaitMillisecs < 60000)
						{
							_reconnectBackoffWaitMillisecs += 5000;
						}
					}
					catch
					{
						lock (_syncRoot)
						{
							if (_clientSocket != null)
							{
								_clientSocket.Close();
								_clientSocket.Dispose();
								_clientSocket = null;
							}
						}
						Thread.Sleep(_reconnectBackoffWaitMillisecs);
						if (_reconnectBackoffWaitMillisecs < 60000)
						{
							_reconnectBackoffWaitMillisecs += 5000;
						}
					}
				}

				if (!_offlinemode)
				{
					_monitorThread = null;
					if (OnEnteringOnlineMode != null)
					{
						OnEnteringOnlineMode();
					}
				}
			}
			catch
			{
			}
		}
		/// <summary>
		/// Processes responses from the app server
		/// </summary>
		/// <param name="buffer"></param>
		/// <param name="commobject"></param>
		/// <param name="response"></param>
		/// <returns></returns>
		private bool ProcessResponse(byte[] buffer, ICommunicationObject commobject, out Message response)
		{
			response = null;
			var decrypted = Decrypt(buffer);

			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.ProcessResponse Received code " + decrypted.Code);
			if (decrypted.Code == MessageCode.ConnectionModeNotSupported)
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.ProcessResponse Switching protocol");
				if (_connectionMode == ConnectionMode.SSLEncryption)
				{
					_connectionMode = ConnectionMode.GardaliaEncryption;
					_port = GARDALIAPORT;
					_sslModeRetry = DateTime.Now.AddHours(1);
				}
				else
				{
					_connectionMode = ConnectionMode.SSLEncryption;
					_port = SSLPORT;
				}
				if (_secureSocket != null)
				{
					_secureSocket.Close();
				}
				else if (_clientSocket != null)
				{
					_clientSocket.Close();
				}

				SetupSocket(true);
				PrepareSession();

				response = commobject.Message;
				return false;
			}
			if (decrypted.Code == MessageCode.LoginRequired)
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.ProcessResponse Getting login details");
				LoginDetails details;
				if (_loginoverride == null)
				{
					OnAuthenticationRequired(out details);
				}
				else
				{
					details = _loginoverride;
				}
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.ProcessResponse Performing login");
				Login(commobject, details);
				response = commobject.Message;
				return false;
			}
			if (decrypted.Code == MessageCode.Disconnect)
			{
				TerminateConnection(commobject);
				return true;
			}
			if (decrypted.Code > (MessageCode) 9999 && decrypted.Code != (MessageCode) 9999999)
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.ProcessResponse Performing ControlCommand");
				if (OnControlCommand != null)
				{
					OnControlCommand(decrypted);
				}
				response = commobject.Message;
				return false;
			}

			if(commobject.TransmissionComplete(decrypted))
			{
				return true;
			}

			response = commobject.Message;
			return false;
		}

		/// <summary>
		/// Performs a client handshake to retrieve the pass phrase and init vector
		/// used to encrypt communications
		/// </summary>
		private void Handshake()
		{
			if (_connectionMode == ConnectionMode.SSLEncryption)
			{
				return;
			}
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.Handshake Creating Handshake object");
			using (var handshake = new Handshake())
			{
				try
				{
					var message = new Message(MessageCode.Handshake,
					                          new ITransmittable[] {
					                                               	handshake
					                                               });
					Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.Handshake Sending Handshake object");
					var data = message.Pack();
					_clientSocket.Send(data, 0, data.Length, SocketFlags.None);
					var buffer = new byte[BUFFER_SIZE];
					var received = 0;
					if ((received = _clientSocket.Receive(buffer, 0, buffer.Length, SocketFlags.None)) == 0)
					{
						throw new HandshakeException();
					}

					using (var sr = new MemoryStream(buffer, 0, received))
					{
						message = new Message(sr.ToArray());
					}
					Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.Handshake response " + message.Code);
					if (message.Code != MessageCode.Handshake)
					{
						throw new HandshakeException();
					}
					Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.Handshake setting private key");
					var key = new KeyExchange(handshake.Decrypt(message.Data[0]));

					_iv = key.InitVector;
					_passphrase = key.PassPhrase;
				}
				catch (Exception ex)
				{
					Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceError,
					                  "Error during SocketClient.Handshake\r\n" + ex);
					throw;
				}
			}
		}

		/// <summary>
		/// Enables additional features on the client session
		/// </summary>
		private void SetAdditionalFeatures()
		{
			try
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.Handshake sending additional features");

				_features = new AdditionalFeatures();
				var features = new AdditionalFeatures(false, _encryptTransfers);
				var buffer = new byte[BUFFER_SIZE];
				var received = 0;

				var message = new Message(MessageCode.SetAdditionalFeatures,
				                          new ITransmittable[]
				                          	{
				                          		features
				                          	});
				var data = Encrypt(message);
				if (_secureSocket != null)
				{
					_secureSocket.Write(data, 0, data.Length);
				}
				else
				{
					_clientSocket.Send(data, 0, data.Length, SocketFlags.None);
				}
				if (_secureSocket != null)
				{
					received = _secureSocket.Read(buffer, 0, buffer.Length);
				}
				else
				{
					received = _clientSocket.Receive(buffer, 0, buffer.Length, SocketFlags.None);
				}
				if (received == 0)
				{
					//legacy server
					return;
				}

				using (var sr = new MemoryStream(buffer, 0, received))
				{
					message = Decrypt(sr.ToArray());
				}
				if (message.Code == MessageCode.AdditionalFeatures)
				{
					Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.Handshake setting additional features");
					_features = new AdditionalFeatures(message.Data[0]);
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceError,
				                  "Error during SocketClient.SetAdditionalFeatures\r\n" + ex);
				throw;
			}
		}

		/// <summary>
		/// Performs a login process at the app server
		/// </summary>
		/// <param name="checkIdent"></param>
		/// <returns></returns>
		private bool PerformLogin(bool checkIdent)
		{
			LoginDetails details;
			if (_loginoverride == null)
			{
				OnAuthenticationRequired(out details);
			}
			else
			{
				details = _loginoverride;
			}
			var message = !checkIdent || _forcenoidentcheck ? new Message(MessageCode.LoginNoIdent, new ITransmittable[] { details }) : new Message(MessageCode.Login, new ITransmittable[] { details });

			//Ensure we have encryption to work with
			if (_encryption != null && (_iv == null || _passphrase == null))
			{
				if (_connectionMode == ConnectionMode.GardaliaEncryption)
				{
					Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceWarning, "SocketClient.PerformLogin failing as encryption not set");
					throw new AuthenticationException("Authentication failed");
				}
			}

			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.Login sending login details");
			var data = Encrypt(message);
			if (_secureSocket != null)
			{
				_secureSocket.Write(data, 0, data.Length);
			}
			else
			{
				_clientSocket.Send(data, 0, data.Length, SocketFlags.None);
			}
			var response = new byte[BUFFER_SIZE];

			int received = 0;
			if (_secureSocket != null)
			{
				received = _secureSocket.Read(response, 0, response.Length);
			}
			else
			{
				received = _clientSocket.Receive(response, 0, response.Length, SocketFlags.None);
			}
			if (received == 0)
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceWarning, "SocketClient.Login failing as not data received");
				throw new AuthenticationException("Authentication failed");
			}

			Message msg;
			using (var sr = new MemoryStream(response, 0, received))
			{
				msg = Decrypt(sr.ToArray());
			}
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.Login received code " + msg.Code);
			if (msg.Code == MessageCode.LoginFail || msg.Code == MessageCode.InvalidClientIdent ||
				msg.Code == MessageCode.InvalidAccount)
			{
				return false;
			}
			if (msg.Code != MessageCode.LoginSuccess)
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.Login unexpected response");
				throw new TransmissionFailedException();
			}

			return true;
		}

		/// <summary>
		/// Performs a login process
		/// </summary>
		/// <param name="commobject"></param>
		/// <param name="details"></param>
		private void Login(ICommunicationObject commobject, LoginDetails details)
		{
			var message = commobject.Message.Code == MessageCode.GetNewClientIdent ||
						commobject.Message.Code == MessageCode.ReassignClient || _forcenoidentcheck
							  ? new Message(MessageCode.LoginNoIdent, new ITransmittable[] { details })
							  : new Message(MessageCode.Login, new ITransmittable[] { details });

			//Ensure we have encryption to work with
			if (_encryption != null && (_iv == null || _passphrase == null))
			{
				if (_connectionMode == ConnectionMode.GardaliaEncryption)
				{
					Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceWarning, "SocketClient.Login failing as encryption not set");
					throw new AuthenticationException("Authentication failed");
				}
			}

			var response = new byte[BUFFER_SIZE];

			int received = 0;

			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.Login sending login details");
			var data = Encrypt(message);
			if (_secureSocket != null)
			{
				_secureSocket.Write(data, 0, data.Length);
			}
			else
			{
				_clientSocket.Send(data, 0, data.Length, SocketFlags.None);
			}

			if (_secureSocket != null)
			{
				received = _secureSocket.Read(response, 0, response.Length);
			}
			else
			{
				received = _clientSocket.Receive(response, 0, response.Length, SocketFlags.None);
			}

			if (received == 0)
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceWarning, "SocketClient.Login failing as not data received");
				throw new AuthenticationException("Authentication failed");
			}

			Message msg;
			using (var sr = new MemoryStream(response, 0, received))
			{
				msg = Decrypt(sr.ToArray());
			}
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.Login received code " + msg.Code);
			if (msg.Code == MessageCode.LoginFail || msg.Code == MessageCode.InvalidClientIdent ||
				msg.Code == MessageCode.InvalidAccount)
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.Login processing failed authentication");
				if (OnAuthenticationFail != null)
				{
					OnAuthenticationFail(msg);
				}
				commobject.TransmissionFail(FailureReason.LoginFail, String.Empty);
				TerminateConnection(null);
				throw new AuthenticationException("Authentication failed");
			}
			if (msg.Code != MessageCode.LoginSuccess)
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.Login unexpected response");
				throw new TransmissionFailedException();
			}

			if(OnAuthenticationComplete != null)
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.Login processing authentication complete");
				OnAuthenticationComplete(SendUnsafe);
			}
		}

		/// <summary>
		/// Encrypts a message
		/// </summary>
		/// <param name="message"></param>
		/// <returns></returns>
		private byte[] Encrypt(Message message)
		{
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.Encrypt");
			return _encryption == null || _iv == null || _passphrase == null
					? message.Pack(_features)
					: _encryption.Encrypt(message.Pack(_features), _passphrase, _iv);
		}

		/// <summary>
		/// Decrypts a message
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		private Message Decrypt(byte[] data)
		{
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.Decrypt");
			return _encryption == null || _iv == null || _passphrase == null
					? new Message(data, _features)
					: new Message(_encryption.Decrypt(data, _passphrase, _iv), _features);
		}

		/// <summary>
		/// Kills the connection
		/// </summary>
		private void TerminateConnection(ICommunicationObject commobject)
		{
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.TerminateConnection");
			try
			{
				if (commobject != null) commobject.TransmissionFail(FailureReason.ConnectionTerminated, String.Empty);
				//Signal close to app server
				var message = new Message(MessageCode.Disconnect);
				var data = Encrypt(message);
				if (_secureSocket != null)
				{
					_secureSocket.Write(data, 0, data.Length);
					_secureSocket.Close();
				}
				else
				{
					_clientSocket.Send(data);
					_clientSocket.Close();
				}
			}
			catch (SocketException)
			{
			}
			finally
			{
				_clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
			}
		}

		/// <summary>
		/// Sends a message ignoring the defined timeout. This is used for authentication
		/// purposes
		/// </summary>
		/// <param name="msg"></param>
		/// <returns></returns>
		/// <exception cref="IOException">An error occured communicating with the app server</exception>
		/// <exception cref="TransmissionAbortedException"></exception>
		private Message SendUnsafe(Message msg)
		{
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.SendUnsafe");
			try
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.SendUnsafe sending message");
				var data = Encrypt(msg);
				if (_secureSocket != null)
				{
					_secureSocket.Write(data, 0, data.Length);
				}
				else
				{
					if (_clientSocket.Send(data, 0, data.Length, SocketFlags.None) != data.Length)
					{
						return null;
					}
				}

				var buffer = new byte[BUFFER_SIZE];
				var sr = new MemoryStream();
				Message result = null;
				int expectedsize = -1;
				while (true)
				{
					Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.SendUnsafe receiving message");
					var state = new SendState();
					state.SecureSocket = _secureSocket;
					state.Socket = _clientSocket;
					if (_secureSocket != null)
					{
						_secureSocket.BeginRead(buffer, 0, buffer.Length, ReceiveCallback, state);
					}
					else
					{
						_clientSocket.BeginReceive(buffer, 0, buffer.Length, SocketFlags.None, ReceiveCallback, state);
					}

					if (_currentTransferTimeouts > 0)
					{
						if (!state.Event.Wait(_currentTransferTimeouts))
						{
							throw new SocketException(10060);
						}
					}
					else
					{
						state.Event.Wait();
					}

					if (state.Error != null)
					{
						throw state.Error;
					}

					int received = state.Received;
					if (received == 0)
					{
						throw new TransmissionAbortedException();
					}
					sr.Write(buffer, 0, received);

					if (received >= 4 && expectedsize == -1)
					{
						expectedsize =
							BitConverter.ToInt32(buffer, 0);
					}
					if (sr.Length == expectedsize)
					{
						Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.SendUnsafe decrypting response");
						result = Decrypt(sr.ToArray());
						break;
					}
					else if (sr.Length > expectedsize)
					{
						throw new TransmissionAbortedException();
					}
				}

				return result;
			}
			catch (TransmissionAbortedException)
			{
				throw;
			}
			catch (SocketException)
			{
				throw;
			}
		}

		/// <summary>
		/// Peforms a quick send, this tries the existing socket first and if that fails
		/// then resets the socket and re-tries again. This is used to fix problems with
		/// sockets remaining open when an internet connection changes
		/// </summary>
		/// <param name="msg"></param>
		/// <returns></returns>
		private Message QuickSend(Message msg)
		{
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.QuickSend");
			try
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.QuickSend first attempt");
				return SendUnsafe(msg);
			}
			catch (IOException)
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.QuickSend first attempt failed, recreating socket");
				SetupSocket(false);
				PrepareSession();
				if (!PerformLogin(true))
				{
					throw new AuthenticationException("Authentication Failed");
				}

				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.QuickSend second attempt");
				return SendUnsafe(msg);
			}
			catch(SocketException)
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.QuickSend first attempt failed, recreating socket");
				SetupSocket(false);
				PrepareSession();
				if (!PerformLogin(true))
				{
					throw new AuthenticationException("Authentication Failed");
				}

				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.QuickSend second attempt");
				return SendUnsafe(msg);
			}
		}

		/// <summary>
		/// Gets a stream ready to read/write binary data
		/// </summary>
		/// <param name="msg"></param>
		/// <param name="mode"></param>
		/// <returns></returns>
		private ThrottledStreamWrapper[] GetStream(Message msg, ReadMode mode)
		{
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.GetStream");
			ThrottledStreamWrapper[] streams = null;
			CloseDataPorts();
			var data = Encrypt(msg);
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.GetStream sending message");
			if (_secureSocket != null)
			{
				_secureSocket.Write(data, 0, data.Length);
			}
			else
			{
				if (_clientSocket.Send(data, 0, data.Length, SocketFlags.None) != data.Length)
				{
					return null;
				}
			}

			var buffer = new byte[BUFFER_SIZE];
			var sr = new MemoryStream();
			Message result = null;
			int expectedsize = -1;
			var received = 0;
			while (true)
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.GetStream receiving message");
				if (_secureSocket != null)
				{
					received = _secureSocket.Read(buffer, 0, buffer.Length);
				}
				else
				{
					received = _clientSocket.Receive(buffer);
				}

				if (received == 0)
				{
					throw new TransmissionAbortedException();
				}
				sr.Write(buffer, 0, received);
				if (received >= 4 && expectedsize == -1)
				{
					expectedsize =
						BitConverter.ToInt32(buffer, 0);
				}
				if (sr.Length == expectedsize)
				{
					Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.GetStream decrypting message");
					result = Decrypt(sr.ToArray());
					break;
				}
				else if (sr.Length > expectedsize)
				{
					throw new TransmissionAbortedException();
				}
			}

			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.GetStream received code " + msg.Code);
			if (result != null && result.Code == MessageCode.DataConnection)
			{
				streams = new ThrottledStreamWrapper[result.Data.Length];
				_datasockets = new Socket[result.Data.Length];
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.GetStream creating streams");
				for (var i = 0; i < result.Data.Length; i++)
				{
					var details = new ConnectionDetails(result.Data[i]);
					Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, String.Format("SocketClient.GetStream connecting to {0}",
							_useserverip ? (details.IP == String.Empty ? _hostNameOrIPAddress : details.IP) + ":" + details.Port : _hostNameOrIPAddress + ":" + details.Port));
					string ip = _useserverip ? details.IP == String.Empty ? _hostNameOrIPAddress : details.IP : _hostNameOrIPAddress;
					var resip = ResolveServerAddress(ip);
					_datasockets[i] = ConnectSocket(resip.ToString(), details.Port);

					_datasockets[i].SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 60000);
					_datasockets[i].SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 60000);
					var lo = new LingerOption(false, 0);
					_datasockets[i].SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, lo);
					_streamid = details.Identifier;
					if (details.Port == SSLPORT)
					{
						Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.GetStream setting SSL");
						HandleWebProxy(_datasockets[i], resip.ToString());
						var stream = _systemTools.GetSslConnection(_datasockets[i], "Gardalia Internet Limited");
						streams[i] = new ThrottledStreamWrapper(stream, (long)Math.Floor((double)_throttlebytes / (double)_datasockets.Length));
						stream.Write(new byte[] { 2 }, 0, 1);
						var idbuffer = Encoding.ASCII.GetBytes(details.Identifier);
						stream.Write(idbuffer, 0, idbuffer.Length);
					}
					else
					{
						_datasockets[i].Send(Encoding.ASCII.GetBytes(details.Identifier));
						if (_features.EncryptTransfers)
						{
							Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.GetStream setting SSL");
							var stream = _systemTools.GetSslConnection(_datasockets[i], "Gardalia Internet Limited");
							streams[i] = new ThrottledStreamWrapper(stream, (long)Math.Floor((double)_throttlebytes / (double)_datasockets.Length));
						}
						else
						{
							streams[i] = new ThrottledStreamWrapper(new NetworkStream(_datasockets[i], true), (long)Math.Floor((double)_throttlebytes / (double)_datasockets.Length));	
						}
					}
				}
			}
			else
			{
				return null;
			}

			_clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout,
													0);
			_clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout,
												0);
			_currentTransferTimeouts = 0;
			
			return streams;
		}

		/// <summary>
		/// Callback function for receiving binary responses
		/// </summary>
		/// <param name="result"></param>
		private void ReceiveCallback(IAsyncResult result)
		{
			var state = result.AsyncState as SendState;

			try
			{
				if (state.SecureSocket != null)
				{
					state.Received = state.SecureSocket.EndRead(result);
				}
				else
				{
					state.Received = state.Socket.EndReceive(result);	
				}

				state.Event.Set();
			}
			catch (Exception ex)
			{
				try
				{
					state.Error = ex;
					state.Event.Set();
				}
				catch (Exception)
				{
					
				}
			}
		}

		#endregion

		#region Nested Type: SendState

		/// <summary>
		/// Holds state information about an asynchronous send operation
		/// </summary>
		public class SendState
		{
			public Exception Error = null;
			public Socket Socket = null;
			public Stream SecureSocket = null;
			public int Received = 0;
			public ManualResetEventSlim Event = new ManualResetEventSlim(false);
		}

		#endregion

		#region Nested Type: ConnectionMode

		/// <summary>
		/// The method used to encrypt socket communications
		/// </summary>
		public enum ConnectionMode
		{
			GardaliaEncryption,
			SSLEncryption
		}

		#endregion
	}
}
