using System.Diagnostics;
using System.Text;
using Renci.SshNet;
using Renci.SshNet.Sftp;

namespace SshClient.Console.Core;

/// <summary>Connexion et exécution SSH via SSH.NET.</summary>
public static class SshRunner
{
    /// <summary>keepalive réseau : sonde SSH émise toutes les 15 s d'inactivité.</summary>
    private static readonly TimeSpan KeepAlive = TimeSpan.FromSeconds(15);

    /// <summary>Ouvre et authentifie une connexion SSH vers l'hôte.</summary>
    /// <returns>un client SSH connecté.</returns>
    public static Renci.SshNet.SshClient Connect(string alias, HostConfig host, HostCredential credential, AppConfigStore configStore)
    {
        // KeepAliveInterval makes SSH.NET send a probe after 15 s of silence, which keeps long
        // relay commands from being cut by idle network middleboxes.
        Renci.SshNet.SshClient client = new(BuildConnectionInfo(host, credential, configStore)) { KeepAliveInterval = KeepAlive };
        ConnectVerified(client, alias, host, configStore);
        return client;
    }

    /// <summary>Ouvre et authentifie une connexion SFTP vers l'hôte (sous-système SFTP SSH).</summary>
    /// <returns>un client SFTP connecté.</returns>
    public static SftpClient ConnectSftp(string alias, HostConfig host, HostCredential credential, AppConfigStore configStore)
    {
        SftpClient client = new(BuildConnectionInfo(host, credential, configStore)) { KeepAliveInterval = KeepAlive };
        ConnectVerified(client, alias, host, configStore);
        return client;
    }

    /// <summary>Construit les paramètres de connexion SSH (hôte, port effectif, authentification).</summary>
    private static ConnectionInfo BuildConnectionInfo(HostConfig host, HostCredential credential, AppConfigStore configStore)
        => new(host.HostName, host.EffectivePort, host.UserName, BuildAuthenticationMethod(host, credential))
            { Timeout = TimeSpan.FromSeconds(configStore.Config.Defaults.ConnectTimeoutSeconds) };

