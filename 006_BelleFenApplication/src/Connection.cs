using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

using BelleFen.Application.Attributes;
using BelleFen.Application.Zander;
using BelleFen.SystemInformation;
using BelleFen.SystemInformation.Software;
using BelleFen.Util.Compression;
using BelleFen.Util.Cryptography;
using BelleFen.Util.Extensions;
using BelleFen.Util.Types;

using OperatingSystem = BelleFen.SystemInformation.OperatingSystem;

namespace BelleFen.Application
{
	public class Connection : IDisposable
	{
		public delegate void DisconnectedEventHander(Connection connection, bool expected);
		public event DisconnectedEventHander Disconnected;

		const int c_portServer = 9502;

		const int c_receiveBuffer = 32768;
		const int c_sendBuffer = 32768;

		readonly TimeSpan m_timeoutConnect = TimeSpan.FromSeconds(1.5);
		readonly TimeSpan m_timeoutReceive = TimeSpan.FromSeconds(30.0);
		readonly TimeSpan m_timeoutSend = TimeSpan.FromSeconds(30.0);

		ProtocolHandlerBase m_protocolHandler;

		Socket m_socket;
		IPEndPoint m_localEndPoint;
		IPEndPoint m_remoteEndPoint;
		long m_bytesReceived;
		long m_bytesSent;

		Timer m_timerDisconnectDetect;
		ulong m_pingCount;

		public ProtocolHandlerBase ProtocolHandler { get { return m_protocolHandler; } }
		public bool IsConnected { get { if (m_socket != null) { lock (m_socket) { return m_socket.Connected; } } else { return false; } } }
		public IPEndPoint LocalEndPoint { get { return m_localEndPoint; } }
		public IPEndPoint RemoteEndPoint { get { return m_remoteEndPoint; } }
		public long BytesReceived { get { return m_bytesReceived; } }
		public long BytesSent { get { return m_bytesSent; } }

		internal bool Connect(IPAddress ipAddress, ProtocolType protocolType = ProtocolType.Tcp, bool lanOnly = false)
		{
			IPEndPoint ipEndPoint = null;
			switch (protocolType)
			{
				case ProtocolType.Tcp:
					if (ipAddress.IsEmpty()) { throw new ArgumentException("You must connect to a valid IP Address"); }
					if (ipAddress.Equals(IPAddress.Broadcast)) { throw new ArgumentException("You cannot connect to a broadcast IP Address"); }
					ipEndPoint = new IPEndPoint(ipAddress, c_portServer);
					break;

				case ProtocolType.Udp:
					break;

				default:
					throw new NotImplementedException("Protocol Type not supported");
			}
			return Connect(ipEndPoint, protocolType, lanOnly);
		}

		internal bool Connect(IPEndPoint ipEndPoint, ProtocolType protocolType = ProtocolType.Tcp, bool lanOnly = false)
		{
			if (ipEndPoint == null) { throw new ArgumentException("You must connect to a valid IP End Point"); }
			if (ipEndPoint.Port == 0) { ipEndPoint.Port = c_portServer; }

			switch (protocolType)
			{
				case ProtocolType.Tcp:
					CreateSocket(ipEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp, lanOnly);

					try
					{
						var asyncResult = m_socket.BeginConnect(ipEndPoint, null, null);
						bool success = m_socket.Poll((int)(m_timeoutConnect.TotalMilliseconds * 1000), SelectMode.SelectWrite);
						if (!success)
						{
							throw new TimeoutException("Connection attempt to server timed out.");
						}

						m_socket.EndConnect(asyncResult);
						if (!m_socket.Connected)
						{
							throw new TimeoutException("Connection attempt to server timed out.");
						}

						m_remoteEndPoint = (IPEndPoint)m_socket.RemoteEndPoint;
						m_localEndPoint = (IPEndPoint)m_socket.LocalEndPoint;
						m_timerDisconnectDetect = new Timer(DisconnectDetect, null, TimeSpan.Zero, TimeSpan.FromSeconds(3));
						return true;
					}
					finally
					{
						if (!m_socket.Connected)
						{
							m_socket.Close();
						}
					}

				case ProtocolType.Udp:
					throw new NotImplementedException("UDP not supported");

				default:
					throw new NotImplementedException("Protocol Type not supported");
			}
		}

