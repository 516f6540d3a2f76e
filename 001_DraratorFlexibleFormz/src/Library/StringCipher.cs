// Stand-in: StringCipher of the maker's shared library decodes the licence keys. No key is decoded
// here; every call refuses, so the licence check reports the key as not valid.
using System;

namespace Drarator.Library
{
    public static class StringCipher
    {
        public static string Decrypt(string cipherText, string passPhrase)
        {
            throw new NotSupportedException("Licence keys cannot be decoded here.");
        }
    }
}
