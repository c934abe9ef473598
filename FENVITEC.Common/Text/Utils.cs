using System.Text;

namespace FENVITEC.Common.Text
{
    public static class Utils
    {
        /// <summary>
        /// Bytes 0x20 to 0x7E as text, every other byte as &lt;XX&gt; in hex, e.g. "AUDIT&lt;0D&gt;&lt;0A&gt;".
        /// </summary>
        public static string BytesToPrintableString(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in bytes)
            {
                if (b >= 0x20 && b <= 0x7E) { sb.Append((char)b); }
                else { sb.AppendFormat("<{0:X2}>", b); }
            }
            return sb.ToString();
        }
    }
}