		void CreateSocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType, bool lanOnly)
		{
			m_socket = new Socket(addressFamily, socketType, protocolType);

			lock (m_socket)
			{
				if (lanOnly) { m_socket.Ttl = 1; }
				m_socket.ReceiveTimeout = (int)m_timeoutReceive.TotalMilliseconds;
				m_socket.SendTimeout = (int)m_timeoutSend.TotalMilliseconds;

				m_socket.ReceiveBufferSize = c_receiveBuffer;
				m_socket.SendBufferSize = c_sendBuffer;

				switch (protocolType)
				{
					case ProtocolType.Tcp:
						m_socket.LingerState.LingerTime = 1000;
						m_socket.LingerState.Enabled = true;
						break;

					case ProtocolType.Udp:
						break;

					default:
						m_socket.Close();
						m_socket = null;
						throw new NotImplementedException("Protocol Type not supported");
				}
			}
		}

		internal bool SelectProtocol()
		{
			using (var packetSend = new Packet("ProtocolSupport"))
			{
				packetSend.Parameters["Version"] = ProtocolHandlerBase.ProtocolVersions.Max();
				using (var packetReceive = Send(packetSend))
				{
					if (packetReceive.Success)
					{
						int protocolVersion = (int)packetReceive.Parameters["Version"];
						if (protocolVersion != m_protocolHandler.ProtocolVersion && ProtocolHandlerBase.ProtocolVersions.Contains(protocolVersion))
						{
							var protocolHandler = ProtocolHandlerBase.GetProtocolHandler(protocolVersion);
							if (protocolHandler != null)
							{
								var frameworkID = (FrameworkID)Enum.Parse(typeof(FrameworkID), (string)packetReceive.Parameters["FrameworkID"]);
								var frameworkVersion = new Version((string)packetReceive.Parameters["FrameworkVersion"]);
								if (protocolHandler.IsSupported(this, frameworkID, frameworkVersion) && protocolHandler.InitializeClient(m_socket))
								{
									m_protocolHandler = protocolHandler;
									m_protocolHandler.CompressionEnabled = (bool)packetReceive.Parameters["Compression"];
								}
							}
						}
					}
				}
			}

			return true;
		}

		internal bool Handshake()
		{
			using (var packetSend = new Packet("Handshake"))
			{
				packetSend.Parameters.Add("Compression", m_protocolHandler.CompressionEnabled);
				packetSend.Parameters.Add("System.MachineName", Environment.MachineName);
				packetSend.Parameters.Add("System.Uptime", Environment.TickCount);
				packetSend.Parameters.Add("PhysicalAddress", ApplicationBase.Current.Settings["Registration.PhysicalAddress"].Value.ToString());
				packetSend.Parameters.Add("OperatingSystem.FullName", OperatingSystem.FullName);
				packetSend.Parameters.Add("OperatingSystem.Name", OperatingSystem.Name);
				packetSend.Parameters.Add("OperatingSystem.Version", OperatingSystem.Version);
				packetSend.Parameters.Add("OperatingSystem.Edition", OperatingSystem.Edition);
				packetSend.Parameters.Add("OperatingSystem.Servicepack", OperatingSystem.ServicePack);
				packetSend.Parameters.Add("OperatingSystem.Platform", OperatingSystem.PlatformID);
				packetSend.Parameters.Add("OperatingSystem.Architecture", OperatingSystem.Architecture);

				var assemblies = AppDomain.CurrentDomain.GetAssemblies();

				var assemblyProduct = assemblies.FirstOrDefault(a => a.HasAttribute<ProductAttribute>());
				if (assemblyProduct != null)
				{
					var productAttribute = assemblyProduct.GetAttribute<ProductAttribute>();
					packetSend.Parameters.Add("Product.ID", productAttribute.ID);
					packetSend.Parameters.Add("Product.Version", ApplicationBase.Current.ApplicationVersion);
				}
				else
				{
					packetSend.Parameters.Add("Assembly.Name", Assembly.GetEntryAssembly().GetNameString());
				}

				var assemblyMasterKey = assemblies.FirstOrDefault(a => a.HasAttribute<MasterKeyAttribute>());
				if (assemblyMasterKey != null)
				{
					var masterKeyAttribute = assemblyMasterKey.GetAttribute<MasterKeyAttribute>();
					packetSend.Parameters.Add("Product.MasterKey", masterKeyAttribute.MasterKey);
				}

				using (var packetReceive = Send(packetSend))
				{
					if (!packetReceive.Success)
					{
						if (packetReceive.Parameters.ContainsKey("Message"))
						{
							string message = (string)packetReceive.Parameters["Message"];
							throw new Exception(message);
						}
						else
						{
							return false;
						}
					}
					else
					{
						// Extra details requested by server
						if (packetReceive.Parameters.ContainsKey("SecurityVerification.Required") && (bool)packetReceive.Parameters["SecurityVerification.Required"])
						{
							using (var securityRequest = new Packet("SecurityVerification"))
							{
								var table = new DynamicTable(new[] { "Name", "Company", "Version", "UpToDate", "Type", "Status" });
								foreach (ProtectionSoftware protectionSoftware in Protection.Software)
								{
									table.NewRow(protectionSoftware.Name, protectionSoftware.Company, protectionSoftware.Version, protectionSoftware.IsUpToDate, protectionSoftware.Type, protectionSoftware.Status);
								}
								securityRequest.Parameters.Add("SecuritySoftware", table);

								using (var securityReceive = Send(securityRequest))
								{
									if (!securityReceive.Success)
									{
										return false;
									}
								}
							}
						}
					}
				}
			}
			return true;
		}

