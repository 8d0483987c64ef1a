namespace SshClient.Console.Core;

/// <summary>Correspondance <c>glob</c> des motifs de politique : <c>*</c> = toute suite de caractères (vide, <c>/</c> et espaces compris), <c>?</c> = un caractère ; sensible à la casse, sur le texte entier.</summary>
public static class GlobMatcher
{
    public static bool IsMatch(string pattern, string text)
    {
        int p = 0, t = 0, star = -1, resume = 0;
        while (t < text.Length)
        {
            if (p < pattern.Length && (pattern[p] == '?' || (pattern[p] != '*' && pattern[p] == text[t])))
            {
                p++;
                t++;
            }
            else if (p < pattern.Length && pattern[p] == '*')
            {
                // Retour arrière : la dernière étoile absorbe un caractère de plus si la suite échoue.
                star = p++;
                resume = t;
            }
            else if (star >= 0)
            {
                p = star + 1;
                t = ++resume;
            }
            else
            {
                return false;
            }
        }

        while (p < pattern.Length && pattern[p] == '*')
        {
            p++;
        }

        return p == pattern.Length;
    }

    /// <summary>Premier motif de la liste, dans son ordre, qui correspond au texte ; <c>null</c> si aucun.</summary>
    public static string? FirstMatch(IEnumerable<string> patterns, string text)
        => patterns.FirstOrDefault(pattern => IsMatch(pattern, text));
}
