using System.Text.RegularExpressions;

namespace SshClient.Console.Core;

/// <summary>
/// Un espace de configuration : un répertoire regroupant <c>config.json</c>, <c>credentials.json</c> et
/// <c>policies.json</c> (les sessions vivent dans un répertoire distinct, <c>sessions/</c>, attaché à
/// l'espace homonyme). Le répertoire <c>default/</c> porte la configuration globale (sécurité + politique +
/// défauts) ; tout autre répertoire est un espace nommé (hôtes + politique propres). Identifiants et politique sont
/// chargés paresseusement : un espace sans politique n'« hérite » pas du défaut — chaque espace décide seul.
/// </summary>
public sealed partial class ConfigNamespace
{
    /// <summary>Espace global : sécurité, défauts globaux <b>et</b> politique (liste statique).</summary>
    public const string DefaultName = "default";

    /// <summary>Répertoire réservé des sessions (jamais un espace nommé).</summary>
    public const string SessionsDirectoryName = "sessions";

    private CredentialStore? _credentials;
    private PolicyStore? _policy;

    /// <param name="name">Nom de l’espace.</param>
    /// <param name="directory">Répertoire de l’espace.</param>
    public ConfigNamespace(string name, string directory)
    {
        Name = name;
        Directory = directory;
        // The config file is read eagerly, but credentials and policy are only read on first
        // access, so an invalid credentials file only fails commands that need it.
        Config = AppConfigStore.Load(directory);
    }

    /// <summary>Nom de l’espace.</summary>
    public string Name { get; }

    /// <summary>Répertoire de l’espace.</summary>
    public string Directory { get; }

    /// <summary>Fichier de connexions de l’espace.</summary>
    public AppConfigStore Config { get; }

    /// <summary>Identifiants de l’espace (chargés à la demande).</summary>
    public CredentialStore Credentials => _credentials ??= CredentialStore.Load(Directory);

    /// <summary>Politique de l’espace (chargée à la demande).</summary>
    public PolicyStore Policy => _policy ??= PolicyStore.Load(Directory, Name);

    /// <summary>Vrai pour l’espace global <c>default/</c> (sécurité + politique + défauts).</summary>
    public bool IsDefault => Name == DefaultName;

    /// <summary>Hôtes de l’espace, indexés par alias.</summary>
    public System.Collections.Generic.IReadOnlyDictionary<string, HostConfig> Hosts => Config.Config.Hosts;

    /// <summary>Valeurs par défaut de l’espace.</summary>
    public AppDefaults Defaults => Config.Config.Defaults;

    /// <summary>Alias <b>affiché</b> d'un alias propre, qualifié par l'espace (affichage et audit) : voir
    /// <see cref="QualifiedName.Qualify"/>.</summary>
    public string Qualify(string alias)
        => QualifiedName.Qualify(Name, alias);

    /// <summary>
    /// Vrai pour un nom valide d’espace : non vide, premier caractère alphanumérique, puis caractères
    /// alphanumériques, <c>.</c>, <c>_</c> ou <c>-</c> ; le nom réservé <c>sessions</c> est refusé (insensible à la case).
    /// </summary>
    public static bool IsValidName(string name)
        => ValidNameRegex().IsMatch(name) && !string.Equals(name, SessionsDirectoryName, System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The first character must be alphanumeric, which rules out names such as ".", ".." or "-x";
    /// "sessions" is rejected separately, without regard to case.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._-]*$")]
    private static partial Regex ValidNameRegex();
}
