using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Gardalia.Interfaces;
using Gardalia.Objects;

namespace Gardalia.P2P
{
	public delegate bool P2PMessageHandler(byte[][] data, ref Stream stream, PeerInfo peer);

	/// <summary>
	/// LAN transfers between clients of the same account. Each client takes the first free port of
	/// a small range on the LAN address, UDP for messages and TCP for data streams, and announces
	/// itself to the other ports of the range; a client of the same account that answers is a peer
	/// until it is no longer heard. Every message starts with the sender's PeerInfo.
	/// </summary>
	public class P2PHandler : ILogName
	{
		public const int FIRST_PORT = 26200;
		public const int PORT_COUNT = 8;
		private const int ANNOUNCE_INTERVAL = 2000;
		private const int PEER_TIMEOUT = 10000;

		/// <summary>
		/// The address the clients meet on: this machine.
		/// </summary>
		public static IPAddress LanAddress = IPAddress.Loopback;

		private PeerInfo _self;
		private readonly IFactory _factory;
		private readonly ILogger _logger;
		private readonly object _lock = new object();
		private readonly Dictionary<MessageCode, P2PMessageHandler> _handlers = new Dictionary<MessageCode, P2PMessageHandler>();
		private readonly Dictionary<MessageCode, bool> _keepOpen = new Dictionary<MessageCode, bool>();
		private readonly Dictionary<string, Peer> _peers = new Dictionary<string, Peer>(StringComparer.OrdinalIgnoreCase);
		private Socket _udp;
		private TcpListener _tcp;
		private int _port;

		private class Peer
		{
			public PeerInfo Info;
			public IPEndPoint EndPoint;
			public DateTime LastHeard;
		}

		public P2PHandler(PeerInfo self, IFactory factory, ILogger logger)
		{
			_self = self;
			_factory = factory;
			_logger = logger;
			ExcludedPeers = new ArrayList();
		}

		public event EventHandler OnEnteringOnlineMode;
		public event EventHandler OnEnteringOfflineMode;

		public string LogName
		{
			get { return "P2PHandler"; }
		}

		public bool Running { get; private set; }

		public bool Connected
		{
			get { lock (_lock) return _peers.Count > 0; }
		}

		public PeerInfo[] PeerList
		{
			get { lock (_lock) return _peers.Values.Select(p => p.Info).ToArray(); }
		}

		public ArrayList ExcludedPeers { get; set; }

		public void Start()
		{
			for (int port = FIRST_PORT; port < FIRST_PORT + PORT_COUNT && _udp == null; port++)
			{
				var udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
				var tcp = new TcpListener(LanAddress, port);
				try
				{
					udp.Bind(new IPEndPoint(LanAddress, port));
					tcp.Start();
					_udp = udp;
					_tcp = tcp;
					_port = port;
				}
				catch (SocketException)
				{
					udp.Close();
					tcp.Stop();
				}
			}
			Running = true;
			if (OnEnteringOfflineMode != null)
				OnEnteringOfflineMode(this, EventArgs.Empty);
			if (_udp == null)
			{
				_logger.LogEvent(this, "No free port for LAN transfers");
				return;
			}
			_logger.LogEvent(this, "LAN transfers on port " + _port);
			Socket udpSocket = _udp;
			TcpListener listener = _tcp;
			new Thread(() => ReceiveMessages(udpSocket)) { IsBackground = true, Name = "P2P Messages" }.Start();
			new Thread(() => AcceptStreams(listener)) { IsBackground = true, Name = "P2P Streams" }.Start();
			new Thread(() => Announce(udpSocket)) { IsBackground = true, Name = "P2P Announce" }.Start();
		}

		public void Stop()
		{
			Running = false;
			if (_udp != null)
				_udp.Close();
			if (_tcp != null)
				_tcp.Stop();
			_udp = null;
			_tcp = null;
			bool hadPeers;
			lock (_lock)
			{
				hadPeers = _peers.Count > 0;
				_peers.Clear();
			}
			if (hadPeers && OnEnteringOfflineMode != null)
				OnEnteringOfflineMode(this, EventArgs.Empty);
		}

