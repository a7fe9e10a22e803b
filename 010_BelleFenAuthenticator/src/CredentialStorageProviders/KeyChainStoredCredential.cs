/*
 * Represents a credential read from the keychain and hands every field to the base constructor; a
 * null creation time throws InvalidOperationException from created.Value.
 */
using System;

namespace BelleFen.Authenticator.CredentialStorageProviders
{
	public class KeyChainStoredCredential
		: StoredCredential
	{
		public KeyChainStoredCredential (String key, String server, String username, String password, String domain, DateTime? created)
			: base (key, server, username, password, domain, created.Value)
		{
		}
	}
}
