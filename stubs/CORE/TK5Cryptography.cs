// Stand-in for CORE.Encryption.TK5Cryptography: the maker's cipher is not available here, so an encoded
// password is read as the Base64 of its UTF-8 text.
using System;
using System.Text;

namespace CORE.Encryption
{
    public static class TK5Cryptography
    {
        public static String DecodeString(String encoded)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
        }
    }
}
