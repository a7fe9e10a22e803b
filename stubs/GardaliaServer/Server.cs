// Stand-in for the Gardalia backup server: speaks the client's wire protocol on 127.0.0.1, in
// both of its modes - TLS behind an HTTP CONNECT prologue (port 443) and the RSA/AES "Gardalia
// encryption" (port 50234, using the client library's own HandshakeHandler and Encryption) - and
// answers log-in, account verification and client identity from its data file.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Gardalia.Communications;
using Gardalia.Objects;
using Gardalia.Objects.Security;

namespace GardaliaServer
{
	public class Server : IDisposable
	{
		public const int SslPort = 443;
		public const int GardaliaPort = 50234;

		private readonly string _dataPath;
		private readonly ServerData _data;
		private readonly X509Certificate2 _certificate;
		private readonly TcpListener[] _listeners;
		private readonly BackupService _backup;
		private readonly RestoreService _restore;
		private readonly BriefcaseService _briefcase;
		private volatile bool _running = true;

		/// <param name="dataPath">The accounts file; registered clients are written back to it.</param>
		/// <param name="certificatePath">The TLS certificate with its key (PKCS#12, no password).</param>
		public Server(IPAddress address, string dataPath, string certificatePath, int sslPort = SslPort, int gardaliaPort = GardaliaPort)
		{
			_dataPath = dataPath;
			_data = ServerData.Load(dataPath);
			_certificate = X509CertificateLoader.LoadPkcs12FromFile(certificatePath, null);
			_backup = new BackupService(address, gardaliaPort);
			_restore = new RestoreService(address, _certificate, _backup);
			_briefcase = new BriefcaseService(address, _backup);
			_listeners = new[] { new TcpListener(address, sslPort), new TcpListener(address, gardaliaPort) };
			for (int i = 0; i < _listeners.Length; i++)
			{
				TcpListener listener = _listeners[i];
				bool ssl = i == 0;
				// SO_REUSEADDR alone (.NET's ReuseAddress adds SO_REUSEPORT on Linux, which would let a
				// second server share the port): restarts are not held up by old connections.
				listener.Server.SetRawSocketOption(1, 2, BitConverter.GetBytes(1));
				listener.Start();
				new Thread(() => DataListener.Accept(listener, socket => Serve(socket, ssl))) { IsBackground = true }.Start();
			}
		}

		public ServerData Data
		{
			get { return _data; }
		}

		public BackupService Backup
		{
			get { return _backup; }
		}

		public RestoreService Restore
		{
			get { return _restore; }
		}

		public BriefcaseService Briefcase
		{
			get { return _briefcase; }
		}

		public void Dispose()
		{
			_running = false;
			foreach (TcpListener listener in _listeners)
				listener.Stop();
			_backup.Dispose();
			_restore.Dispose();
			_briefcase.Dispose();
		}

		private class Connection
		{
			public AccountRecord Account;
			public string PassPhrase;
			public byte[] InitVector;
		}

		private void Serve(Socket socket, bool ssl)
		{
			var connection = new Connection();
			var encryption = new Encryption();
			try
			{
				Stream stream = new NetworkStream(socket, true);
				if (ssl)
				{
					ReadPrologue(stream);
					byte[] ok = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
					stream.Write(ok, 0, ok.Length);
					var tls = new SslStream(stream, false);
					tls.AuthenticateAsServer(_certificate);
					stream = tls;
					// 1 opens a message channel.
					if (stream.ReadByte() != 1)
						return;
				}

				byte[] frame;
				while (_running && (frame = ReadFrame(stream)) != null)
				{
					Message request = connection.PassPhrase == null
						? new Message(frame)
						: new Message(encryption.Decrypt(frame, connection.PassPhrase, connection.InitVector));
					byte[] reply;
					if (!ssl && connection.PassPhrase == null && request.Code == MessageCode.Handshake)
					{
						byte[] iv;
						string passphrase;
						reply = HandshakeHandler.ProcessHandshake(request, out iv, out passphrase).Pack();
						stream.Write(reply, 0, reply.Length);
						connection.InitVector = iv;
						connection.PassPhrase = passphrase;
						continue;
					}

					Message response = Handle(connection, request);
					if (response == null)
						break;
					reply = response.Pack();
					if (connection.PassPhrase != null)
						reply = encryption.Encrypt(reply, connection.PassPhrase, connection.InitVector);
					stream.Write(reply, 0, reply.Length);
				}
				stream.Dispose();
			}
			catch (Exception e)
			{
				if (_running)
					Console.Error.WriteLine("connection ended: {0}", e.Message);
			}
			finally
			{
				socket.Dispose();
			}
		}

		private static void ReadPrologue(Stream stream)
		{
			var text = new StringBuilder();
			int b;
			while ((b = stream.ReadByte()) >= 0 && text.Length < 4096)
			{
				text.Append((char)b);
				if (text.ToString().EndsWith("\n\n"))
					return;
			}
			throw new IOException("no CONNECT prologue");
		}

		/// <summary>
		/// One frame: its first int32 is its whole length, plain or encrypted alike.
		/// </summary>
		private static byte[] ReadFrame(Stream stream)
		{
			byte[] head = ReadExactly(stream, 4);
			if (head == null)
				return null;
			int length = BitConverter.ToInt32(head, 0);
			if (length < 4 || length > 64 * 1024 * 1024)
				throw new IOException("bad frame length " + length);
			byte[] rest = ReadExactly(stream, length - 4);
			if (rest == null)
				return null;
			return head.Concat(rest).ToArray();
		}

