/*
 * Extension helpers that turn fixed-size, zero-padded buffers into strings, ending the text at the
 * first zero element.
 */
using System.Linq;
using System.Text;

namespace KInstallNet.Common {
    static class StringEx {
        /// <summary>
        /// Decodes ASCII bytes starting at offset, up to the first zero byte or maxLength bytes,
        /// whichever comes first. For example, bytes 'A','B',0,'C' with offset 0 and maxLength 4
        /// give "AB". Reading past the end of the buffer throws IndexOutOfRangeException.
        /// </summary>
        public static string AsciiBytesToString(this byte[] buffer, int offset, int maxLength) {
            int end = offset + maxLength;
            for (int i = offset; i < end; i++) {
                if (buffer[i] == 0) {
                    return System.Text.Encoding.ASCII.GetString(buffer, offset, i - offset);
                }
            }
            return System.Text.Encoding.ASCII.GetString(buffer, offset, maxLength);
        }

        /// <summary>
        /// Copies characters up to, but not including, the first NUL. An array with no NUL is
        /// copied whole, and an empty array gives string.Empty.
        /// </summary>
        public static string CharsToString(this char[] buffer) {
            int iMax = buffer.Length;
            if( iMax == 0 )
                return string.Empty;

            StringBuilder sb = new StringBuilder();
            for(int i = 0; i < iMax; i++) {
                if( buffer[i] == 0 )
                    break;
                sb.Append( buffer[i] );
            }

            return sb.ToString();
        }
    }

}
