namespace SshClient.Console.Core;

/// <summary>
/// Codes de sortie de <c>ssh-client exec</c> (et de ses suites : <c>session start</c>, <c>session run</c>,
/// <c>mcp --command</c>). En mode exécution ils tiennent lieu de contrat exploitable :
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item>
/// <description>
/// <b><c>0–249</c></b> : code renvoyé par l’exécution distante (un code distant hors de cette plage est
/// ramené à 249, un 0 distant ⇒ succès).
/// </description>
/// </item>
/// <item>
/// <description>
/// <b><c>250–255</c></b> : erreur de l’outil (liste ci-dessous).
/// </description>
/// </item>
/// </list>
/// </remarks>
public static class ExitCodes
{
    /// <summary>Succès (mode simulation, ou exécution distante au code 0).</summary>
    public const int Success = 0;

    /// <summary>Erreur de configuration (alias inconnu, profil/identifiants manquants, fichier invalide).</summary>
    public const int ConfigurationError = 250;

    /// <summary>Erreur de temporisation (connexion, authentification ou exécution distante).</summary>
    public const int Timeout = 251;

    /// <summary>Mauvais usage de la CLI (sous-commande inconnue, option manquante).</summary>
    public const int UsageError = 252;

    /// <summary>Approbation requise (politique <c>require-approval</c> sans approbation préalable).</summary>
    public const int ApprovalRequired = 253;

    /// <summary>Refus (commande hors autorisation, ou politique <c>Deny</c>).</summary>
    public const int Denied = 254;

    /// <summary>Erreur non catégorisée (erreur SSH/interne, matériel SSH local absent, session invalide/expirée/incompatible).</summary>
    public const int SshError = 255;

    /// <summary>Borne haute d’un code distant passé tel quel (collision avec les codes de l’outil évitée).</summary>
    public const int MaxRemoteExitCode = 249;

    /// <summary>Projette un code distant brut vers la plage distante <c>0–249</c> (hors plage ⇒ 249).</summary>
    public static int ClampRemote(int remoteExitCode)
        => remoteExitCode is >= 0 and <= MaxRemoteExitCode ? remoteExitCode : MaxRemoteExitCode;
}
