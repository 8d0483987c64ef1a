/*
 * Implements the `host` subcommands over a ConfigCatalog. `add` parses options into either an SSH
 * host (address, user, port and a key or password credential) or an LXD host (a VM reached through
 * an SSH parent host). It then saves the namespace config, stores or drops the credential, and
 * makes a best-effort probe connection. `remove` deletes the entry and its credential and warns
 * about LXD hosts that still name it as their parent. `list` prints every host in text or JSON
 * form. `test` connects, runs `true` and reports timings and the exit code.
 */
using System.Text.Json;
using SshClient.Console.Core;
using Renci.SshNet;

namespace SshClient.Console.Commands;

/// <summary>Commande `host` : gestion du catalogue d'hôtes distants (fichiers de l'espace local ou référencé).</summary>
public static class HostCommand
{
    /// <summary>Exécute la sous-commande `host <add|remove|list|test>` ; renvoie le code de sortie du CLI.</summary>
    public static int Run(IReadOnlyList<string> args, ConfigCatalog catalog)
    {
        // With no verb there is nothing to dispatch, so this is a usage error rather than a
        // default action.
        if (args.Count == 0) throw new CliException(ExitCodes.UsageError, "sous-commande host manquante (add, remove, list, test).");
        var verb = args[0];
        var rest = args.Skip(1).ToList();
        // Each branch receives only the arguments after the verb; `list` only looks for `--json`
        // anywhere among them and ignores every other word.
        return verb switch
        {
            "add" => Add(catalog, rest),
            "remove" => Remove(catalog, rest),
            "list" => List(catalog, rest.Contains("--json")),
            "test" => Test(catalog, rest),
            _ => throw new CliException(ExitCodes.UsageError, $"sous-commande host inconnue : {verb}")
        };
    }

