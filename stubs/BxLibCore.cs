// Stand-in for the maker's BxLibCore, which can't be had here: an encoded string is stored as
// Base64 of its UTF-8 text.
using System;
using System.Text;

namespace BxLibCore
{
    public static class TXStringEncoder
    {
        public static string Decode(string s)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(s));
        }
    }
}
