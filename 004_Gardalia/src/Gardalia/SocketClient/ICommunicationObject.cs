/*
 * One unit of socket communication: handlers attached to its events supply extra outgoing data,
 * stream payloads, passphrase and init vector, data port closing, timeout resets and connection
 * updates. The object learns the outcome through TransmissionComplete or TransmissionFail.
 */
using System.Net.Sockets;
using Gardalia.Objects;
using Gardalia.Communications;

namespace Gardalia.SocketClient
{
	public delegate Message GetAdditionalDataDelegate(Message msg);
	public delegate void CloseDataPortDelegate();

	public interface ICommunicationObject : ICommunicationObjectInfo
	{
		event GetAdditionalDataDelegate OnGetAdditionalData;
		event DetailRetrievedDelegate OnDetailsRetrieved;
		event SendAdditionalDataDelegate OnSendAdditionalData;

		event GetPassPhraseDelegate OnGetPassPhrase;
		event GetInitVectorDelegate OnGetInitVector;
		event CloseDataPortDelegate OnCloseDataPort;
		event ResetSocketTimeoutDelegate OnResetTimeout;
		event UpdateConnectionDetails OnUpdateConnection;

		bool TransmissionComplete(Message msg);
		void TransmissionFail(FailureReason reason, string message);
	}

	/// <summary>
	/// The communication object itself is passed, so a handler can read its details without holding
	/// a separate reference.
	/// </summary>
	public delegate void DetailRetrievedDelegate(ICommunicationObject sender);
	public delegate ThrottledStreamWrapper[] SendAdditionalDataDelegate(Message msg, ReadMode mode);
	public delegate void MessageCallback(Message original, Message response);
	public delegate void ResetSocketTimeoutDelegate(int timeout);
	/// <summary>
	/// port is nullable, so an update can carry an address with no port.
	/// </summary>
	public delegate void UpdateConnectionDetails(string ip, int? port);
}
