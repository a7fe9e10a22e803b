/*
 * Adapts platform services for the Mac client. File change notifications go to an optional
 * filesystem object supplied at construction, while idle time, socket options, thread naming,
 * logging and directory listing go to the native Facade, Logging and MacClient types. Opening URLs
 * and files sends a request through ResponseHandler in four calls: start a response of a type, set
 * its named argument, execute, then mark it completed. GetSslConnection wraps a socket in a TLS
 * client stream and returns it only after the handshake succeeds.
 */
using System.IO;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Gardalia.Objects;
using Gardalia.Interfaces;
using MacClient;

namespace Gardalia.Mac.Factory
{
	public class SystemTools : ISystemTools
	{
		#region ISystemTools implementation
		
		IFilesystem _filesystem;
		
		public SystemTools (Gardalia.Interfaces.IFilesystem filesystem)
		{
			_filesystem = filesystem;
		}
		
		/// <summary>
		/// Each Notify method does nothing when no filesystem was supplied or NotifyCbFs is false,
		/// and the folder flag is never passed on.
		/// </summary>
		public void NotifyFileAdded (string path, bool isFolder, bool NotifyCbFs)
		{
			if (_filesystem != null)
			{
				if (NotifyCbFs)
				{
					_filesystem.NotifyFileAdded(path);
				}
			}
		}

		public void NotifyFileRemoved(string path, bool isFolder, bool NotifyCbFs)
		{
			if (_filesystem != null)
			{
				if (NotifyCbFs)
				{
					_filesystem.NotifyFileRemoved (path);
				}	
			}
		}

		public void NotifyFileMoved(string oldpath, string newpath, bool isfolder, bool NotifyCbFs)
		{
			if (_filesystem != null)
			{
				if (NotifyCbFs)
				{
					_filesystem.NotifyFileMoved(oldpath, newpath);
				}
			}
		}

		public void NotifyFileChanged(string path, bool isfolder , bool NotifyCbFs)
		{
			if (_filesystem != null)
			{
				if (NotifyCbFs)
				{
					_filesystem.NotifyFileChanged(path);
				}
			}
		}

		public Gardalia.Objects.DirectoryIterator GetDirectoryIterator(string path, string mask)
		{ 
			// The MacClient iterator is returned as the Gardalia.Objects base type.
			Gardalia.Objects.DirectoryIterator dirIter = new MacClient.DirectoryIterator(path, mask);
			return dirIter;	
		}

		public int GetIdleTimeTicks()
		{
			return Facade.GetSystemIdleTime();
		}

		public Interfaces.IUnicodePathTools UnicodePathTools 
		{
			get
			{
				return PathTools.Instance;
			}
		}

		public void SetNoSigPipe(Socket socket)
		{
			Facade.SocketSetSocketOptionNOSIGPIPE(socket);
		}

		public void SetThreadName(string p)
		{
			Facade.ThreadSetName(p);
		}

		public void WriteErrorEntry(string Error)
		{
			Logging.LogError(Error);
		}

		public string PathForIcon(string CacheFolder, string iconName)
		{	
			return iconName;
		}

		public Stream GetSslConnection(Socket socket, string certName)
		{
			// The NetworkStream takes ownership of the socket, and leaveInnerStreamOpen is false,
			// so disposing the SslStream also closes the network stream and the socket.
			var ssl = new SslStream(new NetworkStream(socket, true), false, new RemoteCertificateValidationCallback(RemoteValidationCallback), null);
                        
			try
			{
				ssl.AuthenticateAsClient(certName);
			}
			catch
			{
				// A failed handshake disposes the stream, and with it the socket, before
				// rethrowing, so the caller has nothing left to clean up.
				ssl.Dispose();
				throw;
			}
			// From here the caller owns the stream, and disposing it closes the socket.
			return ssl;	
		}
		
		private bool RemoteValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
		{
			// Accepts the peer only when its certificate chain verifies; the name is not matched,
			// as certName is an organisation name rather than a host.
			return (errors & ~SslPolicyErrors.RemoteCertificateNameMismatch) == SslPolicyErrors.None;
		}
		
		public void OpenUrl(string url)
		{
			ResponseHandler.ResponseStart(ResponseType.eOpenURL, 0);
			ResponseHandler.ResponseSetArgument("url", url);
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
		}

		public void OpenFolder(string restorePath)
		{
			// The native side opens a folder the same way as a file.
			OpenFile(restorePath);
		}

		public void OpenFile(string restorePath)
		{
			// Uses the same call sequence as OpenUrl, with the key "filename" instead of "url".
			ResponseHandler.ResponseStart(ResponseType.eOpenFile, 0);
			ResponseHandler.ResponseSetArgument("filename", restorePath);
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
		}

		public IFileSystemWatcher GetFileSystemWatcher(string path)
		{
			return new System.IO.LDFileSystemWatcher(path);
		}

		#endregion
	}
}
