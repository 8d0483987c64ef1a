/*
 * Runs the upload and download commands by parsing options and paths, resolving the host, its
 * namespace and the session, and checking the remote path against the transfer policy before
 * connecting. A refusal prints how to grant the path and returns Denied. An allowed transfer runs
 * directly over SFTP, or through a relay on the parent server for an LXD vm, and is then logged
 * and reported.
 */
using System.Text.Json;
using Renci.SshNet;
using SshClient.Console.Core;

namespace SshClient.Console.Commands;

/// <summary>Test de politique puis transfert de fichier via SFTP SSH, pour upload et download.</summary>
public static class CopyCommand
{
    /// <summary>
    /// Returns 0 on success or ExitCodes.Denied on a refusal; usage errors, missing files and SSH
    /// failures leave as CliException instead.
    /// </summary>
    public static int Run(
        TransferDirectionEnum direction,
        IReadOnlyList<string> args,
        ConfigCatalog catalog,
        string? sessionId)
    {
        string? hostAlias = null;
        bool json = false;
        List<string> positional = new();
        // Options may sit anywhere among the paths, and a repeated --host keeps its last value.
        // For ["--host", "web", "a", "b"], NextValue moves i from 0 to 1, so the loop resumes at
        // "a".
        for (int i = 0; i < args.Count; i++)
        {
            switch (args[i])
            {
                case "--host":
                    hostAlias = NextValue(args, ref i, "--host");
                    break;
                case "--json":
                    json = true;
                    break;
                default:
                    if (args[i].StartsWith('-'))
                    {
                        throw new CliException(ExitCodes.UsageError, "option inconnue pour " + Verb(direction) + " : " + args[i]);
                    }
                    positional.Add(args[i]);
                    break;
            }
        }
        if (hostAlias is null)
        {
            throw new CliException(ExitCodes.UsageError, "option --host requise.");
        }
        // Upload takes local then remote, and download takes remote then local. For "download
        // --host web /etc/hosts ./h", remote becomes /etc/hosts and local becomes ./h.
        if (positional.Count != 2)
        {
            throw new CliException(ExitCodes.UsageError, direction == TransferDirectionEnum.Upload
                ? "usage : upload --host <alias> <chemin-local> <chemin-distant>"
                : "usage : download --host <alias> <chemin-distant> <chemin-local>");
        }
        (string local, string remote) = direction == TransferDirectionEnum.Upload
            ? (positional[0], positional[1])
            : (positional[1], positional[0]);

        (ConfigNamespace space, string host) = catalog.ResolveHost(hostAlias);
        string qualifiedHost = space.Qualify(host);
        AppConfigStore configStore = space.Config;
        PolicyStore policyStore = space.Policy;
        HostConnection connection = HostConnection.Resolve(configStore, host);
        SessionStore sessions = SessionStore.Load();
        // The session is resolved before the policy check so a refusal can be logged against it
        // too.
        SessionInfo session = sessions.Resolve(sessionId, catalog.GlobalDefaults.SessionInactivityMinutes);

        (PolicyDecisionEnum decision, string matched) = policyStore.EvaluateTransfer(direction, remote);
        if (decision != PolicyDecisionEnum.Allow)
        {
            string list = direction == TransferDirectionEnum.Upload ? "upload" : "download";
            string grantCommand = direction == TransferDirectionEnum.Upload ? "allow-upload" : "allow-download";
            Terminal.Diagnostic($"{Verb(direction)} non autorisé par la politique (liste {list}, espace {space.Name}) pour le chemin distant : {remote}");
            Terminal.Diagnostic("demandez l'autorisation à l'utilisateur puis :");
            // The hint reuses the namespace option and quoted remote path, so the suggested
            // command targets the list and namespace that refused it.
            Terminal.Diagnostic($"  ssh-client policy {grantCommand} {policyStore.NamespaceOption} \"{remote}\"   # motif exact ou avec *");
            // A refusal is still emitted as JSON and logged in the session before the Denied
            // exit code is returned.
            EmitJson(json, direction, qualifiedHost, local, remote, decision, matched, null, 0);
            SessionLogger.LogTransfer(session, qualifiedHost, direction, local, remote, decision, matched, null, 0);
            return ExitCodes.Denied;
        }

        // Credentials are required only once the policy allows the transfer, and they are looked
        // up by the connection alias that the LXD branch uses to reach the parent.
        HostCredential credential = space.Credentials.Require(connection.ConnectionAlias);
        string qualifiedAlias = space.Qualify(connection.ConnectionAlias);
        // Vm LXD : le transfert passe par un relais sur le serveur parent.
        if (connection.IsLxd)
        {
            // This bounds the idle time of each relay command on the parent; SshRunner.Execute
            // treats zero or less as no limit.
            TimeSpan timeout = TimeSpan.FromSeconds(space.Defaults.TimeoutSeconds);
            using global::Renci.SshNet.SshClient client = SshRunner.Connect(qualifiedAlias, connection.Connection, credential, configStore);
            using SftpClient relaySftp = SshRunner.ConnectSftp(qualifiedAlias, connection.Connection, credential, configStore);
            // Two host-key-verified connections to the parent are open here: the SSH client runs
            // the probe and lxc commands, and the SFTP client moves the temporary relay file.
            TransferResult outcome = direction == TransferDirectionEnum.Upload
                ? SshRunner.UploadLxd(client, relaySftp, connection, qualifiedHost, local, remote, timeout)
                : SshRunner.DownloadLxd(client, relaySftp, connection, qualifiedHost, remote, local, timeout);
            relaySftp.Disconnect();
            client.Disconnect();
            SessionLogger.LogTransfer(session, qualifiedHost, direction, local, remote, decision, matched, outcome.File, outcome.DurationMs);
            sessions.Touch(session);
            // With --json the text summary is skipped, leaving stdout to the JSON document; the
            // summary itself goes to stderr.
            if (!json)
            {
                Terminal.Diagnostic($"{Verb(direction)} ok : {outcome.File.Name} — {outcome.File.Length} octets, sha256 {outcome.File.Sha256}, {outcome.DurationMs} ms");
            }
            EmitJson(json, direction, qualifiedHost, local, remote, decision, matched, outcome.File, outcome.DurationMs);
            return 0;
        }
        using SftpClient sftp = SshRunner.ConnectSftp(qualifiedHost, connection.Connection, credential, configStore);
        TransferResult result = direction == TransferDirectionEnum.Upload
            ? SshRunner.Upload(sftp, qualifiedHost, local, remote)
            : SshRunner.Download(sftp, qualifiedHost, remote, local);
        sftp.Disconnect();

        SessionLogger.LogTransfer(session, qualifiedHost, direction, local, remote, decision, matched, result.File, result.DurationMs);
        sessions.Touch(session);
        if (!json)
        {
            Terminal.Diagnostic($"{Verb(direction)} ok : {result.File.Name} — {result.File.Length} octets, sha256 {result.File.Sha256}, {result.DurationMs} ms");
        }
        EmitJson(json, direction, qualifiedHost, local, remote, decision, matched, result.File, result.DurationMs);
        return 0;
    }

