using System.Linq;

namespace SshClient.Console.Core;

/// <summary>
/// Catalogue des <see cref="ConfigNamespace"/> chargés depuis le répertoire de configuration (v2). Le répertoire
/// <c>default/</c> concentre la configuration globale (sécurité + politique comprises ; valeurs par défaut globales) ; tout
/// autre répertoire est un espace nommé. Les sous-répertoires reconnus sont ceux ayant au moins un fichier de
/// configuration : <c>sessions/</c> est un emplacement d'entrée réservé (jamais un espace nommé).
/// </summary>
public sealed class ConfigCatalog
{
    private readonly System.Collections.Generic.List<ConfigNamespace> _namespaces;

    private ConfigCatalog(string root, System.Collections.Generic.List<ConfigNamespace> namespaces)
    {
        Root = root;
        _namespaces = namespaces;
    }

    /// <summary>Fichiers de configuration reconnus dans un sous-répertoire.</summary>
    private static readonly string[] ConfigurationFiles =
        ["config.json", "credentials.json", "policies.json"];

    /// <summary>Répertoire de configuration résolu.</summary>
    public string Root { get; }

    /// <summary>Tous les espaces, <c>default</c> d'abord puis ordre alphabétique (ordinal).</summary>
    public System.Collections.Generic.IReadOnlyList<ConfigNamespace> Namespaces => _namespaces;

    /// <summary>
    /// Charge les espaces (sous-répertoires reconnus) du répertoire de configuration. Un répertoire introuvable
    /// produit un catalogue vide. Les fichiers à la <b>racine</b> du répertoire de configuration (pré-v2 ou mal posés) sont
    /// signalés en diagnostic — les espaces vivent dans des sous-répertoires. L'ancien répertoire <c>.ssh-client/</c> est
    /// détecté (nom changé) : faute d'espace chargé, son existence produit un <c>diagnostic</c> de migration, il n'est pas relu.
    /// </summary>
    public static ConfigCatalog Load(string root)
    {
        var namespaces = new System.Collections.Generic.List<ConfigNamespace>();
        if (System.IO.Directory.Exists(root))
        {
            foreach (string directory in System.IO.Directory.GetDirectories(root))
            {
                string name = System.IO.Path.GetFileName(directory);
                // A "sessions" folder is skipped even when it holds configuration files, and so is
                // any folder with none of the three recognised files; the match ignores case, as
                // IsValidName does.
                if (string.Equals(name, ConfigNamespace.SessionsDirectoryName, System.StringComparison.OrdinalIgnoreCase)
                    || !ConfigurationFiles.Any(file => System.IO.File.Exists(System.IO.Path.Combine(directory, file))))
                {
                    continue;
                }
                namespaces.Add(new ConfigNamespace(name, directory));
            }
            // Files at the root are reported but never loaded, because a namespace can only be a
            // subdirectory.
            var rootFiles = ConfigurationFiles.Where(file => System.IO.File.Exists(System.IO.Path.Combine(root, file))).ToList();
            if (rootFiles.Count > 0)
            {
                Terminal.Diagnostic($"fichiers de configuration ignorés à la racine {root} : {string.Join(", ", rootFiles)} — "
                    + $"les espaces de configuration sont ses sous-répertoires (ex. {System.IO.Path.Combine(root, ConfigNamespace.DefaultName)}).");
            }
        }
        // Directory enumeration order is not guaranteed, so the list is sorted here to give
        // "default" first and then ordinal order, which Hosts() and the error messages depend on.
        Sort(namespaces);
        var catalog = new ConfigCatalog(root, namespaces);

        // The legacy folder is searched under the current directory, not under root, and is only
        // reported when no namespace loaded, so a working configuration never triggers the
        // migration message.
        string legacyDirectory = System.IO.Path.Combine(System.Environment.CurrentDirectory, ConfigDirectory.LegacyDirectoryName);
        if (namespaces.Count == 0 && System.IO.Directory.Exists(legacyDirectory))
        {
            Terminal.Diagnostic($"ancienne configuration détectée dans {legacyDirectory} (ignorée) — déplacer config.json, credentials.json et policies.json "
                + $"vers {System.IO.Path.Combine(ConfigDirectory.LocalRoot, ConfigNamespace.DefaultName)} (sessions/ et journaux de debug vers {ConfigDirectory.LogRoot}).");
        }
        return catalog;
    }

