/*
 * Plain holder for a session record: an id string, an opaque byte payload, the owning account id,
 * creation and update times, and a handler name, all exposed as unchecked get/set properties with
 * no packing of its own.
 */
using System;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
	public class Session
	{
		private string _sessionid;
		private byte[] _sessiondata;
		private DateTime _created;
		private long _accountid;
		private DateTime _updated;
		private string _handler;

		public Session ()
		{
		}

		public string SessionId {
			get { return _sessionid; }
			set { _sessionid = value; }
		}

		public byte[] SessionData {
			get { return _sessiondata; }
			set { _sessiondata = value; }
		}

		public DateTime CreatedDate {
			get { return _created; }
			set { _created = value; }
		}

		public long AccountId {
			get { return _accountid; }
			set { _accountid = value; }
		}

		public string Handler {
			get { return _handler; }
			set { _handler = value; }
		}

		public DateTime Updated {
			get { return _updated; }
			set { _updated = value; }
		}
	}
}
