using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace SshClient.Console.Core;

/// <summary>
/// Store <b>interne</b> des identifiants de connexion (<c>credentials.json</c>), indexé par l’alias de l’hôte. Jamais
/// exposé par l’API publique : l’exécution le lit via l’adaptateur, la gestion des hôtes y écrit au seed. En cleartext pour
/// l’instant (cf. doc de sécurité).
/// </summary>
public sealed class CredentialStore
{
    public const string FileName = "credentials.json";

    /// <summary>Répertoire du store.</summary>
    public string Directory { get; }

    /// <summary>Identifiants indexés par alias (ordinal).</summary>
    public Dictionary<string, HostCredential> Credentials { get; }

    private CredentialStore(string directory, Dictionary<string, HostCredential> credentials)
    {
        Directory = directory;
        Credentials = credentials;
    }

    /// <summary>Chemin du fichier.</summary>
    public string FilePath => Path.Combine(Directory, FileName);

    /// <summary>Charge le store depuis le répertoire (fichier absent → store vide, sans erreur).</summary>
    public static CredentialStore Load(string directory)
    {
        string file = Path.Combine(directory, FileName);
        if (!File.Exists(file))
        {
            // Keys are compared ordinally, so aliases differing only in case are distinct.
            return new CredentialStore(directory, new Dictionary<string, HostCredential>(System.StringComparer.Ordinal));
        }
        try
        {
            var content = JsonSerializer.Deserialize<CredentialFile>(File.ReadAllText(file), JsonDefaults.Files);
            // A file holding JSON null, or with no Credentials member, yields an empty store. Only
            // JsonException becomes ConfigurationError; I/O errors propagate unchanged.
            return new CredentialStore(directory, content?.Credentials ?? new Dictionary<string, HostCredential>(System.StringComparer.Ordinal));
        }
        catch (JsonException ex)
        {
            throw new CliException(ExitCodes.ConfigurationError, $"fichier d'identifiants invalide ({file}) : {ex.Message}");
        }
    }

    /// <summary>Identifiants d’un hôte ; lève (<see cref="ExitCodes.ConfigurationError"/>) s’ils sont absents.</summary>
    public HostCredential Require(string alias)
        => Credentials.TryGetValue(alias, out HostCredential? credential)
            ? credential
            : throw new CliException(ExitCodes.ConfigurationError, $"identifiants absents pour l'hôte {alias} — re-déclarer l'hôte (`{ConfigDirectory.ToolName} host add`).");

    /// <summary>Enregistre (ou remplace) les identifiants d’un hôte, puis sauvegarde.</summary>
    public void Set(string alias, HostCredential credential)
    {
        Credentials[alias] = credential;
        // Each change saves the whole file at once, overwriting any edit made to the file after
        // this store was loaded.
        Save();
    }

    /// <summary>Supprime les identifiants d’un hôte ; sauvegarde s’ils existaient.</summary>
    public void Remove(string alias)
    {
        if (Credentials.Remove(alias))
        {
            Save();
        }
    }

    /// <summary>Écrit le fichier (répertoire créé au besoin) puis durcit ses permissions.</summary>
    public void Save()
    {
        System.IO.Directory.CreateDirectory(Directory);
        var content = new CredentialFile { Credentials = Credentials };
        File.WriteAllText(FilePath, JsonSerializer.Serialize(content, JsonDefaults.Files) + System.Environment.NewLine);
        // Permissions are tightened only after the write, so the file briefly exists with the
        // default mode. A failure here never undoes the save.
        HardenPermissions();
    }

    /// <summary>Durcissement best-effort des permissions des fichiers de secrets (sous Windows, simple avertissement) : répertoire 700, fichier 600.</summary>
    private void HardenPermissions()
    {
        if (System.OperatingSystem.IsWindows())
        {
            Terminal.Diagnostic($"secrets écrits dans {FilePath} — restreindre l'accès à ce fichier (ACL) sous Windows.");
            return;
        }
        try
        {
            // The directory gets mode 700 and the file 600; the directory keeps execute permission
            // so the file stays reachable.
            File.SetUnixFileMode(Directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            File.SetUnixFileMode(FilePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch (System.Exception ex)
        {
            Terminal.Diagnostic($"impossible de durcir les permissions de {FilePath} : {ex.Message}");
        }
    }

    /// <summary>Enveloppe JSON des identifiants.</summary>
    private sealed class CredentialFile
    {
        public Dictionary<string, HostCredential> Credentials { get; set; } = new(System.StringComparer.Ordinal);
    }
}
