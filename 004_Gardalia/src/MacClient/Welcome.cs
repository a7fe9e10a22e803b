/*
 * Drives sign-in and first setup over one encrypted SocketClient. dialog_OnVerifyAccount sends the
 * credentials, copies the returned account and settings into the per-user configuration, writes a
 * brand logo and sets the Dialog_* flags that tell the setup UI which steps to show.
 * dialog_OnSetupClientIdent registers the machine, the cache setters change storage options, and
 * dialog_OnComplete closes the connection and then either quits or passes RootId on. The URL
 * builders read the account kept by the VerifyAccount wrappers, so they fall back to defaults
 * until a verification has run.
 */
using System;
using System.Drawing;
using System.IO;

using Gardalia.Base;
using Gardalia.DSyncCore;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.Objects.Security;
using Gardalia.Security;
using Gardalia.SocketClient;

using Gardalia.SocketClient.Syncronisation;

using Gardalia.Exceptions;
using Gardalia.Lib;
using System.Xml;
using Gardalia.Objects.ControlPanel;
using Gardalia.Mac;
using File = System.IO.File;

namespace MacClient
{
    public class Welcome
    {
        /// <summary>
        /// The one connection used for both verification and client-ident requests;
        /// dialog_OnComplete closes it.
        /// </summary>
        private SocketClient _client;

        private IFactory _factory;

        private Account _account;

        private string _driveletter;

        /// <summary>
        /// client_OnAuthenticationRequired hands _username and _password to the socket when it asks
        /// for login details, so both must be set before any Send.
        /// </summary>
        protected string _username = string.Empty;

        private string _password = string.Empty;

        private bool _success = true;
        
        /// <summary>
        /// Set by dialog_OnComplete and cleared by Error and PresyncError.
        /// </summary>
        private bool _canstart = false;

        /// <summary>
        /// Set when a cache exists with no record of a pre-sync, or when a root-id handler throws;
        /// read through Integrity.
        /// </summary>
        protected bool _integrity = false;

        public bool Integrity
        {
            get { return _integrity; }
        }

        public bool CanStart { get { return _canstart; } }

        public bool Success
        {
            get { return _success; }
        }
        public Welcome(string serverAddress, IFactory factory)
        {
            _factory = factory;
            _client = new SocketClient(serverAddress, null , true, true, factory.GetSystemTools(null));
            _client.EncryptTransfers = true;
            _client.ConnectTimeouts = 10000;
            _client.DisableOfflineMonitor = true;
			_client.Encryption = new Encryption();
            // When the server asks for credentials, the stored username and password are supplied.
            // An authentication failure shows the error view through Dialog_ShowError(false).
            _client.OnAuthenticationRequired += new AuthenticationRequiredEvent(client_OnAuthenticationRequired);
            _client.OnAuthenticationFail += new AuthenticationFailEvent(client_OnAuthenticationFail);
            _client.ForceNoIdentChecking = true;
        }

        ~Welcome()
        {
            _client = null;
        }

        public event MacClient.StartPreSyncDelegate OnStartPreSync;

        public event MacClient.QuitDelegate OnQuit;

        /// <summary>
        /// Raised with RootId once setup is accepted; if a handler throws, the integrity flag is
        /// set instead (see SetBriefcaseRootId).
        /// </summary>
        public event Action<string> OnSetBriefcaseRootId;

        public void Run(bool skiptopresync)
        {
        }

        /// <summary>
        /// Set only by a successful verification, from the server's reply.
        /// </summary>
        public string RootId { get; private set; }

        public void WaitForShow()
        {
        }

        public string CacheFolder
        {
            get { return ""; }
        }

        public void Error()
        {
            // Both error paths clear _canstart; the argument passed to Dialog_ShowError separates
            // a pre-sync failure from other errors.
            Dialog_ShowError(false);
            _canstart = false;
        }

        public void PresyncError()
        {
            Dialog_ShowError(true);

            _canstart = false;
        }

        public void DeleteCacheFolder()
        {
            // Any exception from reading the configuration or deleting the folder is swallowed, so
            // deletion is best effort.
            try
            {
                var config = GetConfiguration(_username);

                // With no cache name the whole cache folder is the target; otherwise the path is
                // CacheFolder/LDFolderName/CacheName. Example: "/c", "L" and "ab000042" give
                // "/c/L/ab000042".
                string cachePath = config.CacheName == string.Empty ? config.CacheFolder : Path.Combine(config.CacheFolder, Path.Combine(config.LDFolderName, config.CacheName));

                if (Directory.Exists(cachePath))
                {
                    Directory.Delete(cachePath, true);
                }
            }
            catch
            {
            }
        }