    /// <summary>Trouve un espace par son nom, ou <c>null</c>.</summary>
    public ConfigNamespace? Find(string name)
        => _namespaces.FirstOrDefault(ns => ns.Name == name);

    /// <summary>
    /// Retourne l'espace <paramref name="name"/>, en le créant s'il n'existe pas encore (créer un espace est
    /// indolore : la configuration réside sur le disque). Lève (<see cref="ExitCodes.UsageError"/>) un nom invalide.
    /// </summary>
    public ConfigNamespace GetOrCreate(string name)
    {
        // An existing name is returned before validation, so a loaded folder whose name the regex
        // would reject is still found.
        ConfigNamespace? existing = Find(name);
        if (existing is not null)
        {
            return existing;
        }
        if (!ConfigNamespace.IsValidName(name))
        {
            throw new CliException(ExitCodes.UsageError,
                $"nom d'espace de configuration invalide : {name} (lettres, chiffres, `.`, `_`, `-`, premier caractère alphanumérique ; `{ConfigNamespace.SessionsDirectoryName}` est réservé).");
        }
        // Nothing is written to disk here: the namespace only exists in memory until one of its
        // stores saves.
        var created = new ConfigNamespace(name, System.IO.Path.Combine(Root, name));
        _namespaces.Add(created);
        // The list is sorted again after each insertion so that "default" stays first and Find,
        // Hosts and PickAmong see the same order as after Load.
        Sort(_namespaces);
        return created;
    }

    /// <summary>
    /// Valeurs par défaut globales : celles de l’espace <c>default</c>. Si aucun espace n’existe encore (rôle backend avant le
    /// seed), le catalogue est vide et l’on retourne des valeurs par défaut vides ; avec un seul espace nommé, on retombe
    /// dessus (paliatif restreint à un seul espace).
    /// </summary>
    public AppDefaults GlobalDefaults
        => Find(ConfigNamespace.DefaultName)?.Defaults
        ?? (_namespaces.Count == 1 ? _namespaces[0].Defaults : new AppDefaults());

    /// <summary>
    /// Tous les hôtes de tous les espaces, qualifiés (trié par espaces puis par alias) : alimente
    /// <c>host list</c>/<c>guide</c> et la résolution des alias nus/qualifiés.
    /// </summary>
    public System.Collections.Generic.IEnumerable<(ConfigNamespace Namespace, string Alias, HostConfig Host)> Hosts()
        => _namespaces.SelectMany(ns => ns.Hosts
            .OrderBy(entry => entry.Key, System.StringComparer.Ordinal)
            .Select(entry => (ns, entry.Key, entry.Value)));

    /// <summary>
    /// Résout une référence d'hôte (nue ou qualifiée) et lève (<see cref="ExitCodes.ConfigurationError"/>) si elle est
    /// inconnue. Les requêtes d'exécution passent par ici (hôte introuvable = échec fermé).
    /// </summary>
    public (ConfigNamespace Namespace, string Alias) ResolveHost(string reference)
        => TryResolveHost(reference)
           ?? throw new CliException(
               ExitCodes.ConfigurationError,
               $"hôte inconnu : {reference} (voir `{ConfigDirectory.ToolName} host list`)");

    /// <summary>
    /// Résout une référence d'hôte (nue ou qualifiée) vers son espace et son alias <b>propre</b> ; <c>null</c> si
    /// l'alias n'est déclaré nulle part. Une référence nue déclarée dans plusieurs espaces sans <c>default</c> lève
    /// (<see cref="ExitCodes.ConfigurationError"/>, ambiguïté).
    /// </summary>
    public (ConfigNamespace Namespace, string Alias)? TryResolveHost(string reference)
    {
        // A qualified reference is looked up only in its own namespace, with no fallback to other
        // namespaces; an unknown namespace gives null, not an error.
        QualifiedName parsed = QualifiedName.Parse(reference, "alias d'hôte");
        if (parsed.IsQualified)
        {
            ConfigNamespace? scope = Find(parsed.Namespace);
            return scope is not null && scope.Hosts.ContainsKey(parsed.Name) ? (scope, parsed.Name) : null;
        }

        // A bare alias is collected from every namespace, so the same alias in two namespaces goes
        // to PickAmong, which settles or rejects the ambiguity.
        var candidates = _namespaces.Where(ns => ns.Hosts.ContainsKey(parsed.Name)).ToList();
        return candidates.Count == 0 ? null : (PickAmong(candidates, parsed.Name), parsed.Name);
    }

