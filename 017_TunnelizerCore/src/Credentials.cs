/*
 * Pairs an email address and password; Presenter uses each instance's identity to mark one login
 * session.
 */
namespace Tunnelizer.Core
{
	public class Credentials
	{
		public Credentials()
		{
		}

		public Credentials(string emailAddress, string password)
		{
			EmailAddress = emailAddress;
			Password = password;
		}

		public string EmailAddress { get; set; }
		public string Password { get; set; }
	}
}
