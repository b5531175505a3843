/*
 * Carries a single access token string back as an IBaseResult.
 */
namespace DataContracts {
    public class AccessTokenResult : IBaseResult {
        public string AccessToken {
            get;
            set;
        }
    }
}
