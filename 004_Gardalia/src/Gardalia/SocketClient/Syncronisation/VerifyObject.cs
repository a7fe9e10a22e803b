#region namespace declarations
using System;

using Gardalia.Communications;
using Gardalia.Interfaces;
using Gardalia.Objects;

#endregion

namespace Gardalia.SocketClient.Syncronisation
{
    public class VerifyObject : ICommunicationObject
    {
        //The logname
        private const string LOGNAME = "VerifyObject";

        //Login details
        private string _username;
        private string _password;
        private string _clientid;
        private string _rootid;
        private bool _invalid;

        //The account object
        private Account _account;
        private AccountSettings _settings;
        private ThumbnailData _img;
        private ServerDetails _server;

		private BillingDetailsWrapper _billingDetails;

        //Wait obj
        private IWaitObject _event = null;

        /// <summary>
        /// Constructor taking the login details
        /// </summary>
        /// <param name="username">The username</param>
        /// <param name="password">The password</param>
        /// <param name="clientid">The unique client Id</param>
        public VerifyObject(string username, string password, string clientid, IFactory factory)
        {
            _username = username;
            _password = password;
            _clientid = clientid;
            _applicationBrandID = factory.ApplicationBrandID;

            _event = factory.GetWaitObject(false);

			LoginDetails ld = null;

			// Without a client id, the login details are built from the username and password
			// only.
			if (_clientid != null)
			{
				ld = new LoginDetails(_username, _password, _clientid);
			}
			else
			{
				ld = new LoginDetails(_username, _password);
			}

			// The client type goes into the login details before the message is built from them.
			ld.Type = factory.ClientType;

            _message = new Message(MessageCode.VerifyAccount, ld);
        }

        #region public properties
        
		private bool _clientidentvalid = false;
        /// <summary>
        /// Are we valid, have we verified the login details
        /// </summary>
        public bool Verified
        {
            get { return _verified; }
        }
        private bool _verified = false;

        /// <summary>
        /// The root id
        /// </summary>
        public string RootId
        {
            get { return _rootid; }
        }

        /// <summary>
        /// Do we have an error
        /// </summary>
        public bool Error
        {
            get { return _error; }
        }
        /// <summary>
        /// Starts as true so that a check that never gets a usable reply reads as an error.
        /// </summary>
        private bool _error = true;

        public bool Invalid
        {
            get { return _invalid; }
        }

        public bool ClientIdentValid
        {
            get { return _clientidentvalid; }
        }
        
        /// <summary>
        /// The waiting event object
        /// </summary>
        public IWaitObject Event
        {
            get { return _event; }
        }

        /// <summary>
        /// The account object
        /// </summary>
        public Account Account
        {
            get { return _account; }
        }

        /// <summary>
        /// The account settings
        /// </summary>
        public AccountSettings Settings
        {
            get { return _settings; }
        }

        /// <summary>
        /// The image data
        /// </summary>
        public ThumbnailData Image
        {
            get { return _img; }
        }


        /// <summary>
        /// The server to connect to
        /// </summary>
        public ServerDetails Server
        {
            get { return _server; }
        }

		public BillingDetailsWrapper BillingDetails
		{
			get { return _billingDetails; }
			private set { _billingDetails = value; }
		}
        #endregion

