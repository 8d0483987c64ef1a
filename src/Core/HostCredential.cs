namespace SshClient.Console.Core;

/// <summary>Identifiants d'un hôte (entrée de <c>credentials.json</c>) : clé privée et sa passphrase éventuelle, ou mot de passe.</summary>
public sealed class HostCredential
{
    /// <summary>Contenu de la clé privée (format OpenSSH ou PEM).</summary>
    public string? PrivateKey { get; set; }

    /// <summary>Passphrase de la clé privée.</summary>
    public string? Passphrase { get; set; }

    /// <summary>Mot de passe de connexion.</summary>
    public string? Password { get; set; }
}
