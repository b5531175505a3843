/*
 * Callback authentication option that carries basic credentials. Its Type defaults to Basic, which
 * the sender uses to send with a basic Authorization header.
 */
using quatevio.Common.Callback.Authentication;

namespace quatevio.Common.Callback
{
	public class CallbackAuthenticationOptionBasic : ICallbackAuthenticationOption
	{
		public BasicAuthenticationOptions Options { get; set; }

		public CallbackAuthenticationType Type { get; set; } = CallbackAuthenticationType.Basic;
		public string UrlPattern { get; set; }
		public int OrderIndex { get; set; }
	}
}
