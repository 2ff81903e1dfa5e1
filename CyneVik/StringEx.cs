/*
 * Extension methods that turn text into numbers, flags and parts, and turn numbers back into text.
 * The link helpers share one path: ToRule unescapes the text, then REGEX_GETURL either collects
 * every link through its named group or replaces each link with SPLIT_KEY. That lets the text
 * between links be split out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

/// <summary>
/// 字符串扩展方法
/// </summary>
public static class StringEx
{
    /// <summary>
    /// Marker that DeleteAllUrl puts in place of each link and then splits on.
    /// </summary>
    private const string SPLIT_KEY = "2047A3C287A44004BA44C74BF46091D0";

    public static uint ToUint(this string value)
    {
        // Blank input gives 0; other text must be a full, in-range number or Convert throws.
        if (string.IsNullOrWhiteSpace(value))
            return 0;
        return Convert.ToUInt32(value);
    }

    public static int Toint(this string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return 0;
        return Convert.ToInt32(value);
    }

    public static byte ToByte(this string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return 0;
        // A number outside 0..255 throws OverflowException.
        return Convert.ToByte(value);
    }

    public static bool ToBool(this string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;
        // Matching is exact and case-sensitive: only "True" and "0" give true, and anything else,
        // "true" included, gives false.
        if (value == "True")
            return true;
        if (value == "False")
            return false;
        if (value == "0")
            return true;
        if (value == "1")
            return false;
        return false;
    }
    /// <summary>
    /// With these separators "a,b||c，d" splits into a, b, c and d, because empty entries are
    /// dropped by default.
    /// </summary>
    static string[] _separates = new string[] { "|", ",", "，", "&" };
    public static string[] SplitEx(this string value, StringSplitOptions options = StringSplitOptions.RemoveEmptyEntries)
    {
        return value.Split(_separates, options);
    }

    public static string ToRule(this string str)
    {
        // Each replacement runs once, in this order, so "&amp;lt;" ends as "&lt;", not "<".
        return str.Replace("\u202E", "").Replace("&lt;", "<").Replace("&gt;", ">").Replace("&amp;", "&").Replace("&quot;", "\"").Replace(" &copy;", "©").Replace("\\/", "/");

    }

    /// <summary>
    /// url正则表达式
    /// </summary>
    public const string REGEX_GETURL = @"(?<链接>(?:(?:ht|f)tps?):\/\/[\w\-]+(?:\.[\w\-]+)+(?:[A-Za-z0-9_\-\.,@?^=%&:\/~\+#]*[A-Za-z0-9_\-\.,@?^=%&:\/~\+#])?)";

    /// <summary>
    /// 从内容中提取所有url
    /// </summary>
    public static List<string> AnalysisUrl(this string content)
    {
        List<string> retVal = new List<string>();
        // Matching runs on the unescaped text, so links written with "\/" are found; duplicates
        // are kept in order of appearance.
        MatchCollection matches = Regex.Matches(content.ToRule(), REGEX_GETURL, RegexOptions.IgnoreCase);
        foreach (Match match in matches)
        {
            retVal.Add(match.Groups["链接"].Value);
        }
        return retVal;
    }


    /// <summary>
    /// 很粗暴,匹配所有的url相关的都去掉
    /// </summary>
    public static List<string> DeleteAllUrl(this string content)
    {
        string str = Regex.Replace(content.ToRule(), REGEX_GETURL, SPLIT_KEY, RegexOptions.IgnoreCase);
        List<string> list = str.Split(new string[] { SPLIT_KEY }, StringSplitOptions.RemoveEmptyEntries).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        return list;
    }

    public static bool Contains(this string str, string substring,
                                StringComparison comp)
    {
        if (substring == null)
            throw new Exception("字符串不能为空.");

        if (!Enum.IsDefined(typeof(StringComparison), comp))
            throw new Exception("StringComparison类型异常");

        // An empty substring matches at index 0, so the result is true.
        return str.IndexOf(substring, comp) >= 0;
    }

    /// <summary>
    /// 去掉字符串中所有的空格
    /// </summary>
    public static String ToAllTrim(this String value)
    {
        // \s also matches tabs and line breaks, so all whitespace is removed, not just spaces.
        return Regex.Replace(value, @"\s", "");
    }

    /// <summary>
    /// 替换emoji表情
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    public static String RemoveEmoji(this String value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }
        // Removes "%uD" plus any three following characters, then the listed symbols and every
        // U+FE0F.
        value = Regex.Replace(value, @"\%uD.{3}", "");
        value = Regex.Replace(value, "[👃☺\uFE0F☹\uFE0F☠\uFE0F✊✌\uFE0F☝✋✍\uFE0F♀\uFE0F♂\uFE0F]", "");

        var ch = value.ToCharArray();
        foreach (var t in ch)
        {
            var utf32Bytes = Encoding.UTF32.GetBytes(t.ToString());
            // Each char is encoded alone to UTF-32; if its first two bytes are 253 and 255, all
            // its occurrences are removed.
            if (utf32Bytes[0].ToString() == "253" && utf32Bytes[1].ToString() == "255")
            {
                value = value.Replace(t.ToString(), "");
            }
        }
        return value;
    }

    /// <summary>
    /// HttpUtility.UrlDecode
    /// </summary>
    /// <param name="value"></param>
    /// <param name="count"></param>
    /// <param name="encoding"></param>
    /// <returns></returns>
    public static String ToUrlDecode(this String value, Int32 count = 1, Encoding encoding = null)
    {
        // Each pass decodes the last result: "%2541" with count 2 gives "%41", then "A".
        for (var i = 0; i < count; i++) value = HttpUtility.UrlDecode(value, encoding ?? Encoding.UTF8);
        return value;
    }

    /// <summary>
    /// HttpUtility.UrlEncode
    /// </summary>
    /// <param name="value"></param>
    /// <param name="count"></param>
    /// <param name="encoding"></param>
    /// <returns></returns>
    public static String ToUrlEncode(this String value, Int32 count = 1, Encoding encoding = null)
    {
        // Each pass encodes the last result, so a space becomes "+" and then "%2b".
        for (var i = 0; i < count; i++) value = HttpUtility.UrlEncode(value, encoding ?? Encoding.UTF8);
        return value;
    }

    /// <summary>
    /// 格式化数值到小数点后两位
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    public static String ToValueFormat(this Decimal value)
    {
        // Rounds to two places without grouping, using the current culture's separator: 1234.567
        // gives "1234.57".
        return value.ToString("0.00");
    }

    public static String ToValueFormat(this Double value)
    {
        return value.ToString("0.00");
    }

    public static JObject JObjectParse(this string json)
    {
        try
        {
            return JObject.Parse(json);
        }
        catch (Exception ex)
        {
            // The raw input and the parser's message go into the new message; the original
            // exception is not attached.
            throw new Exception("数据格式不合法,数据 => " + json + ",错误 => " + ex.Message);
        }
    }

    public static bool IsJson(this string json)
    {
        try
        {
            // Only a top-level object passes, so "[1]" returns false.
            JObject.Parse(json);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 验证IP正则表达式
    /// </summary>
    public static bool ValidateIPAddress(this string ipAddress)
    {
        if (string.IsNullOrWhiteSpace(ipAddress)) return false;

        var regex =
            new Regex(
                @"^(([0-9]|[1-9][0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])\.){3}([0-9]|[1-9][0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])$");

        if (ipAddress != "")
        {
            if (regex.IsMatch(ipAddress.Trim()))
                return true;

            return false;
        }
        return false;
    }
}
