/*
 * Provides the search normalization used for file names and keywords, and builds AND-style keyword
 * predicates from it.
 */
using System.Text;

namespace MitsumoriHelper.Mcp;

public static class Text
{
    /// <summary>検索用に正規化する（NFKC・空白除去・小文字化）。</summary>
    public static string Normalize(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var nfkc = s.Normalize(NormalizationForm.FormKC).ToLowerInvariant();
        var sb = new StringBuilder(nfkc.Length);
        // For example, "ＡＢ Ｃ" becomes "abc".
        foreach (char c in nfkc) if (!char.IsWhiteSpace(c)) sb.Append(c);
        return sb.ToString();
    }

    /// <summary>空白区切りの複数語を AND で照合する述語を作る。</summary>
    public static Func<string, bool> Matcher(string keyword)
    {
        var words = keyword.Split(new[] { ' ', '\u3000' }, StringSplitOptions.RemoveEmptyEntries)
                           .Select(Normalize)
                           .Where(w => w.Length > 0)
                           .ToArray();
        // Every word must occur in the normalized target, so a keyword with no words matches
        // everything.
        return target =>
        {
            string t = Normalize(target);
            return words.All(w => t.Contains(w, StringComparison.Ordinal));
        };
    }
}
