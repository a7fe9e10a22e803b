using System;

namespace BelleFen.Application.Exceptions
{
	/// <summary>The exception that is thrown when a fatal initialization error occurs.</summary>
	public class InitException : Exception
	{
		/// <summary>Initializes a new instance of the InitException class.</summary>
		public InitException(string format, params object[] args) : base(string.Format(format, args))
		{

		}

		/// <summary>Initializes a new instance of the InitException class.</summary>
		public InitException(Exception innerException, string format, params object[] args) : base(string.Format(format, args), innerException)
		{

		}
	}
}