		internal static byte[] ReadExactly(Stream stream, int count)
		{
			var buffer = new byte[count];
			int read = 0;
			while (read < count)
			{
				int n = stream.Read(buffer, read, count - read);
				if (n == 0)
					return null;
				read += n;
			}
			return buffer;
		}

		private Message Handle(Connection connection, Message request)
		{
			switch (request.Code)
			{
				case MessageCode.SetAdditionalFeatures:
					var features = new AdditionalFeatures(request.Data[0]);
					return new Message(MessageCode.AdditionalFeatures, new AdditionalFeatures(false, features.EncryptTransfers));
				case MessageCode.VerifyAccount:
					return LogIn(connection, new LoginDetails(request.Data[0]), true, true);
				case MessageCode.Login:
					return LogIn(connection, new LoginDetails(request.Data[0]), true, false);
				case MessageCode.LoginNoIdent:
					return LogIn(connection, new LoginDetails(request.Data[0]), false, false);
				case MessageCode.Disconnect:
					return null;
			}

			AccountRecord account = connection.Account;
			if (account == null)
				return new Message(MessageCode.LoginRequired);

			switch (request.Code)
			{
				case MessageCode.GetServerDetails:
					return new Message(MessageCode.ServerDetails, new ServerDetails { Id = 1, Name = "stand-in", DBId = "01", IP = "", Online = true });
				case MessageCode.GetAccountSettings:
					return new Message(MessageCode.AccountSettings,
						new AccountSettings
						{
							Domain = account.Domain,
							SupportEmail = account.SupportEmail,
							BackupEnabled = account.BackupEnabled,
							GardaliaEnabled = account.GardaliaEnabled,
							TeamFoldersEnabled = account.TeamFoldersEnabled,
							SharingEnabled = account.SharingEnabled,
						},
						// No brand logo is stored here, so the client uses its own.
						new ThumbnailData(0, new byte[0], "", ""),
						_backup.DeviceCount(account));
				case MessageCode.GetBriefcaseRoot:
					return new Message(MessageCode.GetBriefcaseRoot, new StringWrapper(account.RootId));
				case MessageCode.GetNewClientIdent:
					return NewClient(account, new Client(request.Data[0]));
				case MessageCode.ReassignClient:
					return ReassignClient(account, new Client(request.Data[0]), new Client(request.Data[1]));
				default:
					Message backup = _backup.Handle(account, request);
					if (backup != null)
						return backup;
					Message briefcase = _briefcase.Handle(account, request);
					if (briefcase != null)
						return briefcase;
					Message restore = _restore.Handle(account, request);
					if (restore != null)
						return restore;
					// Billing details and everything this stand-in does not keep.
					return new Message(MessageCode.InvalidRequest);
			}
		}

		/// <summary>
		/// Checks the user name and password; a verification or an ident log-in also checks that
		/// the client ident is one registered on the account.
		/// </summary>
		private Message LogIn(Connection connection, LoginDetails details, bool checkIdent, bool verify)
		{
			lock (_data)
			{
				AccountRecord account = _data.Accounts.FirstOrDefault(a => string.Equals(a.Username, details.Username, StringComparison.OrdinalIgnoreCase));
				if (account == null || account.Password != details.Password)
					return new Message(MessageCode.LoginFail);
				if (account.Status != AccountStatus.Active)
					return new Message(MessageCode.InvalidAccount, ToAccount(account));

				connection.Account = account;
				if (checkIdent && !account.Clients.Any(c => c.UniqueId == details.ClientUniqueId))
				{
					// A verification still passes, telling the client to register.
					if (!verify)
						connection.Account = null;
					return new Message(MessageCode.InvalidClientIdent, ToAccount(account));
				}
				return new Message(MessageCode.LoginSuccess, ToAccount(account));
			}
		}

		private Message NewClient(AccountRecord account, Client client)
		{
			lock (_data)
			{
				if (account.Clients.Count >= account.MaxClients)
					return new Message(MessageCode.TooManyClients, account.Clients.Select(ToClient).ToArray());
				var record = new ClientRecord { UniqueId = Guid.NewGuid().ToString("N"), Label = client.Label, CompIdent = client.CompIdent };
				account.Clients.Add(record);
				_data.Save(_dataPath);
				return new Message(MessageCode.ClientIdent, ToClient(record));
			}
		}

		private Message ReassignClient(AccountRecord account, Client old, Client client)
		{
			lock (_data)
			{
				int index = account.Clients.FindIndex(c => c.UniqueId == old.UniqueId);
				if (index < 0)
					return new Message(MessageCode.InvalidClientIdent);
				var record = new ClientRecord { UniqueId = Guid.NewGuid().ToString("N"), Label = client.Label, CompIdent = client.CompIdent };
				account.Clients[index] = record;
				_data.Save(_dataPath);
				return new Message(MessageCode.ClientIdent, ToClient(record));
			}
		}

		private static Account ToAccount(AccountRecord a)
		{
			return new Account
			{
				Id = a.Id, Username = a.Username, Password = a.Password, FirstName = a.FirstName, LastName = a.LastName,
				SubDomain = a.SubDomain, BrandId = a.BrandId, AutoLogin = a.AutoLogin, Type = a.Type, Status = a.Status,
			};
		}

		private static Client ToClient(ClientRecord c)
		{
			return new Client(c.Label) { UniqueId = c.UniqueId, CompIdent = c.CompIdent };
		}
	}
}
