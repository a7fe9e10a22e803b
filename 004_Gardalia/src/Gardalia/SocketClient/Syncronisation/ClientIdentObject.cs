/*
 * Requests a client identity over the communication channel and holds the reply until a waiting
 * caller reads it. The Message property builds the request. It asks for a new identity, or, when a
 * takeover client was given, asks to reassign that client to this machine. TransmissionComplete or
 * TransmissionFail then records the outcome and signals the wait object from the factory. After
 * that, Client, Error, TooManyClients and ExistingClients can be read.
 */
using Gardalia.Communications;
using Gardalia.Objects;
using Gardalia.Interfaces;

namespace Gardalia.SocketClient.Syncronisation
{
    public class ClientIdentObject : ICommunicationObject, ILogName, ICommunicationObjectInfo
    {
				private const string LOGNAME = "ClientIdentObject";
        private string _computerIdentifier;
        private string _clientname;
        private Client[] _clients = null;
        private Client _client = null;
        private IWaitObject _event;

        /// <summary>
        /// Starts true, so reading Error before any reply arrives reports a failure.
        /// </summary>
        private bool _error = true;
        private bool _toomanyclients = false;

        Client _takeoverident;

        /// <param name="machinename">The machine name of the client</param>
        /// <param name="ComputerIdentifier">The unique identifier of the computer</param>
        /// <param name="takeoverident">The client data of the original computer that we are taking over</param>
				/// <param name="factory">A factory for creating classes that can differ between platforms</param>
        public ClientIdentObject(string machinename, string ComputerIdentifier, Client takeoverident, IFactory factory)
        {
            this._clientname = machinename;
            this._takeoverident = takeoverident;
            this._computerIdentifier = ComputerIdentifier;
            // Created unsignalled; only TransmissionComplete or TransmissionFail signal it.
            _event = factory.GetWaitObject(false);
        }

        #region ICommunicationObject Members

        public Client[] ExistingClients
        {
					get
					{
						return _clients;
					}
        }

        public bool TooManyClients
        {
					get
					{
						return _toomanyclients;
					}
        }

        public IWaitObject Event
        {
					get
					{
						return _event;
					}
        }

        public Client Client
        {
					get
					{
						return _client;
					}
        }

        public bool Error
        {
					get
					{
						return _error;
					}
        }

        public bool TransmissionComplete(Message msg)
        {
            // Clears the previous outcome first, so a reply with an unrecognised code leaves
            // Client null and Error true.
            _client = null;
            _error = true;

            try
            {
                switch (msg.Code)
                {
                    case MessageCode.ClientIdent:
                        // Only the first data element is used to build the assigned Client.
                        _client = new Client(msg.Data[0]);
                        _error = false;
                        break;
                    // For this code every data element becomes one Client in ExistingClients, and
                    // Error is false because the reply code was recognised.
                    case MessageCode.TooManyClients:
                        _toomanyclients = true;
                        _error = false;
                        _clients = new Client[msg.Data.Length];
                        for (int idx = 0; idx < msg.Data.Length; idx++)
                        {
                            _clients[idx] = new Client(msg.Data[idx]);
                        }
                        break;
                    default:
                        _error = true;
                        break;
                }
            }
            finally
            {
                // Signalled in finally, so a waiter wakes even if building a Client from the data
                // throws.
                _event.Set();
            }

            return true;
        }

        public Message Message
        {
            get
            {
                Message res;
                // Without a takeover client the request carries only this machine's Client; with
                // one, the takeover Client comes first and this machine's Client second.
                if (_takeoverident == null)
                {
                    res = new Message(MessageCode.GetNewClientIdent,
                                                                new Client(_clientname) { CompIdent = this._computerIdentifier });
                }
                else
                {
                    res = new Message(MessageCode.ReassignClient,
                                                                _takeoverident,
                                                                new Client(_clientname) { CompIdent = this._computerIdentifier });
                }
                return res;
            }
        }


        public SyncDirection Direction
        {
					get
					{
						return SyncDirection.Information;
					}
        }

        public string DisplayName
        {
					get
					{
						return null;
					}
        }

        public event DetailRetrievedDelegate OnDetailsRetrieved;

        public event ResetSocketTimeoutDelegate OnResetTimeout;

				public event UpdateConnectionDetails OnUpdateConnection;

				public void TransmissionFail(FailureReason reason, string message)
        {
					// Set the event
					_error = true;
					// Wakes the waiter the same way a reply does; the caller tells the two apart
					// by reading Error.
					_event.Set();
        }

        public string UniqueIdentifier
        {
					get
					{
						return "";
					}
        }

        public event GetAdditionalDataDelegate OnGetAdditionalData;

        public event SendAdditionalDataDelegate OnSendAdditionalData;

        public event CloseDataPortDelegate OnCloseDataPort;

        public event GetPassPhraseDelegate OnGetPassPhrase;

        public event GetInitVectorDelegate OnGetInitVector;

        #endregion

        #region ILogName Members

        public string LogName
        {
					get
					{
						return LOGNAME;
					}
        }

        #endregion


    }
}