    private static int Add(ConfigCatalog catalog, IReadOnlyList<string> args)
    {
        // Options may come in any order and the alias is whichever bare word is seen first, so all
        // parsed values stay null until the loop finishes.
        string? alias = null, hostName = null, user = null, keyPath = null;
        string? lxdHost = null, vmName = null;
        bool passphraseFromStdin = false, passwordFromStdin = false, portGiven = false;
        var port = 22;
        // NextValue advances i past the value it consumes, so `web --host h --user u` leaves alias
        // "web", hostName "h" and user "u".
        for (var i = 0; i < args.Count; i++)
        {
            switch (args[i])
            {
                case "--host": hostName = NextValue(args, ref i, "--host"); break;
                case "--user": user = NextValue(args, ref i, "--user"); break;
                case "--key": keyPath = NextValue(args, ref i, "--key"); break;
                case "--lxd-host": lxdHost = NextValue(args, ref i, "--lxd-host"); break;
                case "--vm": vmName = NextValue(args, ref i, "--vm"); break;
                case "--passphrase-stdin": passphraseFromStdin = true; break;
                case "--password-stdin": passwordFromStdin = true; break;
                case "--port":
                    var raw = NextValue(args, ref i, "--port");
                    // Only 1 to 65535 is accepted: "0", "70000" or "abc" all fail here.
                    if (!int.TryParse(raw, out var parsed) || parsed <= 0 || parsed > 65535)
                        throw new CliException(ExitCodes.UsageError, $"valeur de --port invalide : {raw}");
                    // portGiven records an explicit `--port`, even `--port 22`, so that the LXD
                    // branch can reject it although it equals the default.
                    port = parsed; portGiven = true; break;
                default:
                    // A second bare word, or any unknown option starting with '-', falls through
                    // to the error.
                    if (alias == null && !args[i].StartsWith('-')) { alias = args[i]; break; }
                    throw new CliException(ExitCodes.UsageError, $"argument inconnu pour host add : {args[i]}");
            }
        }
        // Any LXD option switches to AddLxd, which rejects the call if any SSH-only option was
        // also given.
        if (lxdHost != null || vmName != null)
            return AddLxd(catalog, alias, lxdHost, vmName,
                sshOptionUsed: hostName != null || user != null || keyPath != null || passwordFromStdin || passphraseFromStdin || portGiven);
        if (alias == null || hostName == null || user == null)
            throw new CliException(ExitCodes.UsageError, "usage : host add <alias>|<espace>/<alias> --host <fqdn|ip> --user <utilisateur> (--key <chemin> [--passphrase-stdin] | --password-stdin) [--port <n>]\n" +
                                        "        host add <alias>|<espace>/<alias> --lxd-host <alias-hôte> --vm <nom-vm>");
        var useKey = keyPath != null;
        // The equality rejects both giving `--key` together with `--password-stdin` and giving
        // neither.
        if (useKey == passwordFromStdin) throw new CliException(ExitCodes.UsageError, "choisir exactement une méthode d'authentification : --key <chemin> ou --password-stdin.");
        if (passphraseFromStdin && !useKey) throw new CliException(ExitCodes.UsageError, "--passphrase-stdin n'a de sens qu'avec --key.");
        // The credential is built, and the key file checked, before anything is written, so a bad
        // key or empty stdin leaves the config untouched.
        var (method, credential) = useKey ? BuildKeyCredential(keyPath!, passphraseFromStdin) : BuildPasswordCredential();
        var (ns, hostAlias) = catalog.ResolveHostForWrite(alias);
        var qualified = ns.Qualify(hostAlias);
        // An existing alias is overwritten rather than refused; only a diagnostic marks the
        // replacement.
        if (ns.Hosts.ContainsKey(hostAlias))
            Terminal.Diagnostic($"l'hôte {qualified} existe déjà — déclaration et identifiants remplacés.");
        var config = new HostConfig { HostName = hostName, Port = port, UserName = user, AuthMethod = method };
        // The config file is saved before the credential is stored, and the probe below only runs
        // once both are in place.
        ns.Config.Config.Hosts[hostAlias] = config;
        ns.Config.Save();
        ns.Credentials.Set(hostAlias, credential);
        Terminal.Diagnostic($"hôte enregistré : {qualified} → {user}@{hostName}:{port} (auth : {method.ToString().ToLowerInvariant()}) [{ns.Directory}]");
        // Capture de l'empreinte de clé d'hôte au premier contact (TOFU) : host add est justement l'endroit où un
        // diagnostic d'empreinte absente est acceptable — upload/download/exec ne sont pas le moment.
        try
        {
            // The probe uses the same config object, and its fingerprint is only read after
            // Connect returns.
            using var probe = SshRunner.Connect(qualified, config, credential, ns.Config);
            probe.Disconnect();
            Terminal.Diagnostic($"empreinte de clé d'hôte : {config.HostKeyFingerprint} — vérifiez qu'elle correspond au serveur attendu.");
        }
        catch (CliException e) { Terminal.Diagnostic($"hôte enregistré sans empreinte : {e.Message}"); Terminal.Diagnostic("l'empreinte sera capturée à la première connexion réussie (host test ou exec)."); }
        return 0;
    }