		public void UpdateDetails(PeerInfo self)
		{
			_self = self;
		}

		public void AddUdpMessageHandler(MessageCode code, P2PMessageHandler handler)
		{
			_handlers[code] = handler;
		}

		public void AddTcpMessageHandler(MessageCode code, P2PMessageHandler handler, bool keepOpen)
		{
			_handlers[code] = handler;
			_keepOpen[code] = keepOpen;
		}

		public void SendMessageToPeer(PeerInfo peer, MessageCode code, params ITransmittable[] data)
		{
			IPEndPoint endPoint = EndPointOf(peer);
			if (endPoint != null)
				SendTo(endPoint, code, data);
		}

		public void SendMessageToAll(MessageCode code, params ITransmittable[] data)
		{
			foreach (PeerInfo peer in PeerList)
				SendMessageToPeer(peer, code, data);
		}

		/// <summary>
		/// Opens a data stream to a peer with a request on it; the caller reads the answer from the
		/// socket. Null when the peer is gone, excluded or cannot be reached.
		/// </summary>
		public Socket RequestDataStream(MessageCode code, PeerInfo peer, params ITransmittable[] data)
		{
			IPEndPoint endPoint = EndPointOf(peer);
			if (endPoint == null)
				return null;
			var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			try
			{
				socket.Connect(endPoint);
				socket.Send(Frame(code, data));
				return socket;
			}
			catch (SocketException e)
			{
				_logger.LogEvent(this, "Data stream to " + endPoint + " failed: " + e.Message);
				socket.Close();
				return null;
			}
		}

		public void ChangePeerEnabledState(string clientIdent, bool excluded)
		{
			if (excluded && !ExcludedPeers.Contains(clientIdent))
				ExcludedPeers.Add(clientIdent);
			else if (!excluded)
				ExcludedPeers.Remove(clientIdent);
		}

		private IPEndPoint EndPointOf(PeerInfo peer)
		{
			if (peer == null || ExcludedPeers.Contains(peer.ClientIdent))
				return null;
			lock (_lock)
			{
				Peer known;
				return _peers.TryGetValue(peer.ClientIdent, out known) ? known.EndPoint : null;
			}
		}

		private byte[] Frame(MessageCode code, ITransmittable[] data)
		{
			var objects = new List<ITransmittable> { _self };
			if (data != null)
				objects.AddRange(data);
			return new Message(code, objects.ToArray()).Pack();
		}

		private void SendTo(IPEndPoint endPoint, MessageCode code, ITransmittable[] data)
		{
			Socket udp = _udp;
			try
			{
				if (udp != null)
					udp.SendTo(Frame(code, data), endPoint);
			}
			catch (SocketException) { }
			catch (ObjectDisposedException) { }
		}

		/// <summary>
		/// The sender of a message, or null when it is this client or another account's.
		/// </summary>
		private PeerInfo Sender(Message message, IPEndPoint from)
		{
			if (message.Data.Length == 0)
				return null;
			var peer = new PeerInfo(message.Data[0]) { IPAddress = from.Address };
			if (string.Compare(peer.ClientIdent, _self.ClientIdent, true) == 0 || string.Compare(peer.Username, _self.Username, true) != 0)
				return null;
			return peer;
		}

		private void Announce(Socket udp)
		{
			while (Running && udp == _udp)
			{
				for (int port = FIRST_PORT; port < FIRST_PORT + PORT_COUNT; port++)
				{
					if (port != _port)
						SendTo(new IPEndPoint(LanAddress, port), MessageCode.PeerAnnounce, null);
				}
				bool lost;
				lock (_lock)
				{
					int before = _peers.Count;
					foreach (string gone in _peers.Where(p => DateTime.Now - p.Value.LastHeard > TimeSpan.FromMilliseconds(PEER_TIMEOUT)).Select(p => p.Key).ToList())
						_peers.Remove(gone);
					lost = before > 0 && _peers.Count == 0;
				}
				if (lost && OnEnteringOfflineMode != null)
					OnEnteringOfflineMode(this, EventArgs.Empty);
				Thread.Sleep(ANNOUNCE_INTERVAL);
			}
		}

