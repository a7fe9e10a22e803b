using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace BelleFen.Authenticator.CredentialStorageProviders
{
	/// <summary>
	/// Credential store for Unix: an XML file in the user's application data folder
	/// (BelleFen/Credentials.xml) that only the user may read or write (mode 0600).
	/// </summary>
	public class FileCredentialStorageProvider
		: CredentialStorageProviderBase
	{
		private readonly SortedList<string, FileStoredCredential> m_credentials = new SortedList<string, FileStoredCredential> (StringComparer.OrdinalIgnoreCase);

		public static string StorePath
		{
			get { return Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "BelleFen", "Credentials.xml"); }
		}

		protected override bool IsAvailable
		{
			get { return BelleFen.SystemInformation.OperatingSystem.PlatformID == BelleFen.SystemInformation.PlatformID.Unix; }
		}

		protected override void Initialize ()
		{
			lock (m_credentials) {
				m_credentials.Clear ();
				if (!File.Exists (StorePath)) {
					return;
				}

				var document = new XmlDocument ();
				document.Load (StorePath);
				foreach (XmlElement element in document.DocumentElement.GetElementsByTagName ("Credential")) {
					var created = DateTime.Parse (element.GetAttribute ("Created"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
					var credential = new FileStoredCredential (element.GetAttribute ("Key"), element.GetAttribute ("Server"), element.GetAttribute ("Username"),
						element.InnerText, element.GetAttribute ("Domain"), created);
					m_credentials [credential.Key] = credential;
				}
			}
		}

		protected override StoredCredential OnGetCredential (string key)
		{
			lock (m_credentials) {
				FileStoredCredential credential;
				return m_credentials.TryGetValue (key, out credential) ? credential : null;
			}
		}

		protected override bool OnHasCredential (string key)
		{
			lock (m_credentials) {
				return m_credentials.ContainsKey (key);
			}
		}

		protected override StoredCredential OnAdd (string key, string server, string username, string password, string domain = null)
		{
			lock (m_credentials) {
				var credential = new FileStoredCredential (key, server, username, password, domain ?? String.Empty, DateTime.Now);
				m_credentials [key] = credential;
				Save ();
				return credential;
			}
		}

		protected override bool OnRemove (string key)
		{
			lock (m_credentials) {
				bool removed = m_credentials.Remove (key);
				Save ();
				return removed;
			}
		}

		public override IEnumerator<StoredCredential> GetEnumerator ()
		{
			lock (m_credentials) {
				return m_credentials.Values.Cast<StoredCredential> ().ToList ().GetEnumerator ();
			}
		}

		private void Save ()
		{
			var document = new XmlDocument ();
			var root = document.AppendChild (document.CreateElement ("Credentials"));
			foreach (var credential in m_credentials.Values) {
				var element = (XmlElement)root.AppendChild (document.CreateElement ("Credential"));
				element.SetAttribute ("Key", credential.Key);
				element.SetAttribute ("Server", credential.Server);
				element.SetAttribute ("Domain", credential.Domain);
				element.SetAttribute ("Username", credential.Username);
				element.SetAttribute ("Created", credential.Created.ToString ("o", CultureInfo.InvariantCulture));
				element.InnerText = credential.Password;
			}

			Directory.CreateDirectory (Path.GetDirectoryName (StorePath));
			string temp = StorePath + ".tmp";
			using (var stream = new FileStream (temp, new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite })) {
				document.Save (stream);
			}
			File.SetUnixFileMode (temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
			File.Move (temp, StorePath, true);
		}
	}

	public class FileStoredCredential
		: StoredCredential
	{
		public FileStoredCredential (String key, String server, String username, String password, String domain, DateTime created)
			: base (key, server, username, password, domain, created)
		{
		}
	}
}
