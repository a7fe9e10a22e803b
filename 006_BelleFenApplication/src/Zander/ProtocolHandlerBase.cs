using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using BelleFen.SystemInformation;
using BelleFen.Util;

namespace BelleFen.Application.Zander {
	/// <summary>
	/// Base class to handle protocol encoding and decoding
	/// </summary>
	public abstract class ProtocolHandlerBase {
		/// <summary>
		/// Sorted by version, so ProtocolVersions enumerates in ascending order, e.g. 1, 2, 5.
		/// </summary>
		private static readonly SortedList<int, Type> m_protocolHandlers;
		private static readonly int m_protocolHandlerDefault;

		static ProtocolHandlerBase() {
			m_protocolHandlers = new SortedList<int, Type>();
			m_protocolHandlerDefault = 0;

			Assembly thisAssembly = Assembly.GetExecutingAssembly();
			Type[] types = thisAssembly.GetTypes();

			foreach(Type type in types) {
				// Only public, non-abstract types are considered, so internal or abstract
				// subclasses are never registered.
				if(type.IsPublic && (type.Attributes & TypeAttributes.Abstract) != TypeAttributes.Abstract) {
					if(type.IsSubclassOf(typeof(ProtocolHandlerBase))) {
						// This instance is created only to read its version and flags and is then
						// dropped, so every handler needs a public parameterless constructor that
						// does no connection work.
						ProtocolHandlerBase handler = (ProtocolHandlerBase)thisAssembly.CreateInstance(type.FullName);
						if(handler.IsAvailable) {
							// When two handlers claim the same version, the first one found in
							// type enumeration order is kept and the later ones are skipped.
							if(!m_protocolHandlers.ContainsKey(handler.ProtocolVersion)) {
								m_protocolHandlers.Add(handler.ProtocolVersion, type);
								// Zero means "no default yet", so the first available handler
								// marked IsDefault wins, and a handler with version 0 can never
								// become the default.
								if (handler.IsDefault && m_protocolHandlerDefault == 0) {
									m_protocolHandlerDefault = handler.ProtocolVersion;
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Default Protocol Version
		/// </summary>
		public static int ProtocolVersionDefault {
			get {
				return m_protocolHandlerDefault;
			}
		}

		/// <summary>
		/// Protocol Versions available
		/// </summary>
		public static IEnumerable<int> ProtocolVersions {
			get {
				IEnumerable<int> retval;
				lock (m_protocolHandlers) {
					retval = m_protocolHandlers.Keys;
				}
				return retval;
			}
		}

		/// <summary>
		/// Returns the Default Protocol Handler
		/// </summary>
		/// <returns>Protocol handler object</returns>
		public static ProtocolHandlerBase GetDefaultProtocolHandler() {
			// Zero here means no available handler declared itself the default.
			if (m_protocolHandlerDefault == 0) {
				throw new NotImplementedException("Invalid Default Protocol Version");
			}
			return GetProtocolHandler(m_protocolHandlerDefault);
		}

		/// <summary>
		/// Gets a protocol handler by its version
		/// </summary>
		/// <param name="protocolVersion">Protocol version to get</param>
		/// <returns>Protocol handler object</returns>
		public static ProtocolHandlerBase GetProtocolHandler(int protocolVersion) {
			Type type;
			ProtocolHandlerBase retval;
			lock (m_protocolHandlers) {
				// Only versions that were available when the class was initialised are accepted.
				if (!m_protocolHandlers.ContainsKey(protocolVersion)) {
					throw new ArgumentException("Invalid Protocol Version", "protocolVersion");
				}

				type = m_protocolHandlers[protocolVersion];
				// A new instance is built on every call, so per-connection settings such as
				// compression and remote addresses are not shared between connections.
				retval = (ProtocolHandlerBase)type.Assembly.CreateInstance(type.FullName);
			}

			return retval;
		}

		/// <summary>
		/// Protocol Version
		/// </summary>
		public abstract int ProtocolVersion {
			get;
		}

		/// <summary>
		/// Is this the default (preferred) protocol?
		/// </summary>
		public virtual bool IsDefault {
			get {
				return false;
			}
		}

		/// <summary>
		/// Encoder for packets
		/// </summary>
		/// <param name="socket">Socket to use</param>
		/// <param name="packet">Packet to encode</param>
		/// <returns>Encoded byte array</returns>
		public abstract byte[] EncodePacket(Socket socket, Packet packet);

		/// <summary>
		/// Decoder for packets
		/// </summary>
		/// <param name="socket">Socket to use</param>
		/// <param name="buffer">Byte array buffer</param>
		/// <param name="length">Length of the buffer</param>
		/// <returns>Packet</returns>
		public abstract Packet DecodePacket(Socket socket, ref byte[] buffer, ref int length);

		/// <summary>
		/// Encoder for exceptions
		/// </summary>
		/// <param name="socket">Socket to use</param>
		/// <param name="remoteException">Remote exception</param>
		/// <returns>Encoded byte array</returns>
		public abstract byte[] EncodeException(Socket socket, RemoteException remoteException);

		/// <summary>
		/// Whether or not compression is enabled
		/// </summary>
		public virtual bool CompressionEnabled { get; set; }

		/// <summary>
		/// Remote Physical Address
		/// </summary>
		public PhysicalAddress RemotePhysicalAddress { get; set; }

		/// <summary>
		/// Remote IP Address
		/// </summary>
		public IPAddress RemoteIPAddress { get; set; }

		/// <summary>
		/// Protocol is supported by client and server
		/// </summary>
		/// <param name="connection">Connection object</param>
		/// <param name="serverFrameworkID">Server Framework ID</param>
		/// <param name="serverFrameworkVersion">Server Framework Version</param>
		/// <returns>True or False</returns>
		protected internal virtual bool IsSupported(Connection connection, FrameworkID serverFrameworkID, Version serverFrameworkVersion) {
			// By default every handler accepts any server framework; subclasses override this to
			// reject incompatible servers.
			return true;
		}

		/// <summary>
		/// Whether or not the protocol handler is available in this configuration
		/// </summary>
		public virtual bool IsAvailable {
			get {
				// Returning false keeps the handler out of the registry entirely, so it can never
				// be requested by version.
				return true;
			}
		}

		/// <summary>
		/// Whether or not the protocol handler implements encryption
		/// </summary>
		public virtual bool IsEncrypted {
			get {
				return false;
			}
		}

		/// <summary>
		/// Used to init the client connection to the server
		/// </summary>
		/// <param name="socket">Client connection socket</param>
		/// <returns>True to continue initializing</returns>
		public virtual bool InitializeClient(Socket socket) {
			// Returning false stops the client-side setup of the connection.
			return true;
		}

		/// <summary>
		/// Used to init the server connection to the client
		/// </summary>
		/// <param name="socket">Server connection socket</param>
		/// <returns>True to continue initializing</returns>
		public virtual bool InitializeServer(Socket socket) {
			return true;
		}
	}
}
