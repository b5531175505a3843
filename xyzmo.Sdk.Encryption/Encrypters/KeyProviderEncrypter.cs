using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace xyzmo.Sdk.Encryption.Encrypters
{
    /// <summary>
    /// A named AES key and whether new content may be encrypted with it.
    /// </summary>
    public class EncryptionKey
    {
        public byte[] Key { get; set; }
        public bool Active { get; set; }
    }

    /// <summary>
    /// AES encryption with named keys from a key provider. New content takes the first configured
    /// active key that the provider marks active; any key the provider still holds decrypts. Each
    /// result is the IV followed by the cipher text, and the identifier is the key's name.
    /// </summary>
    public abstract class KeyProviderEncrypter : AbstractEncrypter
    {
        private readonly string[] _activeEncryptionKeys;
        private readonly TimeSpan _checkKeyStateAfter;
        private readonly int _keyCacheCapacity;
        private readonly Dictionary<string, Tuple<EncryptionKey, DateTime>> _keyCache = new Dictionary<string, Tuple<EncryptionKey, DateTime>>();
        private readonly Queue<string> _keyCacheOrder = new Queue<string>();
        private readonly object _lock = new object();

        protected KeyProviderEncrypter(string[] activeEncryptionKeys, int checkKeyStateAfterMinutes, int keyCacheCapacity)
        {
            _activeEncryptionKeys = activeEncryptionKeys ?? new string[0];
            _checkKeyStateAfter = TimeSpan.FromMinutes(checkKeyStateAfterMinutes);
            _keyCacheCapacity = Math.Max(1, keyCacheCapacity);
        }

        /// <summary>
        /// Reads the named key from the provider; null when the provider has no such key.
        /// </summary>
        protected abstract EncryptionKey ReadKey(string keyName);

        public override string GetEncryptionKeyIdentifier()
        {
            var keyName = _activeEncryptionKeys.FirstOrDefault(name => GetKey(name)?.Active == true);
            if (keyName == null)
            {
                throw new InvalidOperationException($"None of the keys '{string.Join(",", _activeEncryptionKeys)}' is available and active");
            }
            return keyName;
        }

        public override byte[] Encrypt(byte[] data, string encryptionKeyIdentifier)
        {
            using (var aes = CreateAes(encryptionKeyIdentifier))
            using (var output = new MemoryStream())
            {
                aes.GenerateIV();
                output.Write(aes.IV, 0, aes.IV.Length);
                using (var cryptoStream = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    cryptoStream.Write(data, 0, data.Length);
                }
                return output.ToArray();
            }
        }

        public override byte[] Decrypt(byte[] data, string encryptionKeyIdentifier)
        {
            using (var aes = CreateAes(encryptionKeyIdentifier))
            {
                var iv = new byte[aes.BlockSize / 8];
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                {
                    return decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
                }
            }
        }

        private Aes CreateAes(string keyName)
        {
            var key = GetKey(keyName) ?? throw new KeyNotFoundException($"Encryption key '{keyName}' does not exist");
            var aes = Aes.Create();
            aes.Key = key.Key;
            return aes;
        }

        /// <summary>
        /// A cached key is read again once its state is older than checkKeyStateAfterMinutes; the
        /// oldest entry leaves the cache when it is full.
        /// </summary>
        private EncryptionKey GetKey(string keyName)
        {
            if (string.IsNullOrWhiteSpace(keyName)) return null;
            lock (_lock)
            {
                if (_keyCache.TryGetValue(keyName, out var cached) && DateTime.UtcNow - cached.Item2 < _checkKeyStateAfter)
                {
                    return cached.Item1;
                }

                var key = ReadKey(keyName);
                if (key == null)
                {
                    _keyCache.Remove(keyName);
                    return null;
                }

                if (!_keyCache.ContainsKey(keyName))
                {
                    _keyCacheOrder.Enqueue(keyName);
                    while (_keyCacheOrder.Count > _keyCacheCapacity)
                    {
                        _keyCache.Remove(_keyCacheOrder.Dequeue());
                    }
                }
                _keyCache[keyName] = Tuple.Create(key, DateTime.UtcNow);
                return key;
            }
        }
    }
}