    private static string Verb(TransferDirectionEnum direction)
        => direction == TransferDirectionEnum.Upload ? "upload" : "download";

    /// <summary>
    /// Writes nothing unless --json was given. Enum values are lowercased, so Upload becomes
    /// "upload"; on a refusal file is null and durationMs is 0.
    /// </summary>
    private static void EmitJson(
        bool json,
        TransferDirectionEnum direction,
        string host,
        string localPath,
        string remotePath,
        PolicyDecisionEnum decision,
        string matchedRule,
        FileMetadata? file,
        long durationMs)
    {
        if (!json)
        {
            return;
        }
        Terminal.Out(JsonSerializer.Serialize(new
        {
            direction = direction.ToString().ToLowerInvariant(),
            host,
            localPath,
            remotePath,
            decision = decision.ToString().ToLowerInvariant(),
            matchedRule,
            file,
            durationMs
        }, JsonDefaults.Output));
    }

    /// <summary>
    /// Advances the caller's index past the value it returns. With --host as the last token, index
    /// + 1 equals Count and a usage error is thrown.
    /// </summary>
    private static string NextValue(IReadOnlyList<string> args, ref int index, string option)
    {
        if (index + 1 >= args.Count)
        {
            throw new CliException(ExitCodes.UsageError, "valeur manquante pour " + option + ".");
        }
        return args[++index];
    }
}
