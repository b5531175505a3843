/*
 * Checks storage encryption inside the test process rather than through the running service. The
 * first test writes a global config with three applications, one per encryption type, and loads it
 * through ServiceSetup so the service registry can resolve them. It then round-trips one upload
 * through each application, with Vault keys served by VaultStandInServer on a free port. The
 * second test drives XmlFileKeyProviderEncrypter directly and rewrites its key file between calls
 * to switch which key is active.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using FileHoster.Services;
using VaultStandIn;
using xyzmo.Sdk.Encryption.Encrypters;
using Xunit;

namespace Tests
{
    public class EncryptionTests
    {
        /// <summary>
        /// These are two fixed 32-byte keys, bytes 1 to 32 and 101 to 132, written as base64 into
        /// the key files below.
        /// </summary>
        private static readonly string Key1 = Convert.ToBase64String(Enumerable.Range(1, 32).Select(i => (byte) i).ToArray());
        private static readonly string Key2 = Convert.ToBase64String(Enumerable.Range(101, 32).Select(i => (byte) i).ToArray());

        /// <summary>
        /// Builds one application element. Its token is the id plus -token, its files go under
        /// storagePath, and its encryption block names a type, a location (key file path or Vault
        /// address) and one active key name.
        /// </summary>
        private static string Application(string id, string storagePath, string type, string location, string keyName) =>
            $@"<application id=""{id}""><token>{id}-token</token><storage type=""fileSystem""><path>{storagePath}</path>
                 <encryption><type>{type}</type><location>{location}</location><activeEncryptionKeys><keyName>{keyName}</keyName></activeEncryptionKeys>
                 <checkKeyStateAfterMinutes>5</checkKeyStateAfterMinutes><keyCacheCapacity>10</keyCacheCapacity></encryption></storage></application>";

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void StoredFileComesBackUnderEachEncryptionType()
        {
            using (var temp = new TempFolder())
            {
                File.WriteAllText(temp.File("keys.xml"), $"<encryptionKeys><key name=\"k1\">{Key1}</key></encryptionKeys>");
                File.WriteAllText(temp.File("vault.xml"), $"<vault token=\"t\"><key name=\"v1\">{Key2}</key></vault>");
                var vaultAddress = $"http://127.0.0.1:{FreePort()}/";
                Environment.SetEnvironmentVariable("VAULT_TOKEN", "t");
                File.WriteAllText(temp.File("_global.xml"),
                    "<global><configValues><database><dbMode>MsSql</dbMode><connectionString>Server=localhost;Database=x</connectionString></database>" +
                    "<jobs><cleanupIntervalInHours>0</cleanupIntervalInHours></jobs>" +
                    Application("none", temp.File("none"), "none", "", "") +
                    Application("xmlfile", temp.File("xmlfile"), "xmlfile", temp.File("keys.xml"), "k1") +
                    Application("vault", temp.File("vault"), "vault", vaultAddress, "v1") +
                    "</configValues></global>");

                using (new VaultStandInServer(vaultAddress, temp.File("vault.xml")))
                {
                    // Reading the configuration fills the service registry. The reader is disposed
                    // at once, yet the resolver fetched next still serves the three applications.
                    ServiceSetup.ConfigurationReader(temp.File("_global.xml")).Dispose();
                    var resolver = ServiceRegistry<IBaseService>.Get<IApplicationResolver>();
                    var upload = Encoding.UTF8.GetBytes("contract text, signed twice");
                    foreach (var type in new[] { "none", "xmlfile", "vault" })
                    {
                        var application = resolver.GetApplicationByToken(type + "-token");
                        var stored = application.StoreFile(Guid.NewGuid(), upload);
                        // The stored location is relative to the application's storage folder,
                        // which is temp.File(type) here.
                        var onDisk = File.ReadAllBytes(Path.Combine(temp.File(type), stored.Location));

                        // Only type none leaves the bytes on disk equal to the upload; xmlfile and
                        // vault must change them.
                        Assert.Equal(type != "none", !onDisk.SequenceEqual(upload));
                        // Decrypting with the identifier returned at storage time must give back
                        // the exact upload for every type.
                        Assert.Equal(upload, application.GetFileContent(stored.Location, stored.EncryptionIdentifier));
                    }
                }
            }
        }

        [Fact]
        public void KeyThatIsNoLongerActiveStillDecryptsAndUnknownKeyFails()
        {
            using (var temp = new TempFolder())
            {
                var keyFile = temp.File("keys.xml");
                // At first only old is active because new carries active="false", and both names
                // are passed to the encrypter.
                File.WriteAllText(keyFile, $"<encryptionKeys><key name=\"old\">{Key1}</key><key name=\"new\" active=\"false\">{Key2}</key></encryptionKeys>");
                var encrypter = new XmlFileKeyProviderEncrypter(keyFile, new[] { "old", "new" }, 0, 10);
                var data = Encoding.UTF8.GetBytes("stored before the key change");

                Assert.Equal("old", encrypter.GetEncryptionKeyIdentifier());
                var encrypted = encrypter.Encrypt(data, "old");
                // Two encryptions of the same data under the same key must differ somewhere past
                // their first 16 bytes.
                Assert.NotEqual(encrypted.Skip(16), encrypter.Encrypt(data, "old").Skip(16));

                // The flags are swapped so that new is active. The very next call reports new, so
                // the encrypter reads the file again between these calls.
                File.WriteAllText(keyFile, $"<encryptionKeys><key name=\"old\" active=\"false\">{Key1}</key><key name=\"new\">{Key2}</key></encryptionKeys>");
                Assert.Equal("new", encrypter.GetEncryptionKeyIdentifier());
                // Data encrypted under a key that is no longer active still decrypts when that key
                // is named. A name that is not in the file throws KeyNotFoundException.
                Assert.Equal(data, encrypter.Decrypt(encrypted, "old"));
                Assert.Throws<KeyNotFoundException>(() => encrypter.Decrypt(encrypted, "missing"));
            }
        }
    }
}
