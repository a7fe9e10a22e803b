/*
 * Opens a TCP connection to a SOCKS proxy and asks it to connect onward to a destination,
 * returning the socket for the caller to use as the link. Both entry points resolve the proxy,
 * apply optional transfer and connect timeouts, then run the handshake. SOCKS4 sends a single
 * request with a user ID. SOCKS5 negotiates an authentication method, sends username and password
 * if the proxy picks that method, then sends the connect request. Failures raise
 * ConnectionException, with proxy reply codes mapped through a shared message table.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Net;

namespace Gardalia.SocketClient
{

    #region ConnectionException
    /// <summary>
    /// Used by SocksProxy in case of connection errors. Contains the error message received from Socks proxy server
    /// </summary>
    public class ConnectionException:ApplicationException
    {
        public ConnectionException(string message) : base(message) { }
    }
    #endregion

    public static class SocksProxy
    {
        /// <summary>
        /// Messages indexed by SOCKS5 reply code 0 to 8; the last entry is used for any code beyond
        /// them.
        /// </summary>
        static readonly String[] errorMsgs =
            {
                "Operation completed successfully.",
                "General SOCKS server failure.",
                "Connection not allowed by ruleset.",
                "Network unreachable.",
                "Host unreachable.",
                "Connection refused.",
                "TTL expired.",
                "Command not supported.",
                "Address type not supported.",
                "Unknown error."
            };

        /// <summary>
        /// Connects to the proxy and sends a SOCKS4 CONNECT for destAddress. It returns
        /// the open socket only when the proxy grants the request.
        /// </summary>
        public static Socket ConnectToSocks4Proxy(string proxyAdress, ushort proxyPort, IPAddress destAddress, ushort destPort, string userName, string password, int transfertimeout, int connecttimeout)
        {
            IPAddress _destaddress = destAddress;
            IPAddress _proxyAddress = null;
            int requestLength = 4;
           
            byte[] sendBuffer = new byte[257];
            byte[] recvBuffer = new byte[257];

            // A proxy string that is not an IP literal is resolved through DNS and the first
            // returned address is used.
            try
            {
                _proxyAddress = System.Net.IPAddress.Parse(proxyAdress);
            }
            catch (FormatException)
            {
                _proxyAddress = Dns.GetHostEntry(proxyAdress).AddressList[0];
            }

            IPEndPoint ProxyEndPoint = new IPEndPoint(_proxyAddress, proxyPort);

            // The address family follows the proxy address, so an IPv6 proxy gets an IPv6 socket.
            Socket _socket = new Socket(_proxyAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

            // A timeout of zero or less leaves the socket's default send and receive timeouts in
            // place.
            if (transfertimeout > 0)
            {
                _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, transfertimeout);
                _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, transfertimeout);
            }

            _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);

            // With a positive connect timeout the connect runs asynchronously and the thread waits
            // up to that many milliseconds; on expiry the socket is closed and ConnectionException
            // thrown. SocketConnected swallows connect errors, so a connect that fails quickly
            // still signals the wait and the error shows up at the first Send.
            if (connecttimeout > 0)
            {
                IAsyncResult con_result = _socket.BeginConnect(ProxyEndPoint, new AsyncCallback(SocketConnected), _socket);
                if (!con_result.AsyncWaitHandle.WaitOne(connecttimeout, false))
                {
                    _socket.Close();
                    throw new ConnectionException("Connection to proxy server timed out.");
                }
            }
            else
                _socket.Connect(ProxyEndPoint);

            // Fill in SOCKS4 fields
            ushort sendSize = 0;

            sendBuffer[sendSize++] = (byte)(4); // SOCKS version number

            sendBuffer[sendSize++] = (byte)(1); // REQUEST code, 1 for CONNECT command

            // BitConverter gives the port bytes in machine order; copying them last to first puts
            // the high byte first on a little-endian machine, so port 8080 (0x1F90) is written as
            // 0x1F, 0x90.
            byte[] portInBytes = BitConverter.GetBytes(destPort);
            for (int i = portInBytes.Length - 1; i >= 0; i--)
                sendBuffer[sendSize++] = portInBytes[i];

            // The SOCKS4 request has a 4-byte IPv4 address field at this point.
            byte[] _ipAddressBytes = _destaddress.GetAddressBytes();
            _ipAddressBytes.CopyTo(sendBuffer, sendSize);
            sendSize += (ushort)_ipAddressBytes.Length;

            // A length byte, the ASCII user name and a zero byte follow the address.
            sendBuffer[sendSize++] = (byte)(userName.Length);
            _ipAddressBytes = System.Text.Encoding.ASCII.GetBytes(userName);
            _ipAddressBytes.CopyTo(sendBuffer, sendSize);
            sendSize += (ushort)_ipAddressBytes.Length;

            sendBuffer[sendSize++] = 0; // User ID null terminated
                       

            _socket.Send(sendBuffer, sendSize, SocketFlags.None); // Sending SOCKS request

            // The SOCKS4 reply is 8 bytes: version, status, port and address.
            requestLength = 8; // SOCKS4 reply packet length

            int reslength = 0;
            int rec = 0;
            // Receive can return fewer bytes than asked, so the loop reads into the next free
            // offset until all are in; a zero-byte read means the proxy closed the connection
            // early.
            while (reslength < requestLength)
            {
                rec = _socket.Receive(recvBuffer, reslength, requestLength - reslength, SocketFlags.None);
                if (rec == 0 && reslength < requestLength)
                    throw new ConnectionException("Invalid response from proxy server"); ;

                reslength += rec;
            }

            // Status 90 means granted. The SOCKS4 rejection codes 91 to 93 all lie past the end of
            // the message table, so they are reported as the last entry, Unknown error.
            if (recvBuffer[1] != 90)
                throw new ConnectionException(recvBuffer[1] < SocksProxy.errorMsgs.Length ? SocksProxy.errorMsgs[recvBuffer[1]] : SocksProxy.errorMsgs[SocksProxy.errorMsgs.Length - 1]);

            return _socket;

        }

        /// <summary>
        /// Same connection setup as the SOCKS4 variant, then method negotiation, optional
        /// username/password subnegotiation and the CONNECT request; the socket is returned only
        /// when the final reply code is 0.
        /// </summary>
        public static Socket ConnectToSocks5Proxy(string proxyAdress, ushort proxyPort, IPAddress destAddress, ushort destPort, string userName, string password, int transfertimeout, int connecttimeout)
        {
            IPAddress _destaddress = destAddress;
            IPAddress _proxyAddress = null;
            int requestLength = 4;

            byte[] sendBuffer = new byte[257];
            byte[] recvBuffer = new byte[257];

            try
            {
                _proxyAddress = System.Net.IPAddress.Parse(proxyAdress);
            }
            catch (FormatException)
            {
                _proxyAddress = Dns.GetHostEntry(proxyAdress).AddressList[0];
            }

            IPEndPoint ProxyEndPoint = new IPEndPoint(_proxyAddress, proxyPort);

            Socket _socket = new Socket(_proxyAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

            if (transfertimeout > 0)
            {
                _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, transfertimeout);
                _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, transfertimeout);
            }

            _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);

            if (connecttimeout > 0)
            {
                IAsyncResult con_result = _socket.BeginConnect(ProxyEndPoint, new AsyncCallback(SocketConnected), _socket);
                if (!con_result.AsyncWaitHandle.WaitOne(connecttimeout, false))
                {
                    _socket.Close();
                    throw new ConnectionException("Connection to proxy server timed out.");
                }
            }
            else
                _socket.Connect(ProxyEndPoint);

            // Fill in SOCKS5 fields
            ushort sendSize = 0;

            sendBuffer[sendSize++] = (byte)(5); // SOCKS version number

            sendBuffer[sendSize++] = (byte)(2); // Num of interaction methods

            sendBuffer[sendSize++] = (byte)(0x00); // Interaction method, 0x00 = NO AUTHENTICATION REQUIRED

            sendBuffer[sendSize++] = (byte)(0x02); // Interaction method, 0x02 = USERNAME/PASSWORD
                    
            // Sending method request and receiving method accepted reply

            _socket.Send(sendBuffer, sendSize, SocketFlags.None); // Sending SOCKS request

            // The method reply is two bytes, version and chosen method; a one-byte read is topped
            // up with one more Receive at offset 1, and any other count is rejected.
            int reslength = _socket.Receive(recvBuffer, 2, SocketFlags.None); // Receiving method response 

            if (reslength == 1)
                reslength += _socket.Receive(recvBuffer, 1, 1, SocketFlags.None);
            else if (reslength != 2)
                throw new ConnectionException("Bad response received from proxy server.");

            // 0xFF means the proxy accepted neither offered method.
            if (recvBuffer[1] == 0xFF)
            {
                _socket.Close();
                _socket.Dispose();
                throw new ConnectionException("None of the authentication method was accepted by proxy server.");
            }

            byte[] btmp;

            // Check wether returned response is for username/password authentication or not, If it is sent username and password and check for reply
            if (recvBuffer[1] == 0x02)
            {

                // Subnegotiation request: version 1, a length byte and the ASCII user name, then a
                // length byte and the ASCII password.
                sendSize = 0;

                sendBuffer[sendSize++] = (byte)(0x01); //// Subnegotiation ver number

                sendBuffer[sendSize++] = (byte)(userName.Length);

                btmp = System.Text.Encoding.ASCII.GetBytes(userName);
                btmp.CopyTo(sendBuffer, sendSize);
                sendSize += (ushort)btmp.Length;

                sendBuffer[sendSize++] = (byte)(password.Length);

                btmp = System.Text.Encoding.ASCII.GetBytes(password);
                btmp.CopyTo(sendBuffer, sendSize);
                sendSize += (ushort)btmp.Length;

                // Sending username password and receiving userpass response
                _socket.Send(sendBuffer, sendSize, SocketFlags.None);

                reslength = _socket.Receive(recvBuffer, 2, SocketFlags.None);

                if (reslength == 1)
                    reslength += _socket.Receive(recvBuffer, 1, 1, SocketFlags.None);
                else if (reslength != 2)
                    throw new ConnectionException("Bad response received from proxy server.");
                // The second reply byte is the status, and only 0 counts as success.
                if (recvBuffer[1] != 0x00)
                    throw new ConnectionException("Bad Username/Password.");
            }
            // When the proxy chose method 0x00 no credentials are sent and the connect request
            // follows directly.
            sendSize = 0;

            sendBuffer[sendSize++] = (byte)(5); // SOCKS version number

            sendBuffer[sendSize++] = (byte)(1); // REQUEST code, 1 for CONNECT command

            sendBuffer[sendSize++] = (byte)(0); // RESERVED must be 0x00

            // requestLength starts at 4 for the reply's version, code, reserved and address-type
            // bytes; each address case adds its size, so with the 2 port bytes an IPv4 destination
            // expects a 10-byte reply and an IPv6 one 22 bytes.
            if (_destaddress != null)
            {
                switch (_destaddress.AddressFamily)
                {
                    //ATYP field specifies the type of address contained within the following Address field
                    case AddressFamily.InterNetwork:
                        sendBuffer[sendSize++] = (byte)(1); // ATYP = 0x01 : IP V4 address 
                        btmp = _destaddress.GetAddressBytes();
                        btmp.CopyTo(sendBuffer, sendSize);
                        sendSize += (ushort)btmp.Length;
                        requestLength += 4;
                        break;

                    case AddressFamily.InterNetworkV6:
                        sendBuffer[sendSize++] = (byte)(4); // ATYP = 0x04 :IP V6 address
                        btmp = _destaddress.GetAddressBytes();
                        btmp.CopyTo(sendBuffer, sendSize);
                        sendSize += (ushort)btmp.Length;
                        requestLength += 16;
                        break;
                }
            }
            

            // The port goes out high byte first, written the same way as in the SOCKS4 request.
            byte[] portInBytes = BitConverter.GetBytes(destPort);
            for (int i = portInBytes.Length - 1; i >= 0; i--)
                sendBuffer[sendSize++] = portInBytes[i];

            
            _socket.Send(sendBuffer, sendSize, SocketFlags.None); // Sending SOCKS request

            requestLength += 2; // Appending DST.PORT length in bytes

            // Receiving reply and verifying it
            int resultlength = 0;
            int rec = 0;
            // Reads exactly the expected reply length, throwing if the proxy closes the connection
            // first.
            while (resultlength < requestLength)
            {
                rec = _socket.Receive(recvBuffer, resultlength, requestLength - resultlength, SocketFlags.None);
                if (rec == 0 && resultlength < requestLength)
                    throw new ConnectionException("Invalid response from proxy server"); ;

                resultlength += rec;
            }

            // The reply code indexes the message table directly, so code 5 reports Connection
            // refused. and codes 9 and above give Unknown error.
            if (recvBuffer[1] != 0x00)
                throw new ConnectionException(recvBuffer[1] < SocksProxy.errorMsgs.Length ? SocksProxy.errorMsgs[recvBuffer[1]] : SocksProxy.errorMsgs[SocksProxy.errorMsgs.Length - 1]);

            return _socket;

        }

        /// <summary>
        /// Completion callback for the timed connect: finishes the pending connect on the socket
        /// passed as state and discards any exception it raises.
        /// </summary>
        private static void SocketConnected(IAsyncResult result)
        {
            Socket theSock;
            try
            {
                theSock = (Socket)result.AsyncState;
                theSock.EndConnect(result);
            }
            catch { }
        }
    }

        
    
}
