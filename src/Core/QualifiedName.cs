namespace SshClient.Console.Core;

/// <summary>
/// Nom <b>qualifié</b> par un espace de noms — forme <c>namespace/name</c> (<c>DESIGN.md</c> §3.8.2). Le séparateur
/// <c>/</c> n'est autorisé ni dans un nom d'espace ni dans un nom de profil — la décomposition est donc sans
/// ambiguïté. Type immuable comparé par valeur (<see cref="Equals(QualifiedName)"/>), construit par
/// <see cref="Parse"/> ou par son constructeur.
/// </summary>
public readonly record struct QualifiedName(string? Namespace, string Name)
{
    /// <summary>Séparateur de la qualification (<c>namespace</c> + <c>/</c> + <c>name</c>). Interdit dans un nom
    /// d'espace et dans un nom de profil (<c>DESIGN.md</c> §3.8.2) — c'est ce qui rend la décomposition non ambiguë.</summary>
    public const char Separator = '/';

    /// <summary>Décompose une référence textuelle. Forme acceptée : <c>&lt;leaf&gt;</c> (non qualifiée) ou
    /// <c>&lt;ns&gt;/&lt;leaf&gt;</c> (qualifiée). Plus d'un séparateur, ou un composant vide d'une part ou d'autre,
    /// est un refus d'usage (<see cref="CliException"/> code <c>252</c>) — message libellé selon ce qui était
    /// attendu (« profil », « espace », etc.).</summary>
    public static QualifiedName Parse(string reference, string kind)
    {
        // Surrounding whitespace is ignored, but inner spaces are kept: "a /b" gives the namespace
        // "a " with its trailing space.
        string trimmed = reference.Trim();

        if (trimmed.Length == 0)
        {
            throw new CliException(ExitCodes.UsageError, kind + " vide.");
        }

        // Only the first separator is located; the right part is then checked for a second one, so
        // "a/b/c" is refused rather than split as "a" and "b/c".
        int separatorIndex = trimmed.IndexOf(Separator);
        if (separatorIndex < 0)
        {
            // No separator means an unqualified reference; Namespace stays null, and that is what
            // IsQualified tests.
            return new QualifiedName(null, trimmed);
        }

        string left = trimmed.Substring(0, separatorIndex);
        string right = trimmed.Substring(separatorIndex + 1);
        if (left.Length == 0 || right.Length == 0 || right.Contains(Separator))
        {
            // The message echoes the untrimmed reference as typed, not the trimmed value.
            throw new CliException(ExitCodes.UsageError, kind + " invalide : " + reference + " (forme attendue : <nom> ou <espace>/<nom>, un seul `/`).");
        }

        return new QualifiedName(left, right);
    }

    /// <summary>Construit une chaîne qualifiée à partir d'un espace explicite — utilitaire d'affichage
    /// (<c>ns/name</c>).</summary>
    public static string Qualify(string ns, string name) => ns + Separator + name;

    /// <summary>Espace déclaré par la référence — <c>null</c> pour une forme non qualifiée.</summary>
    public string? Namespace { get; init; } = Namespace;

    /// <summary>Nom nu (sans espace) — partie droite pour une forme qualifiée, valeur entière sinon.</summary>
    public string Name { get; init; } = Name;

    /// <summary><c>true</c> ssi la référence était qualifiée (espace explicite déclaré en syntaxe).</summary>
    public bool IsQualified => Namespace is not null;

    /// <summary>Représentation textuelle : <c>namespace/name</c> si qualifié, sinon <c>name</c>.</summary>
    public override string ToString() => IsQualified ? Qualify(Namespace!, Name) : Name;
}