		private void ReceiveMessages(Socket udp)
		{
			var buffer = new byte[65536];
			while (Running && udp == _udp)
			{
				EndPoint from = new IPEndPoint(IPAddress.Any, 0);
				Message message;
				try
				{
					int length = udp.ReceiveFrom(buffer, ref from);
					message = new Message(buffer.Take(length).ToArray());
				}
				catch (SocketException)
				{
					continue;
				}
				catch (ObjectDisposedException)
				{
					return;
				}
				catch (Exception e)
				{
					_logger.LogEvent(this, "Bad message: " + e.Message);
					continue;
				}
				PeerInfo peer = Sender(message, (IPEndPoint)from);
				if (peer == null)
					continue;
				if (message.Code == MessageCode.PeerAnnounce)
				{
					Heard(peer, (IPEndPoint)from);
					continue;
				}
				P2PMessageHandler handler;
				if (ExcludedPeers.Contains(peer.ClientIdent) || !_handlers.TryGetValue(message.Code, out handler))
					continue;
				Stream none = null;
				try
				{
					handler(message.Data.Skip(1).ToArray(), ref none, peer);
				}
				catch (Exception e)
				{
					_logger.LogEvent(this, e.ToString());
				}
			}
		}

		private void Heard(PeerInfo info, IPEndPoint endPoint)
		{
			bool first, isNew;
			lock (_lock)
			{
				Peer peer;
				isNew = !_peers.TryGetValue(info.ClientIdent, out peer);
				first = _peers.Count == 0;
				if (isNew)
					_peers[info.ClientIdent] = peer = new Peer();
				peer.Info = info;
				peer.EndPoint = endPoint;
				peer.LastHeard = DateTime.Now;
			}
			if (!isNew)
				return;
			_logger.LogEvent(this, "Peer " + info.Label + " (" + info.ClientIdent + ") at " + endPoint);
			SendTo(endPoint, MessageCode.PeerAnnounce, null);
			if (first && OnEnteringOnlineMode != null)
				OnEnteringOnlineMode(this, EventArgs.Empty);
		}

		private void AcceptStreams(TcpListener listener)
		{
			while (Running && listener == _tcp)
			{
				Socket socket;
				try
				{
					socket = listener.AcceptSocket();
				}
				catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
				{
					return;
				}
				ThreadPool.QueueUserWorkItem(state => ServeStream(socket));
			}
		}

		/// <summary>
		/// Reads the request on a data stream and hands the stream to its handler, which keeps it
		/// open when it was registered so.
		/// </summary>
		private void ServeStream(Socket socket)
		{
			Stream stream = new NetworkStream(socket, true);
			bool keepOpen = false;
			try
			{
				var length = new byte[4];
				stream.ReadExactly(length);
				var frame = new byte[BitConverter.ToInt32(length, 0)];
				Array.Copy(length, frame, 4);
				stream.ReadExactly(frame, 4, frame.Length - 4);
				var message = new Message(frame);
				PeerInfo peer = Sender(message, (IPEndPoint)socket.RemoteEndPoint);
				P2PMessageHandler handler;
				if (peer == null || EndPointOf(peer) == null || !_handlers.TryGetValue(message.Code, out handler))
					return;
				_keepOpen.TryGetValue(message.Code, out keepOpen);
				handler(message.Data.Skip(1).ToArray(), ref stream, peer);
			}
			catch (Exception e)
			{
				_logger.LogEvent(this, e.ToString());
				keepOpen = false;
			}
			finally
			{
				if (!keepOpen && stream != null)
					stream.Close();
			}
		}
	}

	/// <summary>
	/// A peer's answer to a question sent to all peers.
	/// </summary>
	public class P2PResponse
	{
		public P2PResponse(PeerInfo peer, byte[][] data)
		{
			Peer = peer;
			Data = data;
		}

		public PeerInfo Peer { get; private set; }

		public byte[][] Data { get; private set; }
	}
}

namespace Gardalia.SocketClient.Packets.Request { }
namespace Gardalia.SocketClient.Packets.Response { }
