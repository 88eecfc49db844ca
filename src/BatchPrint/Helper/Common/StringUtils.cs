/*
 * Shortens long strings for display by cutting out their middle.
 */
namespace Helper.Common
{
    public static class StringUtils
    {
        /// <summary>
        /// 保留首尾、把中间换成省略符，使结果不超过 max_length 个字符。
        /// 例如 ("abcdefghij", 7, "...") 得到 "ab...ij"。
        /// </summary>
        public static string TruncateMiddle(string text, int max_length, string ellipsis)
        {
            if (text == null || text.Length <= max_length)
            {
                return text;
            }
            int keep = max_length - ellipsis.Length;
            if (keep <= 0)
            {
                return ellipsis.Substring(0, max_length);
            }
            // When the number of kept characters is odd, the head gets the extra one:
            // ("abcdefghij", 6, "...") keeps 3, head 2, tail 1, giving "ab...j".
            int head = (keep + 1) / 2;
            return text.Substring(0, head) + ellipsis + text.Substring(text.Length - (keep - head));
        }
    }
}