    /// <summary>
    /// Résout une référence d'hôte vers son espace et son alias <b>propre</b> pour une écriture : avec
    /// <paramref name="reference"/> qualifiée, l'espace est <b>créé s'il n'existe pas</b> (créer un espace est indolore) ;
    /// nue et déjà déclarée, son porteur est réutilisé (<c>default</c> s'il y a ambiguïté, sinon levée) ; nue et
    /// inconnue, elle s'écrit dans <c>default</c>.
    /// </summary>
    public (ConfigNamespace Namespace, string Alias) ResolveHostForWrite(string reference)
    {
        QualifiedName parsed = QualifiedName.Parse(reference, "alias d'hôte");
        if (parsed.IsQualified)
        {
            // A qualified write may create a new namespace in memory, even one that does not yet
            // declare the alias.
            return (GetOrCreate(parsed.Namespace), parsed.Name);
        }

        var candidates = _namespaces.Where(ns => ns.Hosts.ContainsKey(parsed.Name)).ToList();
        // An unknown bare alias goes to "default", created if absent; a known one stays with its
        // current owner so the write does not duplicate it.
        return candidates.Count == 0 ? (GetOrCreate(ConfigNamespace.DefaultName), parsed.Name) : (PickAmong(candidates, parsed.Name), parsed.Name);
    }

    /// <summary>
    /// Résout l'espace <b>cible</b> d'une écriture de politique, d'après la liste <em>chargée</em> (lecture seule) :
    /// explicite (<paramref name="explicitNamespace"/>, avec <b>création</b> de l’espace s’il est absent — un espace sans hôte est
    /// indolore) ; sinon, le défaut ne dépend <b>que du contenu</b> — aucun espace → <c>default</c> ; un seul → lui ; plusieurs →
    /// <c>default</c> (son absence lève, <see cref="ExitCodes.ConfigurationError"/>).
    /// </summary>
    public ConfigNamespace ResolvePolicyNamespace(string? explicitNamespace)
    {
        if (explicitNamespace is not null)
        {
            // A value of only whitespace counts as empty and is rejected, not treated as missing;
            // trimmed text is passed to GetOrCreate.
            string trimmed = explicitNamespace.Trim();
            return trimmed.Length == 0
                ? throw new CliException(ExitCodes.UsageError, "valeur de --namespace vide.")
                : GetOrCreate(trimmed);
        }
        // With no namespace at all, "default" is created so a first policy write has a target.
        if (_namespaces.Count == 0)
        {
            return GetOrCreate(ConfigNamespace.DefaultName);
        }
        if (_namespaces.Count == 1)
        {
            // A single namespace is used even if it is not "default".
            return _namespaces[0];
        }
        return Find(ConfigNamespace.DefaultName)
               ?? throw new CliException(
                   ExitCodes.ConfigurationError,
                   $"espace de configuration ambigu : plusieurs espaces sans espace {ConfigNamespace.DefaultName} — "
                   + $"préciser `--namespace <espace>` ({string.Join(", ", _namespaces.Select(ns => ns.Name))}).");
    }

    private static ConfigNamespace PickAmong(System.Collections.Generic.IReadOnlyList<ConfigNamespace> candidates, string alias)
    {
        // With several candidates, "default" wins; otherwise the error lists every qualified form
        // so the user can choose one.
        if (candidates.Count == 1)
        {
            return candidates[0];
        }
        ConfigNamespace? preferred = candidates.FirstOrDefault(ns => ns.IsDefault);
        return preferred ?? throw new CliException(
            ExitCodes.ConfigurationError,
            $"hôte ambigu : {alias} est déclaré dans plusieurs espaces de configuration sans espace {ConfigNamespace.DefaultName} — "
            + $"préciser l'espace ({string.Join(" ou ", candidates.Select(ns => ns.Qualify(alias)))}).");
    }

    /// <summary><c>default</c> d'abord, puis ordre alphabétique ordinal des espaces nommés.</summary>
    private static void Sort(System.Collections.Generic.List<ConfigNamespace> namespaces)
        => namespaces.Sort((a, b) => a.IsDefault != b.IsDefault
            ? (a.IsDefault ? -1 : 1)
            : string.CompareOrdinal(a.Name, b.Name));
}