        public void dialog_OnEnableGardalia(bool obj)
        {
            // Uses the configuration built without a username, unlike the cache setters, which
            // pass _username.
            var config = GetConfiguration();
            config.EnableBriefcase = obj;
        }

        /// <summary>
        /// Returns ConnectionError, InvalidAccount, Failed or Verified. Only Verified fills both
        /// out values and updates the configuration, the logo file and the Dialog_* flags.
        /// </summary>
        public VerifyResult dialog_OnVerifyAccount(string username, string password, out Account account, out AccountSettings settings)
        {
            account = null;

            settings = null;

            // Earlier results are cleared and the typed credentials stored first, because Send can
            // trigger client_OnAuthenticationRequired, which reads them.
            _account = null;

            _username = username;

            _password = password;

            var config = GetConfiguration(username); 
            
            // An empty stored ClientIdent is sent as null.
            var verifyObject = new VerifyObject(username, password, config.ClientIdent == "" ? null : config.ClientIdent, _factory);

            // Makes up to three attempts. An exception from Send skips straight to the next
            // attempt, and a reply without Error ends the loop early. If all three attempts throw
            // or report Error, the result below is ConnectionError.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    _client.Send(verifyObject);
                    // Waits up to 15 seconds for the reply; after that the loop tests Error as the
                    // object currently holds it.
                    verifyObject.Event.WaitOne(15000, false);
                }
                catch (OfflineException)
                {
                    continue;
                }
                catch (Exception e)
                {
                    Logging.LogError("An error occurred while connecting to the servers:\r\n\r\n" + e.ToString());
                    continue;
                }
                if (!verifyObject.Error)
                {
                    break;
                }
            }

