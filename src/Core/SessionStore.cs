using System.Text.Json;
using System.Text.RegularExpressions;

namespace SshClient.Console.Core;

/// <summary>
/// Persistence et cycle de vie des sessions d'echange. L'index des sessions vit dans le
/// meme repertoire que les logs (<see cref="ConfigDirectory.LogRoot"/>), partage entre les
/// processus lances par Claude Code. Les mutations synchronisent le disque immediatement : le
/// process CLI est ephemere, aucun processus residant ne peut le faire a sa place.
/// </summary>
public sealed partial class SessionStore
{
    public const string DirectoryName = "sessions";
    public const string IndexFileName = "index.json";

    /// <summary>
    /// Variable d'environnement coupant la persistance ("1" ou "true") : aucun fichier de session
    /// n'est ecrit, chaque invocation agit comme une session implicite jetable.
    /// </summary>
    public const string DisableEnvironmentVariable = "SSHCLIENT_NO_SESSIONS";

    /// <summary>
    /// Generated suffixes take 4 characters from these 36, so about 1.7 million suffixes are
    /// possible within one second; a clash is retried in GenerateId.
    /// </summary>
    private const string GeneratedIdAlphabet = "abcdefghijklmnopqrstuvwxyz0123456789";

    /// <summary>
    /// Vrai quand <c>--no-sessions</c> est passe : identique au reglage d'environnement, mais
    /// positionne globalement par la ligne de commande.
    /// </summary>
    public static bool Disabled { get; set; }

