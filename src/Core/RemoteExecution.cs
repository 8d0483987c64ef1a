namespace SshClient.Console.Core;

/// <summary>Resultat d'une execution distante : code de retour, depassement du delai et duree.</summary>
public sealed record RemoteExecution(int? RemoteExitCode, bool TimedOut, long DurationMs);