            if (verifyObject.Error)
            {
                return VerifyResult.ConnectionError;
            }
            // An Invalid reply still returns the account but no settings. VerifyAccount then
            // reports that account's status, while the URL builders use the default domain.
            if (verifyObject.Invalid)
            {
                account = verifyObject.Account;
                _account = account;
                return VerifyResult.InvalidAccount;
            }
            else if (!verifyObject.Verified)
            {
                return VerifyResult.Failed;
            }
            else if (verifyObject.Account == null || verifyObject.Account.Status != AccountStatus.Active)
            {
                // A verified reply with no account, or with an account that is not Active, also
                // counts as invalid and leaves the out account null.
                return VerifyResult.InvalidAccount;
            }
            else if (verifyObject.Verified)
            {
                // The drive letter is fetched first but goes into the configuration only when
                // options are shown.
                var driveLetter = GetDriveLetter("L:");
                settings = verifyObject.Settings;
                account = verifyObject.Account;
                _account = account;
                // From here on the server's username and password replace the typed ones for later
                // authentication.
                _username = account.Username;
                _password = account.Password;

                RootId = verifyObject.RootId;

                Logging.LogVerbose("LanveVan.Welcome calling UpdateRegistryUsernameByAccountId");
                // Links the account id to its username on the host side before the user-key check
                // below.
                UpdateRegistryUserNamesByAccountId(account.Id, account.Username);

                // Options are offered only when the host has no key for this username. The
                // missing-cache check further down can turn them on again.
                Dialog_ShowOptions = !UserKeyExists(account.Username);
                LastUsedUserName = account.Username;
                
                // Reloaded under the account's username rather than the typed one.
                config = GetConfiguration(account.Username);

                config.AccountId = account.Id;
                config.FirstName = account.FirstName;
                config.LastName = account.LastName;
                // The configuration keeps the password as typed, while _password now holds
                // account.Password.
                config.Password = password;
                config.AllowBackup = settings.BackupEnabled;
                config.AllowBriefcase = settings.GardaliaEnabled;
                config.AllowSharing = settings.SharingEnabled;
                config.BaseDomain = settings.Domain.Length > 0 ? settings.Domain : "cloudfiles.example";
                config.BaseDomain = settings.Domain.Length > 0 ? settings.Domain : "cloudfiles.example";
                // An empty domain or support address falls back to a built-in default.
                config.SupportEmail = settings.SupportEmail.Length > 0 ? settings.SupportEmail : "support@helpdesk.example";
                // Brand 0 is stored as 1, so the logo file name always uses a non-zero brand.
                config.BrandID = (account.BrandId == 0) ? 1 : account.BrandId;
                // Team folders are shown only for business users whose settings enable them.
                config.ShowTeamFolders = (account.Type == AccountType.BusinessUser && settings.TeamFoldersEnabled);
                config.AccountType = account.Type;

                // Drive letter, throttles and backup are reset only when options are shown, so
                // existing users keep their earlier choices.
                if (Dialog_ShowOptions)
                {
                    config.DriveLetter = driveLetter;
                    config.ThrottleBytesDown = 0;
                    config.ThrottleBytesUp = 0;
                    config.EnableBackup = settings.BackupEnabled;
                }

                string brandingfolder = GetBrandingPath();
                if (!Directory.Exists(brandingfolder))
                    Directory.CreateDirectory(brandingfolder);
                // Named by config.BrandID; for example, account.BrandId 0 gives logo-1.bmp.
                string logoName = Path.Combine(brandingfolder, "logo-" + config.BrandID + ".bmp");

                Logging.LogDetail("Thumbnail Length is " + verifyObject.Image.Thumbnail.Length + ", BrandId is " + verifyObject.Image.DataId);
                // The server thumbnail is written only when it is non-empty and its DataId equals
                // account.BrandId; otherwise the bundled default is written. With BrandId 0, a
                // thumbnail tagged 0 is kept and written as logo-1.bmp.
                if ((verifyObject.Image.Thumbnail.Length == 0) || (verifyObject.Image.DataId != account.BrandId))
                {
                    if (File.Exists(logoName))
                    {
                        File.Delete(logoName);
                    }

                    using (var fs = new FileStream(logoName, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                    {
                        // Only brands 2 and 15 have their own bundled logo; every other id,
                        // including 0, uses logo-1.
                        int brandid = (account.BrandId == 2) ? 2 :
                                      (account.BrandId == 15) ? 15 :
                                      1;
                        var logo = new byte[0];
                        // The bundled resource is read into a buffer the size of the stream and
                        // copied into the logo file. If the resource cannot be opened, the
                        // exception leaves this method after the logo file has been created empty.
                        using (var stream = GetDefaultBrandImage(brandid))
                        {
                            logo = new byte[stream.Length];
                            stream.Read(logo, 0, logo.Length);
                            fs.Write(logo, 0, logo.Length);
                            stream.Close();
                        }
                        fs.Flush();
                        fs.Close();
                    }
                }
                else
                {
                    Logging.LogDetail("Writing thumbnail to " + logoName);
                    using (var fs = new FileStream(logoName, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                    {
                        fs.Write(verifyObject.Image.Thumbnail, 0, verifyObject.Image.Thumbnail.Length);
                        fs.Flush();
                        fs.Close();
                    }
                }

                // When both TeamFoldersEnabled and GardaliaEnabled are off, pre-sync is skipped.
                if (!settings.TeamFoldersEnabled && !settings.GardaliaEnabled)
                {
                    Dialog_NoPreSync = true;
                }

                // An unset cache folder takes the value of the CacheFolder property.
                if (String.IsNullOrEmpty(config.CacheFolder))
                {
                    config.CacheFolder = CacheFolder;
                }

                // update cache
                config.CacheName = GetCachePath(verifyObject.Server.DBId, account.Id);

                // The cache name is the server DB id plus a zero-padded account id (see
                // GetCachePath). If that folder is missing under CacheFolder/LDFolderName, options
                // are shown again.
                if (!Directory.Exists(Path.Combine(config.CacheFolder, Path.Combine(config.LDFolderName,config.CacheName))))
                {
                    Dialog_ShowOptions = true;

                }
                // update integrity check status
                if ((config.LastDownSync.Length == 0) && (config.PreSyncTime.Length == 0) && (Directory.Exists(Path.Combine(config.CacheFolder, Path.Combine(config.LDFolderName, config.CacheName)))))
                {
                    // this is when the client has never had a pre sync, but has a cache..
                    _integrity = true;
                    // A cache with neither LastDownSync nor PreSyncTime means an integrity check
                    // instead of a pre-sync. A recorded down-sync plus a cache only skips the
                    // pre-sync. With no cache, NoPreSync keeps whatever value it had earlier.
                    Dialog_IntegrityCheckRequired = true;
                    Dialog_NoPreSync = true;
                }
                else if ((config.LastDownSync.Length != 0) && (Directory.Exists(Path.Combine(config.CacheFolder, Path.Combine(config.LDFolderName, config.CacheName)))))
                {
                    // client has a pre sync and it has a cache, so no presync required..
                    Dialog_NoPreSync = true;
                }

                _driveletter = driveLetter;

                Console.WriteLine("Current client Ident is {0}, verifyObject.ClientIdentValid is {1}", config.ClientIdent, verifyObject.ClientIdentValid);
                // A client ident is needed when none is stored or the server did not accept the
                // stored one.
                Dialog_NeedsClientIdent = (config.ClientIdent == string.Empty || !verifyObject.ClientIdentValid);
                Dialog_DriveLetter = driveLetter;
                return VerifyResult.Verified;
            }
            else
            {
                return VerifyResult.Failed;
            }
        }

        private void client_OnAuthenticationRequired(out LoginDetails logindetails)
        {
            logindetails = new LoginDetails(_username, _password);
        }

        private void client_OnAuthenticationFail(Message msg)
        {
            Dialog_ShowError(false);
        }

        /// <summary>
        /// Registers this machine by sending the machine name, the stored ComputerIdentifier and an
        /// optional client to take over. Uses the same three-attempt, 15-second pattern as
        /// verification.
        /// </summary>
        public ClientIdentResponse dialog_OnSetupClientIdent(string machinename, Client takeoverident)
        {
            var config = GetConfiguration();

            var clientIdentObject = new ClientIdentObject(machinename, config.ComputerIdentifier, takeoverident, _factory);
            
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    _client.Send(clientIdentObject);
                    clientIdentObject.Event.WaitOne(15000, false);
                }
                catch (OfflineException)
                {
                    continue;
                }
                catch (Exception e)
                {
                    Logging.LogError("An error occurred while connecting to the servers:\r\n\r\n" + e.ToString());
                    continue;
                }
                if (!clientIdentObject.Error)
                {
                    break;
                }
            }
            if (clientIdentObject.Error)
            {
                return new ClientIdentResponse(ClientIdentResult.Failed);
            }
            if (clientIdentObject.TooManyClients)
            {
                // The account's existing clients come back with this result, for use as
                // takeoverident on a later call.
                return new ClientIdentResponse(ClientIdentResult.TooManyClients, clientIdentObject.ExistingClients);
            }
            else
            {
                // On success, the UniqueId assigned by the server becomes the configuration's
                // ClientIdent.
                config.ClientIdent = clientIdentObject.Client.UniqueId;
                return new ClientIdentResponse(ClientIdentResult.Success);
            }
        }

        public void SetBriefcaseRootId()
        {
            // An exception from any handler is swallowed and reported through Integrity instead.
            try
            {
                if (OnSetBriefcaseRootId != null)
                    OnSetBriefcaseRootId(RootId);
            }
            catch 
            {
                _integrity = true;
            }
        }

        /// <summary>
        /// Ends setup. The socket is closed in both cases; declining raises OnQuit, and accepting
        /// clears FirstRun and passes RootId on.
        /// </summary>
        public void dialog_OnComplete(bool canstart)
        {
            _canstart = canstart;
            _client.Close();
            if (canstart == false)
            {
                if (OnQuit != null)
                {
                    OnQuit();
                }
            }
            else
            {
                var config = GetConfiguration();
                config.FirstRun = false;
                SetBriefcaseRootId();
            }
        }

        protected void _dialog_OnSetGardaliaOptions(CacheOption option)
        {

            // Maps the chosen option onto StoreLocally and the local limits. StoreSmallLocal keeps
            // files online but sets a lower limit of 5120. Option values not listed leave the
            // configuration unchanged.
            var config = GetConfiguration(_username);
            switch (option)
            {
                case CacheOption.StoreLocal:
                    config.StoreLocally = true;
                    config.LocalLowerLimit = 0;
                    config.LocalUpperLimit = 0;
                    break;
                case CacheOption.StoreOnline:
                    config.StoreLocally = false;
                    config.LocalLowerLimit = 0;
                    config.LocalUpperLimit = 0;
                    break;
                case CacheOption.StoreSmallLocal:
                    config.StoreLocally = false;
                    config.LocalLowerLimit = 5120;
                    config.LocalUpperLimit = 0;
                    break;
            }
        }


        protected IBackupSetProxy _dialog_OnGetBackupProxy()
        {
            IBackupSetProxy setproxy = null;
            return setproxy;
        }

        protected void dialog_OnStartPreSync()
        {
            if (OnStartPreSync != null)
                OnStartPreSync(RootId);
        }

        private void _client_OnEnteringOfflineMode()
        {
            Dialog_ShowError(false);
        }

        protected void _dialog_OnSetGardaliaCacheLocation(string location)
        {
            // Repeats the never-synced-but-cached check from verification for the new location. It
            // can set the integrity flags but never clears them.
            var config = GetConfiguration(_username);

            config.CacheFolder = location;

            // update integrity check status
            if ((config.LastDownSync.Length == 0) && (config.PreSyncTime.Length == 0) &&
                (Directory.Exists(Path.Combine(config.CacheFolder, Path.Combine(config.LDFolderName,config.CacheName)))))
            {
                // this is when the client has never had a pre sync, but has a cache..
                _integrity = true;
                Dialog_IntegrityCheckRequired = true;
                Dialog_NoPreSync = true;
            }
        }

        public bool Dialog_NoPreSync { get; set; }

        public bool Dialog_IntegrityCheckRequired { get; set; }

        public bool Dialog_NeedsClientIdent { get; set; }

        public bool Dialog_ShowOptions { get; set; }

        public int TeamFolderCount { get; set; }

        public event GetTeamFolderCountDelegate OnGetTeamFolderCount;

        internal void _dialog_OnGetTeamFolderCount(object obj)
        {
            // TeamFolderCount keeps its old value when no handler is attached.
            if (OnGetTeamFolderCount != null)
            {
                TeamFolderCount = OnGetTeamFolderCount();
            }
        }

        public string Dialog_DriveLetter { get; set; }

        public string GetDriveLetter(string drive)
        {
            string name = string.Empty;
            return name;
        }

        public string GetBrandingPath()
        {
            // A per-user folder under Library/Application Support in the home directory, built by
            // joining strings.
            string brandingfolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile) +
                "/Library/Application Support/Gardalia";

            return brandingfolder;
        }

