/*
 * Creates a business share, returning success and giving the new share details and an account list
 * through out parameters.
 */
using System.Collections.Generic;
using Gardalia.Objects;

namespace Gardalia.Delegates
{
	public delegate bool CreateBusinessShareDelegate( GardaliaFileData toShare, string sharename, ShareType sharetype, List<AddressBookEntry> users, string message, out ShareDetails newshare, out List<Account> newusers );
}
