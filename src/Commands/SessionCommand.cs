using System.Text.Json;
using SshClient.Console.Core;

namespace SshClient.Console.Commands;

/// <summary>
/// <c>ssh-client session</c> : inscription des sessions SSH et de leur activité.
/// <para>
/// Une session est un regroupement d'<c>exec</c> et de transferts séparés par moins de la
/// fenêtre d'inactivité configurée (<c>defaults.session_inactivity_minutes</c>). Les sous-commandes
/// <c>start</c> et <c>end</c> sont dédiées aux agents disposant d'un shell local : <c>start</c> imprime
/// un identifiant, à réinjecter via <c>--session</c> sur chaque appel du cycle, puis <c>end</c> le libère
/// explicitement. Sans <c>--session</c>, les appels intègrent une session par l'inactivité ; les
/// sessions ne sont jamais obligatoires.
/// </para>
/// </summary>
public static class SessionCommand
{
    public static int Run(IReadOnlyList<string> args, ConfigCatalog catalog)
    {
        if (args.Count == 0)
        {
            throw new CliException(ExitCodes.UsageError, "sous-commande session manquante (start, end, current, list).");
        }

        // Disabled storage only adds a warning; the subcommand still runs on whatever the store
        // loads.
        if (SessionStore.Disabled)
        {
            Terminal.Diagnostic("inscription locale des sessions désactivée (--no-sessions ou SSHCLIENT_NO_SESSIONS=1) — aucune donnée n'est persistée.");
        }

        var store = SessionStore.Load();
        var inactivityMinutes = catalog.GlobalDefaults.SessionInactivityMinutes;
        var sub = args[0];
        var rest = args.Skip(1).ToList();
        // Flags other than --json are ignored by current and list.
        return sub switch
        {
            "start" => Start(store, rest),
            "end" => End(store, rest, inactivityMinutes),
            "current" => Current(store, rest.Contains("--json"), inactivityMinutes),
            "list" => List(store, rest.Contains("--json"), inactivityMinutes),
            _ => throw new CliException(ExitCodes.UsageError, $"sous-commande session inconnue : {sub}"),
        };
    }

    private static int Start(SessionStore store, IReadOnlyList<string> args)
    {
        if (args.Count > 1)
        {
            throw new CliException(ExitCodes.UsageError, "usage : session start [<id>]");
        }

        // A single argument becomes the requested id; with none, the store picks one. The id alone
        // goes to standard output so a shell can capture it for --session.
        var session = store.Create(args.Count == 1 ? args[0] : null, explicitStart: true);
        Terminal.Out(session.Id);
        Terminal.Diagnostic($"session démarrée : {session.Id}");
        return ExitCodes.Success;
    }

    private static int End(SessionStore store, IReadOnlyList<string> args, int inactivityMinutes)
    {
        if (args.Count > 1)
        {
            throw new CliException(ExitCodes.UsageError, "usage : session end [<id>]");
        }

        SessionInfo? session;
        if (args.Count == 1)
        {
            session = store.Find(args[0]);
            if (session is null)
            {
                // Idempotent : terminer une session inconnue n'échoue pas.
                Terminal.Diagnostic($"session inconnue : {args[0]} — rien à terminer.");
                return ExitCodes.Success;
            }
        }
        else
        {
            // Without an id, only the session still within the inactivity window is ended; an
            // expired one is left as is.
            session = store.FindActive(inactivityMinutes);
            if (session is null)
            {
                Terminal.Diagnostic("aucune session active — rien à terminer.");
                return ExitCodes.Success;
            }
        }

        // A session found by id may already be ended; ending it again only reports that and still
        // succeeds.
        if (session.EndedAt.HasValue)
        {
            Terminal.Diagnostic($"la session {session.Id} est déjà terminée.");
            return ExitCodes.Success;
        }

        store.End(session);
        Terminal.Diagnostic($"session terminée : {session.Id}");
        return ExitCodes.Success;
    }

    private static int Current(SessionStore store, bool json, int inactivityMinutes)
    {
        var session = store.FindActive(inactivityMinutes);
        if (json)
        {
            // Prints the literal null with no session, so a JSON caller always gets one parseable
            // value and exit code 0.
            Terminal.Out(session is null ? "null" : JsonSerializer.Serialize(ToView(session, inactivityMinutes), JsonDefaults.Output));
            return ExitCodes.Success;
        }

        if (session is null)
        {
            Terminal.Out("(aucune session active)");
            return ExitCodes.Success;
        }

        // Time left is measured from the last activity, not from the start; a negative span means
        // the window has already passed, which Math.Max below clamps to 0.
        var expiresIn = session.LastActivityAt.AddMinutes(inactivityMinutes) - DateTime.UtcNow;
        Terminal.Out($"session    : {session.Id}");
        Terminal.Out($"début      : {session.StartedAt:yyyy-MM-ddTHH:mm:ssZ}");
        Terminal.Out($"activité   : {session.LastActivityAt:yyyy-MM-ddTHH:mm:ssZ}");
        // Rounds up so a partial minute still shows as 1; for example 90 seconds left prints "dans
        // 2 min", and an already expired window prints "dans 0 min".
        Terminal.Out($"expiration : dans {Math.Max(0, (int)Math.Ceiling(expiresIn.TotalMinutes))} min");
        return ExitCodes.Success;
    }

    private static int List(SessionStore store, bool json, int inactivityMinutes)
    {
        // Most recently active sessions come first, in both text and JSON output.
        var sessions = store.Sessions.OrderByDescending(s => s.LastActivityAt).ToList();
        if (json)
        {
            // An empty store serializes as an empty JSON array rather than the "(aucune session)"
            // text.
            Terminal.Out(JsonSerializer.Serialize(sessions.Select(s => ToView(s, inactivityMinutes)).ToList(), JsonDefaults.Output));
            return ExitCodes.Success;
        }

        if (sessions.Count == 0)
        {
            Terminal.Out("(aucune session)");
            return ExitCodes.Success;
        }

        var now = DateTime.UtcNow;
        foreach (var s in sessions)
        {
            // State is computed against one shared "now" so every row in the listing is judged at
            // the same instant.
            var state = s.State(inactivityMinutes, now).ToString().ToLowerInvariant();
            // Pads the state to 7 characters, the length of "expired", so the activity column
            // lines up.
            Terminal.Out($"{s.Id}  {state,-7}  activité : {s.LastActivityAt:yyyy-MM-ddTHH:mm:ssZ}");
        }

        return ExitCodes.Success;
    }

    /// <summary>Vue figée d'une session (printer de commande, indépendant du modèle mutable).</summary>
    private static object ToView(SessionInfo session, int inactivityMinutes) => new
    {
        id = session.Id,
        startedAt = session.StartedAt,
        lastActivityAt = session.LastActivityAt,
        endedAt = session.EndedAt,
        state = session.State(inactivityMinutes, DateTime.UtcNow).ToString().ToLowerInvariant(),
    };
}
