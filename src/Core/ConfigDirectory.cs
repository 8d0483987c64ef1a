using System;
using System.IO;

namespace SshClient.Console.Core;

/// <summary>
/// Résolution du répertoire de configuration partagé (<c>config.json</c>, <c>credentials.json</c>, <c>policies.json</c>).
/// Ordre de priorité : 1) l'option globale <c>--config-dir</c> (injectée via <see cref="Resolve"/>), 2) la variable
/// d'environnement <see cref="EnvironmentVariable"/>, 3) <c>./.conf/ssh-client/</c> (répertoire de travail courant) s’il existe,
/// 4) sinon <c>~/.conf/ssh-client/</c> s’il existe (profil utilisateur), 5) défaut : <c>./.conf/ssh-client/</c>.
/// L’ancien répertoire <c>.ssh-client/</c> (pré-rename) n’est plus chargé : son existence déclenche un
/// message d’aide à migrer. Les journaux de debug ne sont pas des données de conf : ils vivent sous <see cref="LogRoot"/>,
/// <c>./.log/ssh-client/</c>.
/// </summary>
public static class ConfigDirectory
{
    public const string EnvironmentVariable = "SSHCLIENT_HOME";

    /// <summary>
    /// Répertoire de configuration standard, sous le répertoire de travail courant (<c>./.conf/ssh-client/</c>).
    /// </summary>
    public const string ConfDirectoryName = ".conf";

    /// <summary>Nom de l'outil (sous-répertoire sous <c>.conf/</c> et <c>.log/</c>).</summary>
    public const string ToolName = "ssh-client";

    /// <summary>Ancien nom du répertoire de configuration local (pré-rename) : détecté pour un diagnostic de migration, jamais lu.</summary>
    public const string LegacyDirectoryName = ".ssh-client";

    /// <summary>Répertoire des journaux de debug, hors arborescence de configuration (<c>./.log/ssh-client/</c>).</summary>
    public const string LogDirectoryName = ".log";

    /// <summary>Répertoire de configuration local standard : <c>./.conf/ssh-client/</c> sous le répertoire de travail courant.</summary>
    public static string LocalRoot
        => Path.Combine(Environment.CurrentDirectory, ConfDirectoryName, ToolName);

    /// <summary>Répertoire de configuration personnel standard : <c>~/.conf/ssh-client/</c> (profil utilisateur).</summary>
    public static string HomeRoot
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ConfDirectoryName, ToolName);

    /// <summary>
    /// Résout le répertoire de configuration — <c>--config-dir</c> > <see cref="EnvironmentVariable"/> > local
    /// (<c>./.conf/ssh-client/</c>) > <c>~/.conf/ssh-client/</c> > défaut <c>./.conf/ssh-client/</c> — se fixe comme racine pour
    /// <see cref="Root"/> et <see cref="Source"/>, et le retourne. Appelée une fois, en tête du pipeline, avec l'option globale
    /// <c>--config-dir</c> éventuelle.
    /// </summary>
    public static string Resolve(string? overrideDirectory)
    {
        // Whitespace-only values are ignored here, so the search falls through to the next source
        // instead of resolving an empty path.
        if (!string.IsNullOrWhiteSpace(overrideDirectory))
        {
            Source = ConfigRootSourceEnum.Override;
            // The "~" is expanded before GetFullPath, which would otherwise resolve "~/x" against
            // the current directory.
            return Root = Path.GetFullPath(ExpandHome(overrideDirectory));
        }

        string? environment = System.Environment.GetEnvironmentVariable(EnvironmentVariable);
        if (!string.IsNullOrWhiteSpace(environment))
        {
            Source = ConfigRootSourceEnum.Environment;
            return Root = Path.GetFullPath(ExpandHome(environment));
        }

        // Répertoire local <.conf>/<ssh-client> s’il existe, sinon répertoire utilisateur <~/.conf>/<ssh-client> s’il existe,
        // sinon défaut (répertoire local).
        if (!Directory.Exists(LocalRoot) && Directory.Exists(HomeRoot))
        {
            Source = ConfigRootSourceEnum.Home;
            return Root = HomeRoot;
        }
        // Source and Root are static state shared by the whole process, so a later call to Resolve
        // replaces both.
        Source = ConfigRootSourceEnum.Local;
        return Root = LocalRoot;
    }

    /// <summary>
    /// Répertoire des journaux de debug : <c>./.log/ssh-client/</c> sous le répertoire de travail courant. Chemin non configurable :
    /// journaux = données d’exécution, pas de la conf.
    /// </summary>
    public static string LogRoot
        => Path.Combine(Environment.CurrentDirectory, LogDirectoryName, ToolName);

    /// <summary>Libellé de la source de résolution (journal de debug, <c>config where</c>).</summary>
    public static string SourceLabel => Source switch
    {
        ConfigRootSourceEnum.Override => "--config-dir",
        ConfigRootSourceEnum.Environment => EnvironmentVariable,
        ConfigRootSourceEnum.Home => "profil utilisateur",
        _ => "local",
    };

    /// <summary>
    /// Étend un <c>~</c> initial au répertoire du profil utilisateur (le shell ne l’étend pas toujours pour un argument
    /// d’option passé par un tiers, p. ex. l'hôte MCP) ; les autres chemins sont retournés tels quels.
    /// </summary>
    public static string ExpandHome(string path)
    {
        // Only a bare "~" or "~/" and "~\" prefixes are expanded, so "~user/x" is returned
        // unchanged; for example, "~/cfg" becomes the profile directory combined with "cfg".
        if (path == "~")
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }
        return path.StartsWith("~/", StringComparison.Ordinal) || path.StartsWith(@"~\", StringComparison.Ordinal)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), path[2..])
            : path;
    }

    /// <summary>Répertoire de configuration retenu (défaut <see cref="LocalRoot"/> tant que <see cref="Resolve"/> n’a pas été appelée).</summary>
    public static string Root { get; private set; } = LocalRoot;

    /// <summary>Source retenue par <see cref="Resolve"/> (défaut <see cref="ConfigRootSourceEnum.Local"/> tant que non résolue).</summary>
    public static ConfigRootSourceEnum Source { get; private set; } = ConfigRootSourceEnum.Local;
}
