using System.Text.Json;

namespace SshClient.Console.Core;

/// <summary>Configuration d'un espace (<c>.conf/ssh-client/&lt;espace&gt;/config.json</c>) : valeurs par défaut et hôtes.</summary>
/// <remarks>Source de vérité des hôtes : les identifiants éventuels vivent à part (<c>credentials.json</c>), de même que la politique (<c>policies.json</c>). Un fichier absent ne déclare aucun hôte.</remarks>
public sealed class AppConfig
{
    public AppDefaults Defaults { get; set; } = new();

    /// <summary>Hôtes déclarés, indexés par alias (comparaison ordinale : deux casses distinctes comptent pour deux hôtes).</summary>
    public Dictionary<string, HostConfig> Hosts { get; set; } = new(StringComparer.Ordinal);
}

/// <summary>Valeurs par défaut globales.</summary>
public sealed class AppDefaults
{
    /// <summary>Délai maximal d'exécution d'une commande, en secondes (défaut : 300).</summary>
    public int TimeoutSeconds { get; set; } = 300;

    /// <summary>Délai d'établissement de la connexion TCP SSH, en secondes (défaut : 10).</summary>
    public int ConnectTimeoutSeconds { get; set; } = 10;

    /// <summary>Durée d'inactivité au-delà de laquelle une session expire, en minutes (défaut : 10).</summary>
    public int SessionInactivityMinutes { get; set; } = 10;
}

/// <summary>Description d'un hôte accessible par alias.</summary>
public sealed class HostConfig
{
    public HostTypeEnum Type { get; set; }

    /// <summary>Nom d'hôte, requis pour <see cref="HostTypeEnum.Ssh"/>.</summary>
    public string? HostName { get; set; }

    /// <summary>Port SSH (défaut : 22, cf. <see cref="EffectivePort"/>).</summary>
    public int? Port { get; set; }

    /// <summary>Utilisateur, requis pour <see cref="HostTypeEnum.Ssh"/>.</summary>
    public string? UserName { get; set; }

    public AuthMethodEnum? AuthMethod { get; set; }

    /// <summary>Empreinte de clé d'hôte attendue.</summary>
    public string? HostKeyFingerprint { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public int EffectivePort => Port ?? 22;

    /// <summary>Hôte LXD, requis pour <see cref="HostTypeEnum.Lxd"/>.</summary>
    public string? LxdHost { get; set; }

    /// <summary>Nom de la VM, requis pour <see cref="HostTypeEnum.Lxd"/>.</summary>
    public string? VmName { get; set; }
}

/// <summary>Chargement et persistance du fichier <c>config.json</c> d'un espace.</summary>
public sealed class AppConfigStore
{
    public const string FileName = "config.json";

    public string Directory { get; }

    public AppConfig Config { get; }

    private AppConfigStore(string directory, AppConfig config)
    {
        Directory = directory;
        Config = config;
    }

    public string FilePath => Path.Combine(Directory, FileName);

    /// <summary>Charge la configuration ; un fichier absent donne une configuration vide.</summary>
    public static AppConfigStore Load(string directory)
    {
        var path = Path.Combine(directory, FileName);
        if (!File.Exists(path))
        {
            return new AppConfigStore(directory, new AppConfig());
        }

        try
        {
            var config = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path), JsonDefaults.Files);
            return new AppConfigStore(directory, config ?? new AppConfig());
        }
        catch (JsonException ex)
        {
            throw new CliException(ExitCodes.ConfigurationError, $"fichier de configuration invalide ({path}) : {ex.Message}");
        }
    }

    /// <summary>Retourne l'hôte demandé ou lève une erreur de configuration.</summary>
    public HostConfig GetHost(string alias)
    {
        if (!Config.Hosts.TryGetValue(alias, out var host))
        {
            throw new CliException(ExitCodes.ConfigurationError, $"hôte inconnu : {alias} (voir `ssh-client host list`)");
        }

        return host;
    }

    /// <summary>Persiste la configuration (saut de ligne final).</summary>
    public void Save()
    {
        System.IO.Directory.CreateDirectory(Directory);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(Config, JsonDefaults.Files) + Environment.NewLine);
    }
}
