using System;
using System.Collections.Generic;
using System.Threading;

namespace BelleFen.Application.Zander
{
	/// <summary>
	/// One Zander request or reply: a command, named parameters and an optional payload. A reply
	/// carries the Identifier of the request it answers.
	/// </summary>
	public class Packet : IDisposable
	{
		static int s_lastIdentifier;

		/// <summary>
		/// A new request, with the next identifier.
		/// </summary>
		public Packet(string command)
			: this((short)Interlocked.Increment(ref s_lastIdentifier), true, command, null, null)
		{
		}

		/// <summary>
		/// A failure reply answering the given identifier.
		/// </summary>
		public Packet(short identifier, string command)
			: this(identifier, false, command, null, null)
		{
		}

		public Packet(short identifier, bool success, string command, SortedList<string, object> parameters, byte[] payload)
		{
			Identifier = identifier;
			Success = success;
			Command = command;
			Parameters = parameters ?? new SortedList<string, object>();
			Payload = payload;
		}

		public short Identifier { get; private set; }

		public bool Success { get; set; }

		public string Command { get; private set; }

		public SortedList<string, object> Parameters { get; private set; }

		public byte[] Payload { get; set; }

		public void Dispose()
		{
			Payload = null;
		}
	}
}