		public Packet Send(string command)
		{
			using (var packetSend = new Packet(command))
			{
				return Send(packetSend);
			}
		}

		public Packet Send(Packet packetSend)
		{
			return Send(packetSend, m_timeoutReceive);
		}

		public Packet Send(Packet packetSend, TimeSpan timeoutReceive)
		{
			if (m_protocolHandler == null)
			{
				m_protocolHandler = ProtocolHandlerBase.GetDefaultProtocolHandler();
				if (!m_protocolHandler.InitializeClient(m_socket))
				{
					throw new ArgumentException("Could not initialize default Protocol Handler!");
				}
			}

			byte[] packet = m_protocolHandler.EncodePacket(m_socket, packetSend);
			Send(packet);

			byte[] buffer = new byte[0];
			int bufferIndex = 0;
			while (IsConnected)
			{
				lock (m_socket)
				{
					Array.Resize(ref buffer, bufferIndex + c_receiveBuffer);
					int bytes = Receive(ref buffer, bufferIndex, c_receiveBuffer, timeoutReceive);
					if (bytes == 0) { break; }

					bufferIndex += bytes;
					m_bytesReceived += bytes;

					Packet packetReceive = m_protocolHandler.DecodePacket(m_socket, ref buffer, ref bufferIndex);
					if (packetReceive != null && packetReceive.Identifier == packetSend.Identifier)
					{
						return packetReceive;
					}
				}
			}

			throw new OperationCanceledException("Disconnected");
		}

		void Send(params byte[] buffer)
		{
			try
			{
				if (m_socket != null)
				{
					lock (m_socket)
					{
						if (m_socket.Connected && !m_socket.Poll(50, SelectMode.SelectError) && m_socket.Poll(0, SelectMode.SelectWrite))
						{
							m_bytesSent += m_socket.Send(buffer, 0, buffer.Length, SocketFlags.None);
						}
					}
				}
			}
			catch (SocketException)
			{
				Disconnect(false);
				throw;
			}
		}

		int Receive(ref byte[] buffer, int index, int length, TimeSpan timeoutReceive)
		{
			try
			{
				var asyncResult = m_socket.BeginReceive(buffer, index, length, SocketFlags.None, null, null);

				var stopwatch = Stopwatch.StartNew();
				while (IsConnected && stopwatch.Elapsed < timeoutReceive)
				{
					bool success = asyncResult.AsyncWaitHandle.WaitOne(100);
					if (success) { break; }
				}
				stopwatch.Stop();

				if (stopwatch.Elapsed >= timeoutReceive)
				{
					throw new TimeoutException();
				}

				SocketError socketError;
				int bytes = m_socket.EndReceive(asyncResult, out socketError);
				if (socketError != SocketError.Success)
				{
					throw new TimeoutException();
				}
				if (bytes == 0)
				{
					throw new TimeoutException();
				}
				return bytes;
			}
			catch (SocketException)
			{
				Disconnect(false);
				throw;
			}
		}