    /// <summary>
    /// Registers a host that runs commands inside a VM reached through an existing SSH host in the
    /// same namespace.
    /// </summary>
    private static int AddLxd(ConfigCatalog catalog, string? reference, string? lxdHost, string? vmName, bool sshOptionUsed)
    {
        // Hôte ssh + nom de vm, sans identifiants ssh propres.
        if (sshOptionUsed)
            throw new CliException(ExitCodes.UsageError, "--lxd-host/--vm sont exclusifs des options ssh (--host, --user, --key, --password-stdin, --passphrase-stdin, --port).");
        // The alias, `--lxd-host` and `--vm` are all required; `--lxd-host` alone reaches this
        // check with a null VM name.
        if (reference == null || lxdHost == null || vmName == null)
            throw new CliException(ExitCodes.UsageError, "usage : host add <alias>|<espace>/<alias> --lxd-host <alias-hôte> --vm <nom-vm>");
        if (!HostConnection.IsValidVmName(vmName))
            throw new CliException(ExitCodes.UsageError, $"nom de vm invalide : {vmName} (lettres, chiffres et tirets ; commence par un alphanumérique).");
        // L'hôte parent doit exister (alias simple = espace local, ou <espace>/<alias> résolu) et être un hôte ssh.
        var (ns, parentAlias) = catalog.TryResolveHost(lxdHost) ?? throw new CliException(ExitCodes.ConfigurationError, $"hôte parent inconnu : {lxdHost} (voir `ssh-client host list`)");
        // Only one level of indirection is allowed: a parent that is itself an LXD host is
        // refused.
        if (ns.Hosts[parentAlias].Type != HostTypeEnum.Ssh)
            throw new CliException(ExitCodes.ConfigurationError, $"l'hôte parent {ns.Qualify(parentAlias)} doit être un hôte ssh (le chaînage d'hôtes lxd n'est pas supporté).");
        var name = QualifiedName.Parse(reference, "alias d'hôte");
        // A qualified reference is accepted only if it names the parent's namespace, for example
        // `prod/vm1` with parent `prod/box`.
        if (name.IsQualified && name.Namespace != ns.Name)
            throw new CliException(ExitCodes.UsageError, $"un hôte lxd est déclaré dans l'espace de son hôte parent ({ns.Name}) — écrire `{ns.Qualify(name.Name)}` ou omettre l'espace.");
        var hostAlias = name.Name;
        if (hostAlias == parentAlias)
            throw new CliException(ExitCodes.UsageError, "l'alias de l'hôte lxd ne peut pas être son propre hôte parent.");
        var qualified = ns.Qualify(hostAlias);
        if (ns.Hosts.ContainsKey(hostAlias))
            Terminal.Diagnostic($"l'hôte {qualified} existe déjà — déclaration remplacée.");
        // The entry keeps only the type, the parent alias and the VM name; address, user and auth
        // come from the parent when the host is resolved.
        ns.Config.Config.Hosts[hostAlias] = new HostConfig { Type = HostTypeEnum.Lxd, LxdHost = parentAlias, VmName = vmName };
        ns.Config.Save();
        // Any credential left by an earlier SSH declaration under this alias is dropped.
        ns.Credentials.Remove(hostAlias); // un hôte lxd n'a pas d'identifiants ssh propres
        Terminal.Diagnostic($"hôte enregistré : {qualified} → vm {vmName} via {parentAlias} (lxd) [{ns.Directory}]");
        try
        {
            // Resolve maps the LXD host onto its parent's connection, so the credential is fetched
            // under ConnectionAlias, not under the new alias.
            var connection = HostConnection.Resolve(ns.Config, hostAlias);
            var credential = ns.Credentials.Require(connection.ConnectionAlias);
            using var probe = SshRunner.Connect(ns.Qualify(connection.ConnectionAlias), connection.Connection, credential, ns.Config);
            // The wrapped `true` runs with the namespace's default timeout, and both output
            // callbacks discard what they receive.
            var result = SshRunner.Execute(probe, qualified, connection.BuildRemoteCommand("true"), TimeSpan.FromSeconds(ns.Defaults.TimeoutSeconds), (_, _) => { }, (_, _) => { });
            probe.Disconnect();
            // A nonzero remote code is only reported; registration is kept and the method still
            // returns 0.
            if (result.RemoteExitCode == 0) Terminal.Diagnostic($"vm accessible : `true` exécuté dans {vmName} via {parentAlias}.");
            else Terminal.Diagnostic($"vm injoignable (code {result.RemoteExitCode}) — vérifier le nom de la vm (`lxc list` sur {parentAlias}).");
        }
        catch (CliException e) { Terminal.Diagnostic($"hôte enregistré sans vérification : {e.Message}"); }
        return 0;
    }

