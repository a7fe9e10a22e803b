/*
 * Two delegate types with identical signatures, each returning address book entries.
 */
using System.Collections.Generic;
using Gardalia.Objects;

namespace Gardalia.Delegates
{
	public delegate List<AddressBookEntry> GetAddressBookEntriesDelegate();

	public delegate List<AddressBookEntry> GetAddressBookEntries();
}
