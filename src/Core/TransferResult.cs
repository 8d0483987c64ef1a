namespace SshClient.Console.Core;

/// <summary>Métadonnées d'un fichier transféré : nom, empreinte SHA-256, date (ISO 8601) et taille en octets.</summary>
public sealed record FileMetadata(string Name, string Sha256, string CreatedAt, long Length);

/// <summary>Résultat d'un transfert : métadonnées du fichier et durée.</summary>
public sealed record TransferResult(FileMetadata File, long DurationMs);
