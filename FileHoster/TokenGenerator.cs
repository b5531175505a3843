/*
 * Builds random tokens from a 58-character alphabet, taking one byte from a cryptographic random
 * generator for each character.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace FileHoster
{
    public static class TokenGenerator
    {
        public static string GetToken(int length = 15)
        {
            var rng = new RNGCryptoServiceProvider();
            var data = new byte[length];
            rng.GetNonZeroBytes(data);
            rng.Dispose();

            var result = new StringBuilder(length);
            foreach (var b in data)
            {
                // Bytes are non-zero, so each lies between 1 and 255 before the modulo; a byte of
                // 60 gives 60 % 58 = 2, which selects 'c'.
                result.Append(AllowedTokenDigits[b % AllowedTokenDigitsLength]);
            }

            return result.ToString();
        }

        private static readonly string AllowedTokenDigits = "abcdefghijklmnopqrstuvwxyz234567ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        private static readonly int AllowedTokenDigitsLength = AllowedTokenDigits.Length;
        private static readonly Random Random = new Random();
    }
}
