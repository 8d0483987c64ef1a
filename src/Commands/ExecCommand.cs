/*
 * Runs the `exec` subcommand: it parses options, resolves the host into its namespace and session,
 * and evaluates the namespace policy on the remote command. A denial returns at once, and an
 * unknown verdict also returns unless `--once` is given; both cases are logged first. Otherwise it
 * opens an SSH client and streams the output chunks into capped log buffers and either the
 * terminal or capped JSON buffers. It then logs the run and touches the session. It returns a
 * timeout code or the remote exit code, and the client is disposed in every case.
 */
using System.Text.Json;
using SshClient.Console.Core;

namespace SshClient.Console.Commands;

/// <summary>
/// Exécute une commande distante après évaluation de la politique. Évaluée globalement puis, pour chaque
/// segment (commande sur une ligne + pipelines) : <c>policies/global.json</c> (si <c>global: true</c>) et
/// politique propre de l'espace de l'hôte (<i>namespace/config/hosts{,.local}.json</i>) — toutes doivent
/// autoriser (politiques additives). Une commande refusée est bloquée. Une commande unknown suspend
/// l'exécution (code 253) pour demande d'autorisation à l'utilisateur. Journalise chaque décision et chaque
/// exécution.
/// </summary>
public static class ExecCommand
{
    /// <summary>
    /// Returns a process exit code: usage errors are thrown as CliException, while policy and
    /// remote outcomes map to ExitCodes values.
    /// </summary>
    public static int Run(IReadOnlyList<string> args, ConfigCatalog catalog, string sessionId)
    {
        string? host = null;
        int? timeout = null;
        bool json = false;
        bool once = false;
        List<string>? remainder = null;

        // Options may repeat; for `--host` and `--timeout` the last occurrence wins.
        for (int i = 0; i < args.Count; i++)
        {
            switch (args[i])
            {
                case "--host":
                    host = NextValue(args, ref i, "--host");
                    break;
                case "--timeout":
                    string timeoutText = NextValue(args, ref i, "--timeout");
                    // Rejects text such as "abc" or "-1"; "0" is accepted, and the error message
                    // describes it as unlimited.
                    if (!int.TryParse(timeoutText, out int timeoutValue) || timeoutValue < 0)
                    {
                        throw new CliException(ExitCodes.UsageError, $"valeur de --timeout invalide : {timeoutText} (secondes ≥ 0 ; 0 = illimité).");
                    }

                    timeout = timeoutValue;
                    break;
                case "--json":
                    json = true;
                    break;
                case "--once":
                    once = true;
                    break;
                // Everything after `--` is the remote command, taken verbatim; setting i to
                // args.Count ends the loop. For example, ["--host","web","--","ls","-l"] gives
                // remainder ["ls","-l"].
                case "--":
                    remainder = args.Skip(i + 1).ToList();
                    i = args.Count;
                    break;
                default:
                    throw new CliException(ExitCodes.UsageError, $"option inconnue pour exec : {args[i]}");
            }
        }

        if (host is null)
        {
            throw new CliException(ExitCodes.UsageError, "option --host requise.");
        }

        // Also catches `--` given as the last argument, which yields an empty remainder.
        if (remainder is null || remainder.Count == 0)
        {
            throw new CliException(ExitCodes.UsageError, "commande manquante — la commande distante suit `--`.");
        }

        // Arguments are joined with single spaces, so ["echo","a b"] becomes "echo a b"; policy,
        // logs and JSON all see this joined string.
        string command = string.Join(' ', remainder);
        (ConfigNamespace ns, string name) = catalog.ResolveHost(host);
        // The namespace-qualified name identifies the host in logs and JSON output.
        string qualified = ns.Qualify(name);
        AppConfigStore config = ns.Config;
        PolicyStore policies = ns.Policy;
        HostConnection connection = HostConnection.Resolve(config, name);
        SessionStore sessions = SessionStore.Load();
        // Resolves the caller's session, using the global inactivity window in minutes.
        SessionInfo session = sessions.Resolve(sessionId, catalog.GlobalDefaults.SessionInactivityMinutes);
        PolicyEvaluation evaluation = PolicyEvaluator.Evaluate(policies, command);

        if (evaluation.Decision == PolicyDecisionEnum.Deny)
        {
            ReportBlockedSegments(evaluation);
            Terminal.Diagnostic($"commande refusée par la politique (deny : {evaluation.MatchedRule}, espace {ns.Name}).");
            EmitResultJson(json, qualified, command, evaluation, null, "", "", false, 0, false);
            SessionLogger.LogExec(session, qualified, command, PolicyDecisionEnum.Deny, once, null, 0, false, "", "", false);
            return ExitCodes.Denied;
        }

        // An unknown verdict without `--once` stops here with ApprovalRequired and prints the
        // policy commands the user can run.
        if (evaluation.Decision == PolicyDecisionEnum.Unknown && !once)
        {
            ReportBlockedSegments(evaluation);
            Terminal.Diagnostic($"commande non couverte par la politique (unknown, espace {ns.Name}).");
            Terminal.Diagnostic("demandez l'autorisation à l'utilisateur puis :");
            Terminal.Diagnostic($"  ssh-client policy allow {policies.NamespaceOption} \"{command}\"   # autoriser toujours");
            Terminal.Diagnostic($"  ssh-client policy deny  {policies.NamespaceOption} \"{command}\"   # refuser toujours");
            Terminal.Diagnostic($"  ssh-client exec --once …            # autoriser une seule fois");
            EmitResultJson(json, qualified, command, evaluation, null, "", "", false, 0, false);
            SessionLogger.LogExec(session, qualified, command, PolicyDecisionEnum.Unknown, once, null, 0, false, "", "", false);
            return ExitCodes.ApprovalRequired;
        }

        // Reaching this point with Unknown means `--once` was given; the run proceeds without
        // changing the policy.
        if (evaluation.Decision == PolicyDecisionEnum.Unknown)
        {
            Terminal.Diagnostic("exécution ponctuelle (--once) : la décision n'est pas persistée.");
        }

        // An explicit `--timeout` overrides the namespace default; for example, `--timeout 30`
        // gives 30 s.
        TimeSpan effectiveTimeout = TimeSpan.FromSeconds(timeout ?? ns.Defaults.TimeoutSeconds);

        // Capture bornée pour le journal ; capture complète pour la sortie JSON (bornée plus haut).
        CappedBuffer logStdout = new(CappedBuffer.SessionLogMaxBytes);
        CappedBuffer logStderr = new(CappedBuffer.SessionLogMaxBytes);
        // In JSON mode, output is captured instead of streamed and the terminal streams stay null,
        // so stdout carries only the JSON document.
        CappedBuffer? resultStdout = json ? new CappedBuffer(CappedBuffer.JsonOutputMaxBytes) : null;
        CappedBuffer? resultStderr = json ? new CappedBuffer(CappedBuffer.JsonOutputMaxBytes) : null;
        Stream? standardOutput = json ? null : Terminal.StandardOutput();
        Stream? standardError = json ? null : Terminal.StandardError();
        // The credential is looked up by the connection alias, not by the host name the user
        // typed.
        HostCredential credential = ns.Credentials.Require(connection.ConnectionAlias);

        Renci.SshNet.SshClient client = SshRunner.Connect(ns.Qualify(connection.ConnectionAlias), connection.Connection, credential, config);
        try
        {
            var execution = SshRunner.Execute(
                client,
                qualified,
                connection.BuildRemoteCommand(command),
                effectiveTimeout,
                (buffer, count) =>
                {
                    // Each chunk goes to the capped log buffer, the optional JSON buffer and the
                    // optional terminal stream; the flush makes streamed output appear as it
                    // arrives.
                    logStdout.Write(buffer, count);
                    resultStdout?.Write(buffer, count);
                    standardOutput?.Write(buffer, 0, count);
                    standardOutput?.Flush();
                },
                (buffer, count) =>
                {
                    logStderr.Write(buffer, count);
                    resultStderr?.Write(buffer, count);
                    standardError?.Write(buffer, 0, count);
                    standardError?.Flush();
                });

            // Disconnects before logging; disposal still follows in the finally block.
            client.Disconnect();

            // The log records one truncation flag, which is true if either stream hit its cap.
            SessionLogger.LogExec(
                session,
                qualified,
                command,
                evaluation.Decision,
                once,
                execution.RemoteExitCode,
                execution.DurationMs,
                execution.TimedOut,
                logStdout.Text(),
                logStderr.Text(),
                logStdout.Truncated || logStderr.Truncated);
            sessions.Touch(session);

            // On timeout the JSON result carries a null exit code and timedOut true, together with
            // whatever output was captured.
            if (execution.TimedOut)
            {
                Terminal.Diagnostic($"aucune sortie du serveur depuis {effectiveTimeout.TotalSeconds:0} s — délai d'inactivité dépassé, canal fermé. Augmentez --timeout (0 = illimité) pour un script plus long.");
                EmitResultJson(json, qualified, command, evaluation, null, resultStdout?.Text() ?? "", resultStderr?.Text() ?? "", resultStdout?.Truncated == true || resultStderr?.Truncated == true, execution.DurationMs, true);
                return ExitCodes.Timeout;
            }

            // A missing remote exit code is treated as 1 before it goes through
            // ExitCodes.ClampRemote.
            int exitCode = execution.RemoteExitCode ?? 1;
            if (execution.RemoteExitCode is null)
            {
                Terminal.Diagnostic("le serveur n'a pas retourné de code de sortie (commande interrompue ?).");
            }

            EmitResultJson(json, qualified, command, evaluation, execution.RemoteExitCode, resultStdout?.Text() ?? "", resultStderr?.Text() ?? "", resultStdout?.Truncated == true || resultStderr?.Truncated == true, execution.DurationMs, false);
            return ExitCodes.ClampRemote(exitCode);
        }
        finally
        {
            // Runs whether Execute returns or throws, so the client never outlives this call.
            client?.Dispose();
        }
    }