        /// <summary>
        /// Delegate to handle the complete packed, parses packet building up the properties of this class
        /// </summary>
        /// <param name="msg">The return message</param>
        /// <returns>ok</returns>
        public bool TransmissionComplete(Message msg)
        {
            bool ret = true;

            try
            {
                // The return value drives the exchange: false means send the request now held in
                // _message and call back with its reply, true means the check is over. The chain
                // runs VerifyAccount, then GetServerDetails, GetAccountSettings, GetBriefcaseRoot
                // and finally GetBillingDetails.
                switch (msg.Code)
                {
                    //Success
                    case MessageCode.LoginSuccess:
                        _account = new Account(msg.Data[0]);

                        // A login for an account of another brand is handled like a failed login.
                        // ret stays true, so no further requests are sent. A brand id of 0 turns
                        // this check off.
                        if (_account != null && _applicationBrandID != 0 && _account.BrandId != _applicationBrandID)
                        {
                            _error = false;
                            _verified = false;
                            _clientidentvalid = false;
                            break;
                        }

                        _error = false;
                        _verified = true;
                        _clientidentvalid = true;

                        //We now want the server details
                        _message = new Message(MessageCode.GetServerDetails);
                        ret = false;
                        break;

                    case MessageCode.LoginFail:
                        _error = false;
                        _verified = false;
                        _clientidentvalid = false;
                        break;

                    // The login itself was accepted but the client ident was not. The chain
                    // carries on so that server, settings, root and billing are still fetched, and
                    // ClientIdentValid is left false.
                    case MessageCode.InvalidClientIdent:
                        _account = new Account(msg.Data[0]);

                        //Not an error, just login details wrong
                        _error = false;
                        _verified = true;
                        _clientidentvalid = false;

                        //We now want the server details
                        _message = new Message(MessageCode.GetServerDetails);
                        ret = false;
                        break;
                  
                    case MessageCode.ServerDetails:
                        _message = new Message(MessageCode.GetAccountSettings);
                        _server = new ServerDetails(msg.Data[0]);
                        _error = false;
                        ret = false;
                        break;

                    case MessageCode.AccountSettings:
                        _settings = new AccountSettings(msg.Data[0]);
                        // The settings reply carries two items: the settings first and the picture
                        // second.
                        _img = new ThumbnailData(msg.Data[1]);
                        _message = new Message(MessageCode.GetBriefcaseRoot);
                        ret = false;
                        break;

                    case MessageCode.GetBriefcaseRoot:
                        _rootid = new StringWrapper(msg.Data[0]).Value;
                        //We have what we want, now get the billing details
                        _message = new Message(MessageCode.GetBillingDetails);
                        ret = false;
                        break;

					case MessageCode.GetBillingDetails:
						// ret stays true here, so this is the last reply of a successful chain.
						BillingDetails = new BillingDetailsWrapper(msg.Data[0]);
						//We are good, continue.
						break;

					
					case MessageCode.InvalidAccount:
					case MessageCode.InvalidAccountType:
                        // These replies may carry no data, in which case any account read earlier
                        // is kept.
                        if (msg.Data.Length > 0)
                        {
                            _account = new Account(msg.Data[0]);
                        }
                        _error = false;
                        _verified = false;
		                // Invalid is set only when the account is known and belongs to this brand,
		                // or when no brand is configured. Otherwise the caller sees an unverified
		                // login without the invalid flag.
		                _invalid = _account != null && (_applicationBrandID==0 || _account.BrandId==_applicationBrandID);
                        ret = true;
                        break;

                    case MessageCode.InvalidRequest:

                        //If the message is a request for account settings, then we are dealing
                        //with a free account, or someone not able to get these details.
                        //nothing is wrong. Create the default objects
                        if (_message.Code == MessageCode.GetAccountSettings)
                        {
                            _settings = new AccountSettings();
                            // Free accounts get default settings and an empty picture so that both
                            // properties are set.
                            _img = new ThumbnailData(0, new byte[] { }, null, null);
                            _message = new Message(MessageCode.GetBriefcaseRoot);
                            ret = false;
                        }
                        //If the request is for a root directory, then the client has logged in
                        //with a 32 digit number only. This probably means the username of the
                        //account has been changed. The request will fail, but everything is ok.
                        //The client will have to go off and find the root id for this account
                        //before being able to synchronise.
                        else if (_message.Code == MessageCode.GetBriefcaseRoot)
                        {
                            _rootid = "00000000000000000000000000000000";
                        }
						//We can get billing details if the account is a free account, so we need to send
						//back the response, to say, no billing details avaliable.
						else if (_message.Code == MessageCode.GetBillingDetails)
						{
							// No billing details for this account; callers should expect a null
							// BillingDetails.
							BillingDetails = null;
						}
                        else
                        {
                            // Any other refused request ends the check as an error.
                            _verified = false;
                            _error = true;
                            _clientidentvalid = false;
                        }
                        break;

                    default:
                        // An unexpected reply code ends the check as an error, because ret stays
                        // true.
                        _verified = false;
                        _error = true;
                        _clientidentvalid = false;
                        break;
                }
            }
            finally
            {
                // This runs after every reply, including the intermediate ones that return false,
                // and also when parsing throws. Waiting code therefore has to read the flags
                // rather than treat the signal as success.
                _event.Set();
            }
            return ret;
        }

        #region ICommunicationObject Members

        /// <summary>
        /// The message object
        /// </summary>
        public Message Message
        {
            get { return _message; }
        }
        private Message _message;

        public SyncDirection Direction
        {
            get { return SyncDirection.Information; }
        }

        public string DisplayName
        {
            get { return null; }
        }

        public event DetailRetrievedDelegate OnDetailsRetrieved;
        public event ResetSocketTimeoutDelegate OnResetTimeout;
        public event UpdateConnectionDetails OnUpdateConnection;

        /// <summary>
        /// Called when something goes wrong
        /// </summary>
        public void TransmissionFail(FailureReason reason, String message)
        {
            // A transport failure clears the verified state and still signals the waiting code, so
            // it does not wait forever.
            _verified = false;
            _error = true;
            _clientidentvalid = false;
            _event.Set();
        }

		public string UniqueIdentifier
        {
            get { return string.Empty; }
        }
        #endregion

		private readonly int _applicationBrandID;
        
        #region ICommunicationObject Members


        public event GetAdditionalDataDelegate OnGetAdditionalData;

        public event SendAdditionalDataDelegate OnSendAdditionalData;

        #endregion

        #region ICommunicationObject Members


        public event CloseDataPortDelegate OnCloseDataPort;

        #endregion

        #region ICommunicationObject Members


        public event GetPassPhraseDelegate OnGetPassPhrase;

        public event GetInitVectorDelegate OnGetInitVector;

        #endregion

        #region ILogName Members

        public string LogName
        {
            get { return VerifyObject.LOGNAME; }
        }

        #endregion
    }
}