    /// <summary>Connecte un client SSH en vérifiant la clé d'hôte serveur.</summary>
    private static void ConnectVerified(BaseClient client, string alias, HostConfig host, AppConfigStore configStore)
    {
        string? presentedFingerprint = null;
        bool fingerprintMismatch = false, fingerprintCaptured = false;
        client.HostKeyReceived += (_, e) =>
        {
            // The fingerprint follows the OpenSSH format: "SHA256:" plus the unpadded base64 of
            // the SHA-256 of the raw host key, so it can be compared as a string with the stored
            // value.
            presentedFingerprint = "SHA256:" + Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(e.HostKey)).TrimEnd('=');
            // An empty stored fingerprint means first contact: the key is accepted and captured,
            // and is persisted only after Connect succeeds.
            if (string.IsNullOrEmpty(host.HostKeyFingerprint))
            {
                e.CanTrust = true;
                fingerprintCaptured = true;
            }
            else if (host.HostKeyFingerprint == presentedFingerprint)
            {
                e.CanTrust = true;
            }
            else
            {
                // Refusing the key makes Connect throw; the flag lets the catch report a mismatch
                // rather than a generic transport error.
                e.CanTrust = false;
                fingerprintMismatch = true;
            }
        };
        try
        {
            client.Connect();
        }
        catch (Exception ex)
        {
            // Every failure path disposes the client here, so callers never receive a half-opened
            // client to clean up.
            client.Dispose();
            // The mismatch check comes first because the exception SSH.NET raises for a rejected
            // key says nothing about which fingerprint was expected.
            if (fingerprintMismatch)
            {
                throw new CliException(
                    ExitCodes.SshError,
                    $"empreinte de clé d'hôte inattendue pour {alias} : {presentedFingerprint} (attendue : {host.HostKeyFingerprint}). " +
                    "Connexion refusée — vérifier le serveur puis corriger la configuration (`ssh-client host add`).");
            }
            if (ex is Renci.SshNet.Common.SshAuthenticationException)
            {
                throw new CliException(ExitCodes.SshError, $"authentification refusée par {host.HostName} pour {host.UserName} ({ex.Message})");
            }
            throw new CliException(ExitCodes.SshError, $"connexion SSH impossible à {host.HostName}:{host.EffectivePort} ({ex.Message})");
        }
        // Première connexion : l'empreinte réellement présentée est mémorisée.
        if (fingerprintCaptured)
        {
            // This is written only after a successful connect, so a failed first attempt never
            // records a key.
            host.HostKeyFingerprint = presentedFingerprint;
            configStore.Save();
            Terminal.Diagnostic("empreinte de clé d'hôte enregistrée pour " + alias + " : " + presentedFingerprint);
        }
    }

    /// <summary>Téléverse un fichier local vers un chemin distant (sous-système SFTP SSH), défini par la sémantique SCP.</summary>
    /// <returns>le résultat portant les métadonnées du fichier déposé et le temps de transfert.</returns>
    public static TransferResult Upload(SftpClient sftp, string alias, string localPath, string remotePath)
    {
        FileInfo local = new(localPath);
        if (!local.Exists)
        {
            throw new CliException(ExitCodes.ConfigurationError, "fichier local introuvable : " + localPath);
        }
        string target = remotePath;
        // SCP semantics apply: a trailing slash or an existing remote directory means the file
        // keeps its local name inside that directory, e.g. "/srv/" plus "a.txt" gives
        // "/srv/a.txt".
        if (remotePath.EndsWith('/') || (sftp.Exists(remotePath) && sftp.GetAttributes(remotePath).IsDirectory))
        {
            target = remotePath.TrimEnd('/') + '/' + local.Name;
        }
        // The hash and size come from the local file before sending, so the reported metadata
        // describes what was meant to be sent, not what was read back.
        FileMetadata meta = new(local.Name, Sha256File(localPath), ToIso(local.CreationTimeUtc), local.Length);
        Stopwatch stopwatch = Stopwatch.StartNew();
        try
        {
            using FileStream source = File.OpenRead(localPath);
            // The true flag overwrites an existing remote file instead of failing.
            sftp.UploadFile(source, target, true);
        }
        catch (Exception ex)
        {
            throw new CliException(ExitCodes.SshError, "upload impossible vers " + target + " : " + ex.Message);
        }
        stopwatch.Stop();
        // ssh.log : compteurs du transfert dans l'enregistrement déjà écrit par l'exécution SSH.
        SshDebugLog.RecordTransfer(alias, TransferDirectionEnum.Upload, localPath, target, meta);
        return new TransferResult(meta, stopwatch.ElapsedMilliseconds);
    }

    /// <summary>Télécharge un fichier distant vers un chemin local (sous-système SFTP SSH), défini par la sémantique SCP.</summary>
    /// <returns>le résultat portant les métadonnées du fichier téléchargé et le temps de transfert.</returns>
    public static TransferResult Download(SftpClient sftp, string alias, string remotePath, string localPath)
    {
        if (!sftp.Exists(remotePath))
        {
            throw new CliException(ExitCodes.ConfigurationError, "fichier distant introuvable : " + remotePath);
        }
        SftpFileAttributes remoteAttributes = sftp.GetAttributes(remotePath);
        // GetAttributes is called a second time at the attributes line below; both reads come from
        // the same unchanged remote path.
        if (remoteAttributes is not null && remoteAttributes.IsDirectory)
        {
            throw new CliException(ExitCodes.ConfigurationError, "le chemin distant est un répertoire, pas un fichier : " + remotePath);
        }
        string remoteName = PosixFileName(remotePath);
        string target = localPath;
        // A trailing separator or an existing local directory makes the remote name be appended,
        // matching the upload rule.
        if (localPath.EndsWith('/') || localPath.EndsWith(Path.DirectorySeparatorChar) || Directory.Exists(localPath))
        {
            target = Path.Combine(localPath, remoteName);
        }
        SftpFileAttributes attributes = sftp.GetAttributes(remotePath);
        Stopwatch stopwatch = Stopwatch.StartNew();
        try
        {
            using FileStream destination = File.Create(target);
            sftp.DownloadFile(remotePath, destination);
        }
        catch (Exception ex)
        {
            throw new CliException(ExitCodes.SshError, "download impossible depuis " + remotePath + " : " + ex.Message);
        }
        stopwatch.Stop();
        // The hash is computed on the local copy after the download, so it reflects the bytes
        // actually written.
        FileMetadata meta = new(remoteName, Sha256File(target), ToIso(attributes.LastWriteTimeUtc), attributes.Size);
        // ssh.log : compteurs du transfert dans l'enregistrement déjà écrit par l'exécution SSH.
        SshDebugLog.RecordTransfer(alias, TransferDirectionEnum.Download, target, remotePath, meta);
        return new TransferResult(meta, stopwatch.ElapsedMilliseconds);
    }

    /// <summary>Envoie un fichier local vers un chemin distant <b>d'une instance LXD</b> : la vm n'est
    /// joignable que depuis son serveur parent. Le transfert emprunte un <b>relais</b> sur le parent :
    /// envoi du fichier local vers un fichier temporaire du parent par la connexion déjà ouverte
    /// (<paramref name="sftp"/>), poussée du temporaire dans la vm par la commande d'exécution du
    /// parent (<paramref name="ssh"/>), puis suppression du temporaire du parent. Sémantique SCP, code
    /// de sortie 250 (politique) si le fichier source local est introuvable. L'empreinte reportée est
    /// le hash du fichier local calculé avant l'envoi.
    /// </summary>
    /// <returns>le résultat portant les métadonnées du fichier déposé (nom final, taille, sha256) et le temps de transfert.</returns>
    public static TransferResult UploadLxd(Renci.SshNet.SshClient ssh, SftpClient sftp, HostConnection connection, string alias, string localPath, string remotePath, TimeSpan timeout)
    {
        FileInfo local = new(localPath);
        if (!local.Exists)
        {
            throw new CliException(ExitCodes.ConfigurationError, "fichier local introuvable : " + localPath);
        }
        // Sémantique SCP : un chemin distant existant de type répertoire reçoit le nom d'origine.
        string target = remotePath;
        // The guest cannot be reached by SFTP, so whether the target is a directory is asked
        // through a shell probe run on the parent.
        if (remotePath.EndsWith('/') || ProbeGuestPath(ssh, connection, alias, remotePath, timeout).IsDirectory)
        {
            target = remotePath.TrimEnd('/') + '/' + local.Name;
        }
        FileMetadata meta = new(local.Name, Sha256File(localPath), ToIso(local.CreationTimeUtc), local.Length);
        // A fresh GUID name on the parent keeps concurrent transfers from colliding on the relay
        // file.
        string temporaryParent = TemporaryTransferPath();
        Stopwatch stopwatch = Stopwatch.StartNew();
        try
        {
            try
            {
                using FileStream source = File.OpenRead(localPath);
                sftp.UploadFile(source, temporaryParent, true);
            }
            catch (Exception ex)
            {
                throw new CliException(
                    ExitCodes.SshError,
                    $"upload impossible vers {temporaryParent} (hôte {connection.ConnectionAlias}) : {ex.Message}");
            }
            // lxc expects "vm/absolute-path", so the guest path is forced to start with "/", e.g.
            // "web" plus "etc/x" gives "web/etc/x".
            RunOnParent(
                ssh,
                alias,
                "lxc file push " + HostConnection.ShellQuote(temporaryParent) + ' '
                    + HostConnection.ShellQuote(connection.VmName + GuestAbsolutePath(target)),
                timeout,
                "upload impossible vers " + target + " dans la vm " + connection.VmName);
        }
        finally
        {
            // Nettoyage du temporaire du parent, même après un échec de l'envoi ou de la poussée :
            // échec non bloquant.
            TryRemoveParentFile(ssh, alias, temporaryParent, timeout);
        }
        stopwatch.Stop();
        // ssh.log : compteurs du transfert dans l'enregistrement déjà écrit par l'exécution SSH.
        SshDebugLog.RecordTransfer(alias, TransferDirectionEnum.Upload, localPath, target, meta);
        return new TransferResult(meta, stopwatch.ElapsedMilliseconds);
    }

    /// <summary>Télécharge un fichier <b>d'une instance LXD</b> vers un chemin local : la vm n'est
    /// joignable que depuis son serveur parent. Relais symétrique : la commande d'exécution du parent
    /// tire le fichier de la vm dans un fichier temporaire sur le parent, le transfert SFTP rapatrie
    /// ce temporaire vers le chemin local, puis le temporaire du parent est supprimé. Sémantique SCP,
    /// code de sortie 250 (politique) si le chemin distant est un répertoire ou un fichier
    /// inexistant. L'empreinte signalée est le hash du fichier local après rapatriement.
    /// </summary>
    /// <returns>le résultat portant les métadonnées du fichier rapatrié et le temps de transfert.</returns>
    public static TransferResult DownloadLxd(Renci.SshNet.SshClient ssh, SftpClient sftp, HostConnection connection, string alias, string remotePath, string localPath, TimeSpan timeout)
    {
        // One probe answers both existence and type; the directory case is rejected before the
        // absent case.
        GuestPathProbe remote = ProbeGuestPath(ssh, connection, alias, remotePath, timeout);
        if (remote.IsDirectory)
        {
            throw new CliException(ExitCodes.ConfigurationError, "le chemin distant est un répertoire, pas un fichier : " + remotePath);
        }
        if (!remote.Exists)
        {
            throw new CliException(ExitCodes.ConfigurationError, $"fichier distant introuvable : {remotePath} (vm {connection.VmName})");
        }
        string remoteName = PosixFileName(remotePath);
        string target = localPath;
        if (localPath.EndsWith('/') || localPath.EndsWith(Path.DirectorySeparatorChar) || Directory.Exists(localPath))
        {
            target = Path.Combine(localPath, remoteName);
        }
        string temporaryParent = TemporaryTransferPath();
        Stopwatch stopwatch = Stopwatch.StartNew();
        try
        {
            // The pull into the parent's temporary file must finish before SFTP can fetch that
            // file.
            RunOnParent(
                ssh,
                alias,
                "lxc file pull " + HostConnection.ShellQuote(connection.VmName + GuestAbsolutePath(remotePath)) + ' '
                    + HostConnection.ShellQuote(temporaryParent),
                timeout,
                $"download impossible depuis {remotePath} (vm {connection.VmName})");
            try
            {
                using FileStream destination = File.Create(target);
                sftp.DownloadFile(temporaryParent, destination);
            }
            catch (Exception ex)
            {
                throw new CliException(
                    ExitCodes.SshError,
                    $"download impossible depuis {temporaryParent} (hôte {connection.ConnectionAlias}) : {ex.Message}");
            }
        }
        finally
        {
            // Nettoyage du temporaire du parent, même après un échec du rapatriement.
            TryRemoveParentFile(ssh, alias, temporaryParent, timeout);
        }
        stopwatch.Stop();
        FileInfo localInfo = new(target);
        // Métadonnées distantes : mtime lu dans la vm par la sonde (epoch), taille du fichier local.
        DateTime remoteModified = remote.ModifiedEpoch > 0
            ? DateTimeOffset.FromUnixTimeSeconds(remote.ModifiedEpoch).UtcDateTime
            : localInfo.LastWriteTimeUtc;
        FileMetadata meta = new(remoteName, Sha256File(target), ToIso(remoteModified), localInfo.Length);
        // ssh.log : compteurs du transfert dans l'enregistrement déjà écrit par l'exécution SSH.
        SshDebugLog.RecordTransfer(alias, TransferDirectionEnum.Download, target, remotePath, meta);
        return new TransferResult(meta, stopwatch.ElapsedMilliseconds);
    }

    /// <summary>Sonde un chemin distant <b>côté vm</b> : existence, type répertoire et date de
    /// modification (epoch POSIX), en une commande propagée par le serveur parent. Tout code retour
    /// non nul du parent est un échec de transport.</summary>
    private static GuestPathProbe ProbeGuestPath(Renci.SshNet.SshClient ssh, HostConnection connection, string alias, string guestPath, TimeSpan timeout)
    {
        string quoted = HostConnection.ShellQuote(guestPath);
        // Three outcomes are printed: "dir", "absent", or the mtime epoch; if stat fails the
        // output is "0", so the path still counts as an existing file.
        string command = $"if [ -d {quoted} ]; then echo dir; elif [ -e {quoted} ]; then stat -c %Y {quoted} 2>/dev/null || echo 0; else echo absent; fi";
        // The probe is wrapped by BuildRemoteCommand so that it runs inside the vm, unlike the
        // plain lxc push or pull run on the parent.
        string output = RunOnParent(ssh, alias, connection.BuildRemoteCommand(command), timeout, "inspection impossible du chemin " + guestPath + " dans la vm " + connection.VmName).Trim();
        return output switch
        {
            "dir" => new GuestPathProbe(true, true, 0),
            "absent" => new GuestPathProbe(false, false, 0),
            _ => new GuestPathProbe(true, false, long.TryParse(output, out long epoch) ? epoch : 0),
        };
    }

    /// <summary>État d'un chemin distant côté vm, résolu par sonde en une commande.</summary>
    private sealed record GuestPathProbe(bool Exists, bool IsDirectory, long ModifiedEpoch);

    /// <summary>Exécute une commande sur le serveur parent via la connexion déjà ouverte (pas de
    /// nouvelle authentification SSH.NET) ; lève une <see cref="CliException"/> transport sur délai
    /// d'inactivité ou code retour non nul.</summary>
    private static string RunOnParent(Renci.SshNet.SshClient ssh, string alias, string command, TimeSpan timeout, string errorContext)
    {
        // Each chunk is decoded on its own, so a multi-byte UTF-8 character split across two reads
        // can decode wrongly; this matters little for the short outputs expected here.
        StringBuilder stdout = new();
        StringBuilder stderr = new();
        RemoteExecution execution = Execute(
            ssh,
            alias,
            command,
            timeout,
            (buffer, count) => stdout.Append(Encoding.UTF8.GetString(buffer, 0, count)),
            (buffer, count) => stderr.Append(Encoding.UTF8.GetString(buffer, 0, count)));
        if (execution.TimedOut)
        {
            throw new CliException(ExitCodes.SshError, errorContext + " : délai d'inactivité dépassé.");
        }
        // A null exit code (status never received) is also not zero, so it is reported as failure
        // with code "?".
        if (execution.RemoteExitCode != 0)
        {
            string diagnostic = stderr.ToString().Trim();
            throw new CliException(
                ExitCodes.SshError,
                $"{errorContext} (code {execution.RemoteExitCode?.ToString() ?? "?"})" + (diagnostic.Length > 0 ? " : " + diagnostic : ""));
        }
        return stdout.ToString();
    }

    /// <summary>Supprime un fichier du serveur parent (nettoyage d'un relais) ; échec <b>non
    /// bloquant</b> : l'erreur est journalisée sur stderr.</summary>
    private static void TryRemoveParentFile(Renci.SshNet.SshClient ssh, string alias, string path, TimeSpan timeout)
    {
        try
        {
            RunOnParent(ssh, alias, "rm -f " + HostConnection.ShellQuote(path), timeout, "nettoyage impossible de " + path);
        }
        catch (CliException ex)
        {
            // The failure is reported on stderr only, so cleanup never hides the result or the
            // error of the transfer.
            Terminal.Diagnostic(ex.Message);
        }
    }

    /// <summary>Chemin unique d'un fichier de transfert relais dans le <c>/tmp</c> du parent (GUID).</summary>
    private static string TemporaryTransferPath()
        => "/tmp/ssh-client-transfer-" + Guid.NewGuid().ToString("N");

    /// <summary>Rend un chemin visé absolu depuis la racine de la vm (préfixe de la forme <c>vm/chemin</c>).</summary>
    private static string GuestAbsolutePath(string path)
        => path.StartsWith('/') ? path : '/' + path;

    /// <summary>Empreinte SHA-256 d'un fichier local (64 hex en minuscules).</summary>
    private static string Sha256File(string path)
    {
        using FileStream stream = File.OpenRead(path);
        // The hex is lowercased so it matches the 64-character lowercase form given in the
        // summary.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>Nom POSIX (dernier segment) d'un chemin distant.</summary>
    private static string PosixFileName(string remotePath)
    {
        // Trailing slashes are removed first so that "/a/b/" gives "b" rather than an empty name.
        string trimmed = remotePath.TrimEnd('/');
        int slash = trimmed.LastIndexOf('/');
        return slash < 0 ? trimmed : trimmed[(slash + 1)..];
    }

    /// <summary>Condense un horodatage UTC en ISO 8601 (secondes, sans sous-ms).</summary>
    private static string ToIso(DateTime utc) => utc.ToString("yyyy-MM-ddTHH:mm:ssZ");

    /// <summary>Construit la méthode d'authentification depuis le credential de l'hôte.</summary>
    private static AuthenticationMethod BuildAuthenticationMethod(HostConfig host, HostCredential credential) => host.AuthMethod switch
    {
        AuthMethodEnum.PrivateKey when string.IsNullOrEmpty(credential.PrivateKey) =>
            throw new CliException(ExitCodes.ConfigurationError, $"clé privée absente pour {host.UserName}@{host.HostName} — re-déclarer l'hôte (`ssh-client host add --key`)."),
        AuthMethodEnum.PrivateKey => new PrivateKeyAuthenticationMethod(host.UserName, LoadPrivateKey(credential)),
        AuthMethodEnum.Password when string.IsNullOrEmpty(credential.Password) =>
            throw new CliException(ExitCodes.ConfigurationError, $"mot de passe absent pour {host.UserName}@{host.HostName} — re-déclarer l'hôte (`ssh-client host add --password-stdin`)."),
        AuthMethodEnum.Password => new PasswordAuthenticationMethod(host.UserName, credential.Password),
        _ => throw new CliException(ExitCodes.ConfigurationError, $"méthode d'authentification inconnue : {host.AuthMethod}")
    };

    /// <summary>Construit la clé privée SSH depuis les octets du credential, avec passphrase optionnelle.</summary>
    public static PrivateKeyFile LoadPrivateKey(HostCredential credential)
    {
        using MemoryStream stream = new(Encoding.UTF8.GetBytes(credential.PrivateKey!));
        // An empty passphrase selects the constructor without a passphrase, so encrypted keys
        // raise the passphrase exception caught below.
        try
        {
            return string.IsNullOrEmpty(credential.Passphrase)
                ? new PrivateKeyFile(stream)
                : new PrivateKeyFile(stream, credential.Passphrase);
        }
        catch (Renci.SshNet.Common.SshPassPhraseNullOrEmptyException)
        {
            throw new CliException(ExitCodes.SshError, "la clé privée est protégée par une passphrase — fournir `--passphrase-stdin` lors du `host add`.");
        }
        catch (Exception ex)
        {
            throw new CliException(ExitCodes.SshError, "clé privée illisible : " + ex.Message);
        }
    }

    /// <summary>Exécute une commande non interactive sur un client déjà connecté.</summary>
    public static RemoteExecution Execute(Renci.SshNet.SshClient client, string host, string command, TimeSpan timeout, Action<byte[], int> onStdout, Action<byte[], int> onStderr)
    {
        // A timeout of zero or less turns off the idle limit.
        bool idleLimited = timeout > TimeSpan.Zero;
        // ssh.log : capture in-memory du transport (écrite au résumé même sur échec SSH).
        string commandToRun = $"exec 0</dev/null\n{command}";
        using SshDebugTrace trace = SshDebugTrace.Begin(host, command);
        void EmitStdout(byte[] buffer, int count)
        {
            trace.WriteStdout(buffer, count);
            onStdout(buffer, count);
        }
        void EmitStderr(byte[] buffer, int count)
        {
            trace.WriteStderr(buffer, count);
            onStderr(buffer, count);
        }
        using SshCommand sshCommand = client.CreateCommand(commandToRun);

        // stdin de la commande distante redirigé vers /dev/null : une commande qui lit stdin
        // ne reste pas bloquée en attente d'une entrée.

        Stopwatch timer = Stopwatch.StartNew();
        Stopwatch idle = Stopwatch.StartNew();
        IAsyncResult async = sshCommand.BeginExecute();
        bool timedOut = false;
        bool exitObserved = false;
        // Polling replaces the blocking EndExecute so that output is streamed live and the idle
        // timer can be checked.
        while (!async.IsCompleted)
        {
            // The non-short-circuit "|" pumps both streams on every pass, even when stdout already
            // produced data.
            bool pulsed = Pump(sshCommand.OutputStream, EmitStdout) | Pump(sshCommand.ExtendedOutputStream, EmitStderr);
            if (pulsed)
            {
                idle.Restart();
            }
            // The loop leaves when an exit status has arrived and nothing is left to read, even if
            // the channel never closes, for example while a background child keeps it open.
            if (!pulsed && sshCommand.ExitStatus is not null)
            {
                // code de sortie observé sans fin du canal de session : le drainage est borné ci-dessous.
                exitObserved = true;
                break;
            }
            // The timeout measures inactivity, not total run time: any output restarts the idle
            // timer.
            if (idleLimited && idle.Elapsed > timeout)
            {
                timedOut = true;
                break;
            }
            if (!pulsed)
            {
                // The 25 ms sleep only happens on passes with no output, which limits CPU use
                // without slowing active streams.
                Thread.Sleep(25);
            }
        }

        // Drainage borné : les données déjà reçues puis fermeture d'émission des sorties,
        // sans inviter le serveur à couper ses processus descendants.
        Pump(sshCommand.OutputStream, EmitStdout);
        Pump(sshCommand.ExtendedOutputStream, EmitStderr);
        if (timedOut)
        {
            // Cancel is given false and a 500 ms bound, and any failure is swallowed since the
            // connection may already be gone.
            try { sshCommand.CancelAsync(false, 500); } catch { /* connexion possiblement déjà tombée */ }
            trace.Complete(null, true);
            return new RemoteExecution(null, true, timer.ElapsedMilliseconds);
        }
        if (exitObserved && !async.IsCompleted)
        {
            int? observedExit = sshCommand.ExitStatus;
            try { sshCommand.CancelAsync(false, 500); } catch { /* connexion possiblement déjà tombée */ }
            trace.Complete(observedExit, false);
            return new RemoteExecution(observedExit, false, timer.ElapsedMilliseconds);
        }

        // EndExecute is reached only when the command completed on its own, so it does not block.
        sshCommand.EndExecute(async);
        Pump(sshCommand.OutputStream, EmitStdout);
        Pump(sshCommand.ExtendedOutputStream, EmitStderr);
        trace.Complete(sshCommand.ExitStatus, false);
        return new RemoteExecution(sshCommand.ExitStatus, false, timer.ElapsedMilliseconds);
    }

    /// <summary>Relaie les octets disponibles d'un flux de sortie. Lecture bloquante seulement
    /// quand <c>Length</c> annonce des octets ; retourne vrai si au moins un octet a été lu.</summary>
    private static bool Pump(Stream stream, Action<byte[], int> sink)
    {
        bool read = false;
        // Length is checked before reading so that Read is never called on an empty stream, where
        // it could block.
        while (stream.Length > 0)
        {
            byte[] buffer = new byte[8192];
            int count = stream.Read(buffer, 0, buffer.Length);
            if (count <= 0)
            {
                break;
            }
            sink(buffer, count);
            read = true;
        }
        return read;
    }
}
