using System;
using System.Net;
using System.Text.RegularExpressions;

namespace AccessKit.Core;

public static class TextProcessor
{
    private static readonly Regex LineBreakTag = new(@"<br\s*/?>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex MarkupTag = new(@"</?[A-Za-z][^>]*>", RegexOptions.Compiled);
    private static readonly Regex Blanks = new(@"[ \t]+", RegexOptions.Compiled);

    /// <summary>The painted text as speech should get it. For example,
    /// "&lt;font color='#FFD700'&gt;130&lt;/font&gt;&amp;nbsp;up" becomes "130 up" and
    /// "A&lt;br&gt;&lt;br&gt;B" becomes "A\nB". Bracket tokens such as "[FP]" stay.</summary>
    public static string Clean(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        string s = LineBreakTag.Replace(text, "\n");
        s = MarkupTag.Replace(s, "");
        s = WebUtility.HtmlDecode(s).Replace('\u00A0', ' ');
        s = Blanks.Replace(s, " ");
        var lines = s.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return string.Join("\n", lines);
    }
}
