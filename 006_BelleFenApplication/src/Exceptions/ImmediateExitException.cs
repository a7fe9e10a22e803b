using System;

namespace BelleFen.Application.Exceptions
{
	/// <summary>The exception that is thrown when a fatal application error occurs.</summary>
	public class ImmediateExitException : Exception
	{
		/// <summary>Initializes a new instance of the ImmediateExitException class.</summary>
		public ImmediateExitException(string format, params object[] args) : base(string.Format(format, args))
		{

		}

		/// <summary>Initializes a new instance of the ImmediateExitException class.</summary>
		public ImmediateExitException(Exception innerException, string format, params object[] args) : base(string.Format(format, args), innerException)
		{

		}
	}
}
