using System;
using System.Net.Http;
using VaultSharp;
using VaultSharp.Core;
using VaultSharp.V1.AuthMethods.Token;
using xyzmo.Sdk.Encryption.Encrypters;

namespace xyzmo.Sdk.Encryption.Vault
{
    /// <summary>
    /// Reads its keys from a HashiCorp Vault server at location: each key is the KV version 2
    /// secret "secret/&lt;key name&gt;" with the fields "key" (base64 AES key) and optionally
    /// "active". The token comes from the VAULT_TOKEN environment variable.
    /// </summary>
    public class VaultKeyProviderEncrypter : KeyProviderEncrypter
    {
        private const string MountPoint = "secret";
        private readonly IVaultClient _vaultClient;

        public VaultKeyProviderEncrypter(string location, string[] activeEncryptionKeys, int checkKeyStateAfterMinutes, int keyCacheCapacity)
            : base(activeEncryptionKeys, checkKeyStateAfterMinutes, keyCacheCapacity)
        {
            var token = new TokenAuthMethodInfo(Environment.GetEnvironmentVariable("VAULT_TOKEN"));
            _vaultClient = new VaultClient(new VaultClientSettings(location, token)
            {
                // VaultSharp's own handler on .NET Framework is WinHTTP, which Mono does not have.
                MyHttpClientProviderFunc = handler => new HttpClient(new HttpClientHandler())
            });
        }

        protected override EncryptionKey ReadKey(string keyName)
        {
            try
            {
                var secret = _vaultClient.V1.Secrets.KeyValue.V2.ReadSecretAsync(keyName, mountPoint: MountPoint).GetAwaiter().GetResult();
                var data = secret.Data.Data;
                return new EncryptionKey
                {
                    Key = Convert.FromBase64String(data["key"].ToString()),
                    Active = !data.TryGetValue("active", out var active) || Convert.ToBoolean(active.ToString())
                };
            }
            catch (VaultApiException ex) when (ex.HttpStatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return null;
            }
        }
    }
}