		public delegate void DownloadFileEventHandler(string filenameRequest, long bytesReceived, long bytesTotal, object state);

		public bool DownloadFile(string filenameRequest, string filenameLocal, DownloadFileEventHandler progressEvent, DownloadFileEventHandler completeEvent, object state = null)
		{
			try
			{
				using (var packetSendRequest = new Packet("FileTransfer_RequestFile"))
				{
					packetSendRequest.Parameters["Filename_Request"] = filenameRequest;
					packetSendRequest.Parameters["File_Hash"] = true;

					using (var packetSendReceive = Send(packetSendRequest))
					{
						if (packetSendReceive.Success)
						{
							// Response
							long bytesReceived = 0L;
							long fileSize = (long)packetSendReceive.Parameters["File_Size"];
							string fileHash = packetSendReceive.Parameters.ContainsKey("File_Hash") ? (string)packetSendReceive.Parameters["File_Hash"] : string.Empty;
							uint fileCrc32 = packetSendReceive.Parameters.ContainsKey("File_Crc32") ? (uint)packetSendReceive.Parameters["File_Crc32"] : 0U;

							long blockIndex = 1L;
							long blockSize = (long)packetSendReceive.Parameters["Block_Size"];
							long blockCount = (long)packetSendReceive.Parameters["Block_Count"];
							int blockRetries = 0;
							int blockRetriesMax = (int)packetSendReceive.Parameters["Block_Retries_Max"];

							var serverTimeStart = (DateTime)packetSendReceive.Parameters["Server_Time_Start"];

							using (var fileStream = new System.IO.FileStream(filenameLocal, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite))
							{
								fileStream.SetLength(fileSize);
								fileStream.Lock(0, fileSize);
								try
								{
									while (blockIndex <= blockCount && blockRetries < blockRetriesMax)
									{
										try
										{
											using (var packetSendBlock = new Packet("FileTransfer_RequestBlock"))
											{
												packetSendBlock.Parameters["Filename_Request"] = filenameRequest;
												packetSendBlock.Parameters["Block"] = blockIndex;
												packetSendBlock.Parameters["Block_Size"] = blockSize;
												packetSendBlock.Parameters["Block_Hash"] = true;
												packetSendBlock.Parameters["Block_Crc32"] = true;
												packetSendBlock.Parameters["Block_Compress"] = true;

												using (var packetReceiveBlock = Send(packetSendBlock))
												{
													if (packetReceiveBlock.Success)
													{
														long blockSendIndex = (long)packetReceiveBlock.Parameters["Block"];
														if (blockSendIndex == blockIndex)
														{
															long blockReceiveSize = (long)packetReceiveBlock.Parameters["Block_Size"];
															long blockReceiveIndex = (long)packetReceiveBlock.Parameters["Block_Index"];

															byte[] blockData = null;
															if (packetReceiveBlock.Parameters.ContainsKey("Block_Data"))
															{
																blockData = (byte[])packetReceiveBlock.Parameters["Block_Data"];
																if (packetReceiveBlock.Parameters.ContainsKey("Block_Compress") && (bool)packetReceiveBlock.Parameters["Block_Compress"])
																{
																	GZip.Decompress(blockData, 0, blockData.Length, ref blockData);
																}
															}
															else
															{
																blockData = packetReceiveBlock.Payload;
															}

															bool blockSuccess = (blockData.Length == blockReceiveSize)
																&& blockReceiveIndex >= 0L
																&& blockReceiveIndex <= fileSize - blockReceiveSize;

															if (blockSuccess && packetReceiveBlock.Parameters.ContainsKey("Block_Hash"))
															{
																string blockHash = Hash.Compute(blockData, HashType.MD5);
																string expectedBlockHash = (string)packetReceiveBlock.Parameters["Block_Hash"];
																blockSuccess = string.Equals(blockHash, expectedBlockHash, StringComparison.Ordinal);
															}

															if (blockSuccess && packetReceiveBlock.Parameters.ContainsKey("Block_Crc32"))
															{
																uint blockCrc32 = Crc32.Compute(blockData);
																uint expectedBlockCrc32 = (uint)packetReceiveBlock.Parameters["Block_Crc32"];
																blockSuccess = (blockCrc32 == expectedBlockCrc32);
															}

															if (blockSuccess)
															{
																fileStream.Seek(blockReceiveIndex, System.IO.SeekOrigin.Begin);
																fileStream.Write(blockData, 0, (int)blockReceiveSize);
																fileStream.Flush();

																bytesReceived += blockReceiveSize;
																blockIndex++;

																// Invoke the progress event at a rate of once per 3 blocks
																if ((blockIndex % 3) == 0 && progressEvent != null)
																{
																	progressEvent(filenameRequest, bytesReceived, fileSize, state);
																}
															}
															else
															{
																blockRetries++;
															}
														}
													}
													else
													{
														blockRetries++;
													}
												}
											}
										}
										catch (TimeoutException)
										{
											blockRetries++;
											continue;
										}
									}
									if (blockRetries > blockRetriesMax) { throw new Exception("Too many block transfer failures."); }
									if (blockIndex <= blockCount) { throw new Exception("Not enough blocks were received."); }

									if (!string.IsNullOrEmpty(fileHash))
									{
										string localFileHash = Hash.Compute(fileStream, HashType.MD5);
										if (!string.Equals(localFileHash, fileHash)) { throw new Exception("File Hash mismatch."); }
									}

									if (fileCrc32 > 0U)
									{
										uint localFileCrc32 = Crc32.Compute(fileStream);
										if (localFileCrc32 != fileCrc32) { throw new Exception("File Crc32 mismatch."); }
									}

									using (var packetSendComplete = new Packet("FileTransfer_Complete"))
									{
										packetSendComplete.Parameters["Filename_Request"] = filenameRequest;
										packetSendComplete.Parameters["Transfer_Success"] = true;
										packetSendComplete.Parameters["Block_Retries"] = blockRetries;
										packetSendComplete.Parameters["Block_Count"] = blockIndex;
										packetSendComplete.Parameters["Bytes_Received"] = bytesReceived;
										packetSendComplete.Parameters["Server_Time_Start"] = serverTimeStart;
										Send(packetSendComplete);
									}
									if (completeEvent != null) { completeEvent(filenameRequest, bytesReceived, fileSize, state); }
									return true;
								}
								finally
								{
									fileStream.Unlock(0, fileSize);
								}
							}
						}
						else
						{
							throw new Exception("Unknown Server Failure.");
						}
					}
				}
			}
			catch
			{
				using (var packetSendComplete = new Packet("FileTransfer_Complete"))
				{
					packetSendComplete.Parameters["Filename_Request"] = filenameRequest;
					packetSendComplete.Parameters["Transfer_Success"] = false;
					Send(packetSendComplete);

					if (System.IO.File.Exists(filenameLocal)) { System.IO.File.Delete(filenameLocal); }
				}
				throw;
			}
		}