    private static (AuthMethodEnum Method, HostCredential Credential) BuildKeyCredential(string keyPath, bool passphraseFromStdin)
    {
        // The path is expanded before the existence check, so a home-relative path such as
        // `~/.ssh/id_ed25519` resolves.
        var expanded = ConfigDirectory.ExpandHome(keyPath);
        if (!File.Exists(expanded)) throw new CliException(ExitCodes.ConfigurationError, $"fichier de clé introuvable : {expanded}");
        var credential = new HostCredential
        {
            PrivateKey = File.ReadAllText(expanded),
            Passphrase = passphraseFromStdin ? ReadSecretFromStdin("passphrase") : null
        };
        SshRunner.LoadPrivateKey(credential); // valide le contenu maintenant (format + passphrase) plutôt qu'au premier exec
        return (AuthMethodEnum.PrivateKey, credential);
    }

    /// <summary>
    /// The password always comes from stdin, never from an argument.
    /// </summary>
    private static (AuthMethodEnum Method, HostCredential Credential) BuildPasswordCredential()
        => (AuthMethodEnum.Password, new HostCredential { Password = ReadSecretFromStdin("mot de passe") });

    private static int Remove(ConfigCatalog catalog, IReadOnlyList<string> args)
    {
        // Exactly one reference is accepted, so several hosts cannot be removed in one call.
        if (args.Count != 1) throw new CliException(ExitCodes.UsageError, "usage : host remove <alias>|<espace>/<alias>");
        var resolved = catalog.TryResolveHost(args[0]);
        // Removing an unknown host still succeeds with code 0.
        if (resolved is null)
        {
            Terminal.Diagnostic($"hôte inconnu : {args[0]} — rien à supprimer.");
            return 0;
        }
        var (ns, alias) = resolved.Value;
        ns.Config.Config.Hosts.Remove(alias);
        ns.Credentials.Remove(alias);
        // Only LXD hosts in the same namespace are checked; they are reported, sorted ordinally,
        // but left in place.
        var orphans = ns.Hosts.Where(h => h.Value.Type == HostTypeEnum.Lxd && h.Value.LxdHost == alias).Select(h => ns.Qualify(h.Key)).Order(StringComparer.Ordinal).ToList();
        if (orphans.Count > 0) Terminal.Diagnostic($"attention : hôte(s) lxd orphelin(s) — {string.Join(", ", orphans)} référencent {alias} comme hôte parent.");
        // The save comes after the orphan check, so the warning is printed even though the removal
        // is written anyway.
        ns.Config.Save();
        Terminal.Diagnostic("hôte supprimé : " + ns.Qualify(alias));
        return 0;
    }

    private static int List(ConfigCatalog catalog, bool json)
    {
        // In JSON mode keys are namespace-qualified aliases and values are the stored host configs
        // as declared.
        if (json)
        {
            // Clés qualifiées (espace du fichier) : forme déclarée homogène avec `ssh-client.json` (espaces).
            Terminal.Out(JsonSerializer.Serialize(catalog.Hosts().ToDictionary(entry => entry.Namespace.Qualify(entry.Alias), entry => entry.Host, StringComparer.Ordinal), JsonDefaults.Output));
            return 0;
        }
        Terminal.Diagnostic($"racine de configuration : {catalog.Root} ({ConfigDirectory.SourceLabel})");
        var any = false;
        foreach (var (ns, alias, cfg) in catalog.Hosts())
        {
            any = true;
            var qualified = ns.Qualify(alias);
            // LXD entries have no user, address or auth of their own, so they get a separate line
            // format.
            if (cfg.Type == HostTypeEnum.Lxd)
            {
                Terminal.Out($"{qualified}  vm {cfg.VmName} via {cfg.LxdHost}  [type : lxd]");
                continue;
            }
            // The label only shows whether a fingerprint is stored, not its value.
            var fingerprintLabel = string.IsNullOrEmpty(cfg.HostKeyFingerprint) ? "non" : "oui";
            // "?" appears when no auth method is recorded.
            var authLabel = cfg.AuthMethod?.ToString().ToLowerInvariant() ?? "?";
            Terminal.Out($"{qualified}  {cfg.UserName}@{cfg.HostName}:{cfg.EffectivePort}  [auth : {authLabel}]  [empreinte : {fingerprintLabel}]");
        }
        if (!any) Terminal.Out("(aucun hôte déclaré)");
        return 0;
    }

