using System.Text;

namespace SshClient.Console.Core;

/// <summary>Segment de commande issu du découpage : texte normalisé + métadonnées de forme.</summary>
/// <param name="Text">Segment normalisé (espaces multiples compressés hors guillemets) — utilisé pour la décision de politique.</param>
/// <param name="HasSubstitution">Le segment contient une substitution de commande (`` ` `` ou `$(`) hors guillemets simples.</param>
public sealed record CommandSegment(string Text, bool HasSubstitution);

/// <summary>Découpe une commande en segments élémentaires pour l'application de la politique.</summary>
/// <remarks>Les séparateurs <c>;</c>, <c>&amp;</c>, <c>|</c> et retour à la ligne découpent la commande : chaque segment est évalué séparément. Hors guillemets, les espaces multiples sont compactés (<c>ps aux  </c> et <c>ps aux</c> sont le même segment). Les guillemets simples et doubles sont reconnus pour ne pas couper à l'intérieur d'une chaîne.</remarks>
public static class CommandSegmenter
{
    public static IReadOnlyList<CommandSegment> Split(string command)
    {
        var segments = new List<CommandSegment>();
        var current = new StringBuilder();
        var hasSubstitution = false;

        void Flush()
        {
            var normalized = Normalize(current.ToString());
            if (normalized.Length > 0)
            {
                // Les drapeaux propres à un segment s'appliquent à ce segment.
                segments.Add(new CommandSegment(normalized, hasSubstitution));
            }

            current.Clear();
            hasSubstitution = false;
        }

        var inSingle = false;
        var inDouble = false;
        for (var i = 0; i < command.Length; i++)
        {
            var ch = command[i];

            // Échappement : le caractère suivant ne ferme jamais une quote et ne déclenche jamais un séparateur ;
            // il reste littéral dans le segment.
            if (ch == '\\' && !inSingle && i + 1 < command.Length)
            {
                current.Append(ch).Append(command[i + 1]);
                i += 1;
                continue;
            }

            if (ch == '\'' && !inDouble)
            {
                inSingle = !inSingle;
            }
            else if (ch == '"' && !inSingle)
            {
                inDouble = !inDouble;
            }

            // Hors guillemets simples, une substitution est signalée, y compris entre guillemets doubles.
            if (!inSingle)
            {
                if (ch == '`' || (ch == '$' && i + 1 < command.Length && command[i + 1] == '('))
                {
                    hasSubstitution = true;
                }
            }

            if (!inSingle && !inDouble && ch is ';' or '&' or '|' or '\n' or '\r')
            {
                Flush();
                continue;
            }

            current.Append(ch);
        }

        Flush();
        return segments;
    }

    /// <summary>Compacte les blancs hors guillemets en espaces simples et retire les blancs en bordure.</summary>
    public static string Normalize(string segment)
    {
        var result = new StringBuilder();
        var inSingle = false;
        var inDouble = false;
        var pendingSpace = false;

        var trimmed = segment.Trim();
        for (var i = 0; i < trimmed.Length; i++)
        {
            var ch = trimmed[i];

            if (!inSingle && !inDouble && ch is ' ' or '\t')
            {
                pendingSpace = true;
                continue;
            }

            if (pendingSpace)
            {
                result.Append(' ');
                pendingSpace = false;
            }

            // Échappement, comme dans Split : le caractère suivant reste littéral et n'ouvre ni ne ferme de chaîne.
            if (ch == '\\' && !inSingle && i + 1 < trimmed.Length)
            {
                result.Append(ch).Append(trimmed[++i]);
                continue;
            }

            if (ch == '\'' && !inDouble)
            {
                inSingle = !inSingle;
            }
            else if (ch == '"' && !inSingle)
            {
                inDouble = !inDouble;
            }

            result.Append(ch);
        }

        return result.ToString();
    }
}
