using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using Gardalia.Interfaces;
using Gardalia.Objects;

namespace Gardalia.P2P
{
	public delegate bool P2PMessageHandler(byte[][] data, ref Stream stream, PeerInfo peer);

	/// <summary>
	/// LAN transfers between clients of the same account. Peer discovery is not implemented
	/// here: the handler runs with no peers, so every transfer goes to the server.
	/// </summary>
	public class P2PHandler
	{
		private PeerInfo _self;
		private readonly IFactory _factory;
		private readonly ILogger _logger;
		private readonly Dictionary<MessageCode, P2PMessageHandler> _handlers = new Dictionary<MessageCode, P2PMessageHandler>();

		public P2PHandler(PeerInfo self, IFactory factory, ILogger logger)
		{
			_self = self;
			_factory = factory;
			_logger = logger;
			ExcludedPeers = new ArrayList();
		}

		public event EventHandler OnEnteringOnlineMode;
		public event EventHandler OnEnteringOfflineMode;

		public bool Running { get; private set; }

		public bool Connected
		{
			get { return false; }
		}

		public PeerInfo[] PeerList
		{
			get { return new PeerInfo[0]; }
		}

		public ArrayList ExcludedPeers { get; set; }

		public void Start()
		{
			Running = true;
			if (OnEnteringOfflineMode != null)
				OnEnteringOfflineMode(this, EventArgs.Empty);
		}

		public void Stop()
		{
			Running = false;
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
		}

		public void SendMessageToPeer(PeerInfo peer, MessageCode code, params ITransmittable[] data)
		{
		}

		public void SendMessageToAll(MessageCode code, params ITransmittable[] data)
		{
		}

		public Socket RequestDataStream(MessageCode code, PeerInfo peer, params ITransmittable[] data)
		{
			return null;
		}

		public void ChangePeerEnabledState(string clientIdent, bool excluded)
		{
			if (excluded && !ExcludedPeers.Contains(clientIdent))
				ExcludedPeers.Add(clientIdent);
			else if (!excluded)
				ExcludedPeers.Remove(clientIdent);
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