		void DisconnectDetect(object state)
		{
			if (m_socket != null && Monitor.TryEnter(m_socket, TimeSpan.FromMilliseconds(500)))
			{
				try
				{
					if (!m_socket.Connected)
					{
						Disconnect(false);
					}
					else if (!m_socket.Poll(50, SelectMode.SelectWrite))
					{
						Disconnect(false);
					}
					else if (m_socket.Poll(50, SelectMode.SelectError))
					{
						Disconnect(false);
					}

					m_pingCount++;
					byte[] pingTimeBytes = BitConverter.GetBytes(m_pingCount);
					byte[] packet = new byte[9];
					Array.Clear(packet, 0, 9);
					Array.Copy(pingTimeBytes, 0, packet, 1, pingTimeBytes.Length);
					m_socket.Send(packet);
				}
				catch (SocketException)
				{
					Disconnect(false);
				}
				catch (ObjectDisposedException)
				{
					
				}
				finally
				{
					Monitor.Exit(m_socket);
				}
			}
		}

		public void Disconnect(bool expected = true)
		{
			if (m_timerDisconnectDetect != null)
			{
				m_timerDisconnectDetect.Dispose();
				m_timerDisconnectDetect = null;
			}

			if (m_socket != null)
			{
				lock (m_socket)
				{
					if (m_socket.Connected)
					{
						m_socket.Shutdown(SocketShutdown.Both);
						m_socket.Disconnect(true);
					}
				}

				if (Disconnected != null) { Disconnected(this, expected); }
			}
		}

		public void Dispose()
		{
			Disconnect();
		}
	}
}
