using System;

namespace BelleFen.Application.Exceptions
{
	/// <summary>The exception that is thrown when a fatal application error occurs, and a restart of the application with elevation is required.</summary>
	public class RestartRequiredException : Exception
	{
		/// <summary>Initializes a new instance of the RestartRequiredException class.</summary>
		public RestartRequiredException(bool needPermissions, string format, params object[] args) : base(string.Format(format, args))
		{
			NeedPermissions = needPermissions;
		}

		/// <summary>Initializes a new instance of the RestartRequiredException class.</summary>
		public RestartRequiredException(bool needPermissions, Exception innerException, string format, params object[] args) : base(string.Format(format, args), innerException)
		{
			NeedPermissions = needPermissions;
		}

		public bool NeedPermissions { get; private set; }
	}
}
