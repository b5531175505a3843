/*
 * Holds the domain, user name and password used for basic authentication of callbacks.
 */
namespace quatevio.Common.Callback.Authentication
{
	public class BasicAuthenticationOptions
	{
		public string Domain { get; set; }
		public string UserName { get; set; }
		public string Password { get; set; }
	}
}