    /// <summary>
    /// En commande composée, précise sur stderr quels segments ont décidé le verdict global — l'utilisateur
    /// comprend ainsi pourquoi un script est refusé ou suspendu pour demande d'autorisation.
    /// </summary>
    private static void ReportBlockedSegments(PolicyEvaluation evaluation)
    {
        // A single segment's verdict is already shown by the caller's own message, so a
        // per-segment breakdown would only repeat it.
        if (evaluation.Segments.Count <= 1)
        {
            return;
        }

        // Only segments that are not Allow explain a deny or unknown verdict, so allowed segments
        // are skipped.
        foreach (SegmentEvaluation segment in evaluation.Segments.Where(s => s.Decision != PolicyDecisionEnum.Allow))
        {
            // The rule suffix is left out when no rule matched, which is typical of unknown
            // segments.
            Terminal.Diagnostic($"segment `{segment.Segment}` → {segment.Decision.ToString().ToLowerInvariant()}{(segment.MatchedRule is null ? "" : $" (règle : {segment.MatchedRule})")}");
        }
    }

    private static void EmitResultJson(bool json, string host, string command, PolicyEvaluation evaluation, int? remoteExitCode, string stdout, string stderr, bool truncated, long durationMs, bool timedOut)
    {
        // Does nothing in text mode, so every exit path can call it unconditionally.
        if (!json)
        {
            return;
        }

        Terminal.Out(JsonSerializer.Serialize(
            new ExecutionResult(host, command, evaluation.Decision, evaluation.MatchedRule, remoteExitCode, stdout, stderr, truncated, durationMs, timedOut),
            JsonDefaults.Output));
    }

    private static string NextValue(IReadOnlyList<string> args, ref int index, string option)
    {
        // Throws when the option is the last argument and has no value after it.
        if (index + 1 >= args.Count)
        {
            throw new CliException(ExitCodes.UsageError, $"valeur manquante pour {option}.");
        }

        // The pre-increment moves the caller's loop index onto the value, so the loop does not
        // parse it as an option.
        return args[++index];
    }
}
