namespace SshClient.Console.Core;

/// <summary>
/// Métadonnées d'une session enregistrée (<c>DESIGN.md</c> §6.1 <c>session list/show</c>), recalculées depuis le
/// journal de la session.
/// </summary>
public sealed class SessionInfo
{
    /// <summary>Identifiant de session (<c>DESIGN.md</c> §8) opposable par l'interlocuteur.</summary>
    public required string Id { get; set; }

    /// <summary>Instant d'ouverture de la session.</summary>
    public DateTime StartedAt { get; set; }

    /// <summary>Dernier événement du journal de cette session — sert au calcul de l'état
    /// <see cref="SessionStateEnum.Active"/>/<see cref="SessionStateEnum.Expired"/>.</summary>
    public DateTime LastActivityAt { get; set; }

    /// <summary>
    /// Instant de terminaison de la session. Null = encore ouverte.
    /// </summary>
    public DateTime? EndedAt { get; set; }

    /// <summary>
    /// Nom de fichier du journal de cette session, relatif à <c>sessions/</c>. <c>null</c> ou vide :
    /// <see cref="JournalFileName"/> retombe alors sur <c>&lt;sid&gt;.jsonl</c>.
    /// </summary>
    public string? JournalFile { get; set; }

    /// <summary>
    /// Nom de fichier du journal — <see cref="JournalFile"/> s'il est renseigné, sinon
    /// <c>&lt;sid&gt;.jsonl</c>.
    /// </summary>
    public string JournalFileName() => string.IsNullOrEmpty(JournalFile) ? Id + ".jsonl" : JournalFile;

    /// <summary>
    /// État dérivé pour l'affichage humain (<c>DESIGN.md</c> §6.1) : <see cref="SessionStateEnum.Ended"/> si
    /// <see cref="EndedAt"/> est renseigné, sinon <see cref="SessionStateEnum.Expired"/> au-delà du délai
    /// d'inactivité depuis <see cref="LastActivityAt"/>, sinon <see cref="SessionStateEnum.Active"/>.
    /// </summary>
    public SessionStateEnum State(int inactivityMinutes, DateTime now) =>
        EndedAt is null
            ? (now - LastActivityAt > TimeSpan.FromMinutes(inactivityMinutes) ? SessionStateEnum.Expired : SessionStateEnum.Active)
            : SessionStateEnum.Ended;
}
