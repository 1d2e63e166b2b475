/*
 * Pads a string into a fixed-width byte field after encoding it with the system default encoding,
 * aligned to either side, and rejects text longer than the field.
 */
using System;
using System.Text;

namespace GeneralLibrary
{
    public class Gereral
    {
        /// <summary>
        /// 把src按定长len填入buf，不足部分以fill补齐
        /// </summary>
        /// <param name="mode">0 文字在前补位在后，其他 补位在前</param>
        /// <returns>0 成功，-1 超长</returns>
        public static int BufToByte(string src, byte[] buf, int len, char fill, int mode)
        {
            byte[] data = Encoding.Default.GetBytes(src);
            if (data.Length > len)
            {
                return -1;
            }
            for (int i = 0; i < len; i++)
            {
                buf[i] = (byte)fill;
            }
            // Example: "54" into width 6 gives "54    " with mode 0 and "    54" with any other
            // mode. The length check counts bytes, not characters, so multibyte text takes more of
            // the field, and buf must hold at least len bytes.
            Array.Copy(data, 0, buf, mode == 0 ? 0 : len - data.Length, data.Length);
            return 0;
        }
    }
}