    /// <summary>Vérifie uniquement le transport : connexion SSH + exécution d'une commande neutre (`true`).</summary>
    private static int Test(ConfigCatalog catalog, IReadOnlyList<string> args)
    {
        if (args.Count != 1) throw new CliException(ExitCodes.UsageError, "usage : host test <alias>|<espace>/<alias>");
        var (ns, alias) = catalog.ResolveHost(args[0]);
        var qualified = ns.Qualify(alias);
        // For an LXD host, Connection is the parent's SSH config and ConnectionAlias is the parent
        // alias, so the displayed address and the credential both come from the parent.
        var connection = HostConnection.Resolve(ns.Config, alias);
        var remote = connection.Connection;
        var credential = ns.Credentials.Require(connection.ConnectionAlias);
        var remoteCommand = connection.BuildRemoteCommand("true");
        Terminal.Out(connection.IsLxd
            ? $"hôte        : {qualified} → vm {connection.VmName} via {connection.ConnectionAlias} ({remote.UserName}@{remote.HostName}:{remote.EffectivePort})"
            : $"hôte        : {qualified} → {remote.UserName}@{remote.HostName}:{remote.EffectivePort}");
        Terminal.Out("auth        : " + remote.AuthMethod?.ToString().ToLowerInvariant());
        // Connect and execute are timed separately: the stopwatch is read after Connect and then
        // restarted for the command.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        using var client = SshRunner.Connect(ns.Qualify(connection.ConnectionAlias), remote, credential, ns.Config);
        var connectedMs = stopwatch.ElapsedMilliseconds;
        stopwatch.Restart();
        var result = SshRunner.Execute(client, qualified, remoteCommand, TimeSpan.FromSeconds(ns.Defaults.TimeoutSeconds), (_, _) => { }, (_, _) => { });
        client.Disconnect();
        // The fingerprint is printed after the connection, so a first contact can show the value
        // just captured.
        Terminal.Out("empreinte   : " + remote.HostKeyFingerprint);
        Terminal.Out($"connexion   : ok ({connectedMs} ms)");
        Terminal.Out($"exécution   : `{remoteCommand}` → code {result.RemoteExitCode} ({result.DurationMs} ms)");
        // A successful connection whose command fails, for example a missing VM, still maps to
        // SshError.
        return result.RemoteExitCode == 0 ? 0 : ExitCodes.SshError;
    }

    /// <summary>Lit le secret (passphrase ou mot de passe) sur stdin — jamais en argument de processus.</summary>
    static string ReadSecretFromStdin(string label)
    {
        // An interactive terminal is refused so that the secret never has to be typed as an
        // argument.
        if (!System.Console.IsInputRedirected)
            throw new CliException(ExitCodes.UsageError, $"{label} attendue sur l'entrée standard (ex. `echo … | ssh-client host add …`).");
        // Only trailing CR and LF are removed: "s3cret\r\n" becomes "s3cret", while leading or
        // inner spaces are kept.
        var secret = System.Console.In.ReadToEnd().TrimEnd('\r', '\n');
        if (secret.Length == 0) throw new CliException(ExitCodes.UsageError, $"{label} vide reçue sur stdin.");
        return secret;
    }

    /// <summary>
    /// The value is taken verbatim even if it starts with '-', so `--host --user` sets hostName to
    /// "--user".
    /// </summary>
    private static string NextValue(IReadOnlyList<string> args, ref int index, string option)
    {
        if (index + 1 >= args.Count) throw new CliException(ExitCodes.UsageError, $"valeur manquante pour {option}.");
        return args[++index];
    }
}
