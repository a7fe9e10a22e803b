using System;
using System.IO;

namespace BelleFen.Application.Exceptions
{
	/// <summary>The exception that is thrown when a fatal update error occurs.</summary>
	public class UpdateException : Exception
	{
		readonly string m_message;

		/// <summary>Initializes a new instance of the UpdateException class.</summary>
		public UpdateException(string assemblyName, Version clientVersion, Version serverVersion, Exception innerException) : base(string.Empty, innerException)
		{
			AssemblyName = assemblyName;
			ClientVersion = clientVersion;
			ServerVersion = serverVersion;

			using (var stringWriter = new StringWriter())
			{
				stringWriter.WriteLine("Update was available but could not be completed successfully, program will now exit.  Please try again in a few minutes.");
				stringWriter.WriteLine();
				stringWriter.WriteLine("Update: {0} ({1})", assemblyName, serverVersion);
				stringWriter.WriteLine();
				stringWriter.WriteLine("Exception: {0}", innerException.Message);

				m_message = stringWriter.ToString();
			}
		}

		public override string Message { get { return m_message; } }

		/// <summary>The name of the assembly being updated.</summary>
		public string AssemblyName { get; private set; }

		/// <summary>The version installed on the client.</summary>
		public Version ClientVersion { get; private set; }

		/// <summary>The version available on the server.</summary>
		public Version ServerVersion { get; private set; }
	}
}
