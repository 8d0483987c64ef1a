namespace SshClient.Console.Core;

/// <summary>
/// Résultat d’exécution d’une commande à distance après passage par le filtre. Expose la décision de la
/// politique, la sortie capturée (tronquée au plafond si besoin) et le code de retour distant.
/// </summary>
public sealed record ExecutionResult(
    string Host,
    string Command,
    PolicyDecisionEnum Decision,
    string? MatchedRule,
    int? RemoteExitCode,
    string Stdout,
    string Stderr,
    bool Truncated,
    long DurationMs,
    bool TimedOut);