    /// <summary>
    /// Vrai quand la variable d'environnement <see cref="DisableEnvironmentVariable"/> coupe la
    /// persistance.
    /// </summary>
    public static bool DisabledByEnvironment()
    {
        var value = Environment.GetEnvironmentVariable(DisableEnvironmentVariable);
        // Only "1" or "true" in any case disable persistence; "0", "yes" or an empty value leave
        // it on.
        return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An explicit id is also used in the journal file name, so it is limited to 1 to 64 characters
    /// with no separators or dots.
    /// </summary>
    [GeneratedRegex("^[a-zA-Z0-9_-]{1,64}$")]
    private static partial Regex ValidIdRegex();

    public List<SessionInfo> Sessions { get; }

    private SessionStore(List<SessionInfo> sessions)
    {
        Sessions = sessions;
    }

    public static string SessionsDirectory => Path.Combine(ConfigDirectory.LogRoot, DirectoryName);

    public static string IndexFilePath => Path.Combine(SessionsDirectory, IndexFileName);

    /// <summary>
    /// Charge l'index depuis le disque. Index valide mais vide (ou fichier absent) → store vide.
    /// JSON illisible → erreur explicite, jamais de fallback silencieux (SPECS.md).
    /// </summary>
    public static SessionStore Load()
    {
        // A disabled store never reads the index, so every invocation starts from an empty list
        // and its sessions are never reused.
        if (Disabled || !File.Exists(IndexFilePath))
        {
            return new SessionStore(new List<SessionInfo>());
        }

        try
        {
            var root = JsonSerializer.Deserialize<IndexFile>(File.ReadAllText(IndexFilePath), JsonDefaults.Files);
            // A file holding the JSON literal null deserializes to null and gives an empty store
            // instead of an error.
            return new SessionStore(root?.Sessions ?? new List<SessionInfo>());
        }
        catch (JsonException exception)
        {
            // Only JSON errors are mapped to the session exit code; read errors such as a locked
            // or unreadable file propagate unchanged.
            throw new CliException(ExitCodes.SshError,
                $"index de sessions invalide ({IndexFilePath}) : {exception.Message}");
        }
    }

    public SessionInfo? Find(string id) => Sessions.FirstOrDefault(s => s.Id == id);

    /// <summary>Session active la plus recemment utilisee, ou null s'il n'y en a pas.</summary>
    public SessionInfo? FindActive(int inactivityMinutes)
    {
        var now = DateTime.UtcNow;
        // Ties on LastActivityAt keep list order, because OrderByDescending is a stable sort.
        return Sessions
            .Where(s => s.State(inactivityMinutes, now) == SessionStateEnum.Active)
            .OrderByDescending(s => s.LastActivityAt)
            .FirstOrDefault();
    }

    /// <summary>
    /// Re-resolution a chaque invocation (SPECS.md §2) : reutilise la session active si aucun
    /// identifiant n'est fourni, sinon gere l'identifiant explicite. Les sessions expirees sont
    /// remplacees silencieusement par une nouvelle.
    /// </summary>
    public SessionInfo Resolve(string? explicitId, int inactivityMinutes)
    {
        if (explicitId is not null)
        {
            return ResolveExplicit(explicitId);
        }

        var active = FindActive(inactivityMinutes);
        if (active is not null)
        {
            // Reusing the active session pushes back its expiry and rewrites the index on every
            // invocation.
            Touch(active);
            return active;
        }

        // Aucune active : une nouvelle session est creee de facon transparente.
        return Create(null, explicitStart: false);
    }

    /// <summary>
    /// Semantique de --session (SPECS.md §3) : inconnu → cree ; termine → refuse ; expire →
    /// repris et rafraichi.
    /// </summary>
    public SessionInfo ResolveExplicit(string id)
    {
        var session = Find(id);
        if (session is null)
        {
            // An unknown explicit id is created with explicitStart false, so it is validated but
            // the "already exists" check is skipped, and the creation notice is printed.
            return Create(id, explicitStart: false);
        }

        // Only ended sessions are refused; an expired one is reused and Touch makes it active
        // again.
        if (session.EndedAt is not null)
        {
            throw new CliException(ExitCodes.SshError,
                $"la session {id} est terminée et ne peut pas être réutilisée — choisir un autre identifiant.");
        }

        Touch(session);
        return session;
    }

    /// <summary>
    /// Cree une session. Avec identifiant explicite (session start) : erreur s'il existe deja.
    /// Sans identifiant : identifiant horodate avec un suffixe aleatoire.
    /// </summary>
    public SessionInfo Create(string? id, bool explicitStart)
    {
        if (id is not null)
        {
            if (!ValidIdRegex().IsMatch(id))
            {
                throw new CliException(ExitCodes.SshError,
                    $"identifiant de session invalide : {id} (1 à 64 caractères parmi [a-zA-Z0-9_-]).");
            }

            // Without explicitStart a duplicate id is not rejected here; callers reach this path
            // only after Find has returned null.
            if (explicitStart && Find(id) is not null)
            {
                throw new CliException(ExitCodes.SshError, $"la session {id} existe déjà.");
            }
        }
        else
        {
            id = GenerateId();
        }

        var now = DateTime.UtcNow;
        var session = new SessionInfo
        {
            Id = id,
            StartedAt = now,
            LastActivityAt = now,
            JournalFile = $"{now.ToLocalTime():yyyyMMddHHmmss}-{id}.jsonl"
        };
        Sessions.Add(session);
        // Save runs before logging, so the index already lists the session if the logger fails.
        Save();
        SessionLogger.LogStarted(session, explicitStart);
        // A disabled store still logs the start but prints no notice, since the id would never be
        // reused.
        if (!explicitStart && !Disabled)
        {
            Terminal.Diagnostic($"nouvelle session créée : {session.Id}");
        }

        return session;
    }

    public void Touch(SessionInfo session)
    {
        session.LastActivityAt = DateTime.UtcNow;
        Save();
    }

    /// <summary>
    /// Termine une session : l'enregistrement reste present mais son etat devient <c>ended</c>.
    /// </summary>
    public void End(SessionInfo session)
    {
        session.EndedAt = DateTime.UtcNow;
        // LastActivityAt is made equal to EndedAt so that activity ordering stays consistent for
        // ended sessions.
        session.LastActivityAt = session.EndedAt.Value;
        Save();
        SessionLogger.LogEnded(session);
    }

    public void Save()
    {
        if (Disabled)
        {
            return;
        }

        Directory.CreateDirectory(SessionsDirectory);
        var root = new IndexFile { Sessions = Sessions };
        // The whole index is rewritten on each save, so the last process to write wins when
        // several processes save concurrently.
        File.WriteAllText(IndexFilePath, JsonSerializer.Serialize(root, JsonDefaults.Files) + Environment.NewLine);
    }

    private string GenerateId()
    {
        string candidate;
        do
        {
            var suffix = new string(Enumerable.Range(0, 4)
                .Select(_ => GeneratedIdAlphabet[System.Random.Shared.Next(GeneratedIdAlphabet.Length)])
                .ToArray());
            candidate = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{suffix}";
        } while (Find(candidate) is not null);
        return candidate;
    }

    private sealed class IndexFile
    {
        public List<SessionInfo> Sessions { get; set; } = new();
    }
}