        /// <summary>
        /// Asks the host for the application resources folder, then opens the brand's bundled logo
        /// read-only. The caller owns the returned stream, and a missing file throws from the
        /// FileStream constructor.
        /// </summary>
        public Stream GetDefaultBrandImage(int brandid)
        {
            Stream file;

            ResponseHandler.ResponseStart(ResponseType.eGetPathToApplicationResources);
            var logopath = ResponseHandler.ResponseExecuteString();
            ResponseHandler.ResponseExecuteCompleted();

            if (brandid == 2)
            {
                logopath = Path.Combine(logopath, "logo-2.bmp");
                file = new FileStream(logopath, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            else if (brandid == 15)
            {
                logopath = Path.Combine(logopath, "logo-15.bmp");
                file = new FileStream(logopath, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            else
            {
                logopath = Path.Combine(logopath, "logo-1.bmp");
                file = new FileStream(logopath, FileMode.Open, FileAccess.Read, FileShare.Read);
            }

            return file;
        }

        public string GetCachePath(string serverid, int accountid)
        {
            // Appends the account id, padded to at least six digits, to the server id. Example:
            // "ab" and 42 give "ab000042"; 1234567 keeps all seven digits.
            string cachepath = string.Format("{0}{1:000000}", serverid, accountid);
            return cachepath;
        }

        public IConfiguration GetConfiguration()
        {
            // Each call builds a new Configuration object; the overload below passes the username
            // in.
            var configuration = new Configuration();
            return configuration;
        }

        public IConfiguration GetConfiguration(string username)
        {
            var configuration = new Configuration(username);

            return configuration;
        }

        public string LastUsedUserName
        {
            get
            {
                // Read and written through a static member of Configuration, not through any
                // single instance.
                return Configuration.LastUsedUserName;
            }

            set
            {
                Configuration.LastUsedUserName = value;
            }
        }

        public bool UserKeyExists(string username)
        {
            ResponseHandler.ResponseStart(ResponseType.eUserKeyExists);
            ResponseHandler.ResponseSetArgument("Username", username);
            var response = ResponseHandler.ResponseExecuteInt();
            ResponseHandler.ResponseExecuteCompleted();
            // The host replies with an integer, and only 1 counts as the key existing.
            return (response == 1);
        }

        public void Dialog_ShowError(bool presync)
        {
        }

        protected void UpdateRegistryUserNamesByAccountId(int accountid, string username)
        {
            Logging.LogVerbose("Preparing mono call for eUpdateRegistryUsername");
            ResponseHandler.ResponseStart(ResponseType.eUpdateRegistryUsername);
            ResponseHandler.ResponseSetArgument("Username", username);
            ResponseHandler.ResponseSetIntArgument("accountid", accountid);
            // The reply is logged and not otherwise used.
            int response = ResponseHandler.ResponseExecuteInt();
            Logging.LogVerbose("Repsonse is: " + response);
            ResponseHandler.ResponseExecuteCompleted();
        }

        public void Finished()
        {
            SetBriefcaseRootId();
        }

        public void SetCacheLocation(string location)
        {
            this._dialog_OnSetGardaliaCacheLocation(location);
        }

        public void SetCacheSettings(int cacheOption)
        {
            // The raw integer is cast to CacheOption, so a value outside the known options reaches
            // the switch and changes nothing.
            this._dialog_OnSetGardaliaOptions((CacheOption)cacheOption);
        }

        public ClientIdentResponse GetClientIdent(string machineName, Client TakeOverIdent)
        {
            ClientIdentResponse response = dialog_OnSetupClientIdent(machineName, TakeOverIdent);
            return response;
        }

        /// <summary>
        /// Filled by the VerifyAccount wrappers for the URL builders below; both stay null until a
        /// verification has run.
        /// </summary>
        private AccountSettings accountSettings;
        
        private Account verifiedAccount;
        
        public VerifyResult VerifyAccount(string username, string password, out AccountStatus accountStatus, out AccountType accountType)
        {
            VerifyResult result = dialog_OnVerifyAccount(username, password, out verifiedAccount, out accountSettings);
            // A null account (connection error, failure, or an invalid account sent without
            // details) reports Unknown for both status and type.
            accountStatus = verifiedAccount != null ? verifiedAccount.Status : AccountStatus.Unknown;
            accountType = verifiedAccount != null ? verifiedAccount.Type : AccountType.Unknown;
            return result;
        }

        public VerifyResult VerifyAccount(string username, string password)
        {
            VerifyResult result = dialog_OnVerifyAccount(username, password, out verifiedAccount, out accountSettings);
            return result;
        }

        public string MaintenanceURL()
        {
            // Empty until an account is verified; the domain falls back to the default when no
            // settings were received.
            string accountURL = verifiedAccount == null ? "" : string.Format("https://{0}.{1}/alogin/{2}", verifiedAccount.SubDomain, accountSettings == null ? "cloudfiles.example" : accountSettings.Domain, verifiedAccount.AutoLogin);
            return accountURL;
        }

        public string VerifyAccountUpgradeURL()
        {
            string accountURL = "";
            
            // Three cases: no account gives the signup address, a Sharing account uses a fixed
            // host, and any other account uses its own subdomain.
            if (verifiedAccount == null)
            {
                accountURL = "https://signup.cloudfiles.example";
            }
            else
            {
                if (verifiedAccount.Type == AccountType.Sharing)
                {
                    accountURL = string.Format("https://files.cloudfiles.example/alogin/{0}/clientfail/", verifiedAccount.AutoLogin);
                }
                else
                {
                    accountURL = string.Format("https://{0}.{1}/alogin/{2}/clientfail/",
                                               verifiedAccount.SubDomain,
                                               accountSettings == null ? "cloudfiles.example" : accountSettings.Domain,
                                               verifiedAccount.AutoLogin);
                }
            }
            return accountURL;
        }

        public string GetSettingsURL()
        {
            string accountURL;
            // Needs both a subdomain and an auto-login token, or the result is empty; a missing or
            // empty settings domain falls back to the default.
            if (verifiedAccount == null || string.IsNullOrEmpty(verifiedAccount.SubDomain) || string.IsNullOrEmpty(verifiedAccount.AutoLogin))
            {
                accountURL = "";
            }
            else
            {
                accountURL = string.Format("https://{0}.{1}/alogin/{2}/settings/",
                                                                    verifiedAccount.SubDomain,
                                                                    accountSettings == null || string.IsNullOrEmpty(accountSettings.Domain) ? "cloudfiles.example" : accountSettings.Domain,
                                                                    verifiedAccount.AutoLogin);
            }
            return accountURL;
        }

        public string GetWebPortalURL()
        {
            string portalURL;
            // Without an account, the domain comes from the settings or the default. With one, it
            // comes from a fresh configuration's BaseDomain rather than from the settings.
            if (verifiedAccount == null)
            {
                portalURL = string.Format("http://www.{0}/", accountSettings == null ? "cloudfiles.example" : accountSettings.Domain);
            }
            else
            {
                IConfiguration config = GetConfiguration();
                portalURL = string.Format("http://{0}.{1}/", verifiedAccount.SubDomain, config.BaseDomain);
            }

            return portalURL;
        }
	}
}
