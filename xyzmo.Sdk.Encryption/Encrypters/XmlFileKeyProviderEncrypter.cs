using System;
using System.Linq;
using System.Xml.Linq;

namespace xyzmo.Sdk.Encryption.Encrypters
{
    /// <summary>
    /// Reads its keys from an XML key file: &lt;encryptionKeys&gt;&lt;key name="..." active="true"&gt;
    /// base64 AES key&lt;/key&gt;&lt;/encryptionKeys&gt;. A key without the active attribute is active.
    /// </summary>
    public class XmlFileKeyProviderEncrypter : KeyProviderEncrypter
    {
        private readonly string _location;

        public XmlFileKeyProviderEncrypter(string location, string[] activeEncryptionKeys, int checkKeyStateAfterMinutes, int keyCacheCapacity)
            : base(activeEncryptionKeys, checkKeyStateAfterMinutes, keyCacheCapacity)
        {
            _location = location;
        }

        protected override EncryptionKey ReadKey(string keyName)
        {
            var element = XElement.Load(_location).Elements("key").FirstOrDefault(e => (string) e.Attribute("name") == keyName);
            if (element == null) return null;
            return new EncryptionKey
            {
                Key = Convert.FromBase64String(element.Value.Trim()),
                Active = (bool?) element.Attribute("active") ?? true
            };
        }
    }
}
