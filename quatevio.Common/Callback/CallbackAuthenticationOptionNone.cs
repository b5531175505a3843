/*
 * Callback authentication option for sending callbacks without credentials. Its Type defaults to
 * None.
 */
namespace quatevio.Common.Callback
{
	public class CallbackAuthenticationOptionNone : ICallbackAuthenticationOption
	{
		public CallbackAuthenticationType Type { get; set; } = CallbackAuthenticationType.None;
		public string UrlPattern { get; set; }
		public int OrderIndex { get; set; }
	}
}
