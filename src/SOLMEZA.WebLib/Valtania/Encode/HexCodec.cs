using System;
using System.Text;

/*
 * Provides a mechanism to encode and decode data in a similar fashion to the
 * mechanism provided by Convert.ToBase64String and Convert.FromBase64String.
 * This class is quite specific to the use case of encoding and decoding hex
 * encoded data which is passed as a string representation.  It doesn't support
 * formatting of the string with spaces, tabs, line-breaks, etc...
 */

namespace Valtania.Encode
{
    public class HexCodec
    {
        public static string HexEncode( byte[] input )
        {
            if (input == null)
                throw new ArgumentNullException("input");

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < input.Length; ++i)
            {
                // X2 gives two uppercase digits per byte, e.g. 10 becomes "0A", so output length
                // is always twice the input length; an empty array gives an empty string.
                sb.Append(input[i].ToString("X2"));
            }

            return sb.ToString();
        }

        public static byte[] HexDecode( string input )
        {
            if (input == null)
                throw new ArgumentNullException("input");

            // An odd length would leave a half byte, e.g. "ABC" is rejected.
            if((input.Length&1) != 0)
                throw new ArgumentOutOfRangeException("input", input, "hex string must contain an even number of bytes");

            byte[] res = new byte[input.Length / 2];
            for (int i = 0; i < input.Length; i += 2)
            {
                // Each pair is parsed on its own; HexNumber also allows leading and trailing white
                // space, so a pair such as " F" still parses.
                res[i / 2] = Byte.Parse(input.Substring(i, 2), System.Globalization.NumberStyles.HexNumber);
            }
            return res;
        }
    }
}
