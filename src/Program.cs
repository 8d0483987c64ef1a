/*
 * Entry point that turns the command-line arguments into one subcommand run and one process exit
 * code. Main switches output to UTF-8, then Run strips the global options, resolves the
 * configuration root, sets the session-store switch and handles help, version and readme before
 * any configuration is loaded. Only after that does it load the configuration catalog and dispatch
 * on the first remaining argument to one of six command classes. Every CliException becomes a
 * diagnostic plus its own exit code, and any other exception becomes a diagnostic and exit code 1.
 */
using System.Reflection;
using System.Text;
using SshClient.Console.Commands;
using SshClient.Console.Core;

namespace SshClient.Console;

/// <summary>Point d'entrée du CLI <c>ssh-client</c>.</summary>
/// <remarks>Le CLI exécute des commandes — éventuellement modifiantes — à distance : toute erreur d'usage lève <see cref="CliException"/>, codes 250 à 255 réservés.</remarks>
public static class Program
{
    public static int Main(string[] args)
    {
        // Setting the encoding can throw when no console is attached, so the catch swallows every
        // failure and output goes on with the inherited encoding.
        try
        {
            // UTF-8 pour stdout (commandes texte multilignes, sorties distantes).
            System.Console.OutputEncoding = Encoding.UTF8;
        }
        catch
        {
            // Console redirigée sans console attachée : encodage hérité conservé.
        }

        try
        {
            return Run(args);
        }
        catch (CliException ex)
        {
            // The exception is not rethrown: its message goes to Terminal.Diagnostic and its own
            // code becomes the process exit code, so callers can tell configuration, usage, policy
            // and connection failures apart.
            Terminal.Diagnostic(ex.Message);
            return ex.ExitCode;
        }
        catch (Exception ex)
        {
            Terminal.Diagnostic($"erreur inattendue : {ex.Message}");
            // Unexpected failures map to 1, outside the 250–255 band that CliException codes use.
            return 1;
        }
    }

    /// <summary>Extrait les options globales <c>--config-dir</c>, <c>--session</c> et <c>--no-sessions</c> placées avant la sous-commande.</summary>
    /// <remarks>Tout le contenu suivant un <c>--</c> est conservé intact dans les arguments de la commande.</remarks>
    private static (string? ConfigDir, string? Session, bool NoSessions, List<string> Remaining) ExtractGlobalOptions(string[] args)
    {
        string? configDir = null;
        string? session = null;
        var noSessions = false;
        var rest = new List<string>();
        // The scan covers every argument up to `--`, not only those before the subcommand. For
        // example, `exec --host a --session s -- ls` yields session "s" and rest [exec, --host, a,
        // --, ls]. A repeated option keeps its last value.
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--")
            {
                // Skip(i) starts at the `--` itself, so the marker stays in rest for the
                // subcommand to find, and nothing after it is read as a global option.
                rest.AddRange(args.Skip(i));
                break;
            }

            if (args[i] == "--config-dir")
            {
                // A value-taking flag in last position has no value, which is a usage error rather
                // than a silent null.
                if (i + 1 >= args.Length)
                {
                    throw new CliException(ExitCodes.UsageError, "valeur manquante pour --config-dir.");
                }

                // The next argument is taken as the value whatever it looks like, so `--config-dir
                // --session` sets the directory to "--session".
                configDir = args[++i];
                continue;
            }

            if (args[i] == "--session")
            {
                if (i + 1 >= args.Length)
                {
                    throw new CliException(ExitCodes.UsageError, "valeur manquante pour --session.");
                }

                session = args[++i];
                continue;
            }

            if (args[i] == "--no-sessions")
            {
                noSessions = true;
                continue;
            }

            rest.Add(args[i]);
        }

        return (configDir, session, noSessions, rest);
    }

    private static int Run(string[] args)
    {
        var (configDirOption, sessionOption, noSessionsOption, rest) = ExtractGlobalOptions(args);
        // Resolution runs on every invocation, including --help and --version, because it comes
        // before those checks.
        var configDir = ConfigDirectory.Resolve(configDirOption);

        // The switch is set before any branch, so every later use of SessionStore in this process
        // sees the same value. Either the flag or the environment check is enough to disable
        // sessions.
        SessionStore.Disabled = noSessionsOption || SessionStore.DisabledByEnvironment();
        // With no subcommand at all, the help is printed and the exit code is 0, the same as an
        // explicit help request.
        if (rest.Count == 0 || rest[0] is "--help" or "-h" or "help")
        {
            PrintHelp();
            return 0;
        }

        if (rest[0] is "--version" or "-v")
        {
            Terminal.Out($"ssh-client {ResolveVersion()}");
            return 0;
        }

        // `ssh-client readme` : l'aide enrichie embarquée dans l'assembly.
        if (rest[0] is "--readme" or "readme")
        {
            Terminal.Out(EmbeddedReadme.Load());
            return 0;
        }

        var command = rest[0];
        var commandArgs = rest.Skip(1).ToList();
        // The catalog is loaded only past the help, version and readme branches, so those three
        // never read any configuration file.
        var config = ConfigCatalog.Load(configDir);
        // Résolution de la session explicite (--session) avant la sous-commande.
        if (sessionOption is not null && command is "policy" or "host")
        {
            // Only policy and host have the session resolved here. Exec, upload and download
            // receive sessionOption as an argument instead, and session receives neither.
            SessionStore.Load().ResolveExplicit(sessionOption);
        }

        // Dispatch looks only at the first remaining argument. An unmatched name throws a usage
        // error, which Main turns into its exit code.
        return command switch
        {
            "exec" => ExecCommand.Run(commandArgs, config, sessionOption),
            "upload" => CopyCommand.Run(TransferDirectionEnum.Upload, commandArgs, config, sessionOption),
            "download" => CopyCommand.Run(TransferDirectionEnum.Download, commandArgs, config, sessionOption),
            // `policy` résout ses cibles par espace (--namespace, sinon unique, sinon default).
            "policy" => PolicyCommand.Run(commandArgs, config),
            // `host` résout ses cibles par espace (<espace>/<alias>, <alias> seul, add <alias> --namespace <espace>).
            "host" => HostCommand.Run(commandArgs, config),
            "session" => SessionCommand.Run(commandArgs, config),
            _ => throw new CliException(ExitCodes.UsageError, $"commande inconnue : {command} (voir `ssh-client --help`)"),
        };
    }

    /// <summary>Version de l'outil : la version informationnelle de l'assembly avec la métadonnée de build <c>+…</c> retirée, sinon la version de l'assembly. Utilisée par <c>--version</c>.</summary>
    private static string ResolveVersion()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrEmpty(informational))
        {
            // Example: "2.1.0+abc123" gives "2.1.0". A value without '+' is returned whole.
            var plus = informational.IndexOf('+');
            return plus < 0 ? informational : informational[..plus];
        }

        // 3 composantes : la revision de build est toujours 0, afficher "2.0.0.0" est du bruit.
        return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }

    private static void PrintHelp()
    {
        // The verbatim string prints its line breaks and alignment exactly as written. Its option
        // list matches ExtractGlobalOptions and the switch in Run only because both are kept the
        // same by hand.
        Terminal.Out(@"ssh-client — exécution de commandes SSH sous politique d'autorisation (allow/deny)

Usage :
  ssh-client exec  --host <alias> [--timeout <sec>] [--json] [--once] -- <commande…>
  ssh-client upload   --host <alias> [--json] <chemin-local> <chemin-distant>
  ssh-client download --host <alias> [--json] <chemin-distant> <chemin-local>
  ssh-client policy check [--namespace <espace>] <commande>
  ssh-client policy allow [--namespace <espace>] <motif>
  ssh-client policy deny  [--namespace <espace>] <motif>
  ssh-client policy allow-upload   [--namespace <espace>] <motif-distant>
  ssh-client policy allow-download [--namespace <espace>] <motif-distant>
  ssh-client policy remove [--namespace <espace>] <motif>
  ssh-client policy list [--json]
  ssh-client host add <alias> --host <fqdn|ip> --user <utilisateur> --key <chemin> [--port <n>]
  ssh-client host add <alias> --lxd-host <alias-hôte> --vm <nom-vm>
  ssh-client host remove <alias>
  ssh-client host list [--json]
  ssh-client host test <alias>
  ssh-client session start [<id>]
  ssh-client session end [<id>]
  ssh-client session current [--json]
  ssh-client session list [--json]
  ssh-client --version | --readme | --help

Hôtes et espaces de configuration :
  un hôte se désigne par <alias> ou <espace>/<alias> ; les espaces sont les
  sous-répertoires de la racine de configuration (<racine>/<espace>/config.json,
  credentials.json, policies.json — defaults et politique propres à l'espace).
  <alias> seul : l'unique espace qui le déclare, sinon l'espace default, sinon
  erreur (250) ; une déclaration sans espace va dans default. Les commandes
  policy visent l'espace de --namespace, sinon l'unique espace, sinon default.
  Les journaux (sessions et debug) vont dans .log/ssh-client/ du répertoire
  de travail.

Options globales :
  --config-dir <chemin>   racine de configuration (sinon SSHCLIENT_HOME,
                          sinon ./.conf/ssh-client s'il existe, sinon
                          ~/.conf/ssh-client s'il existe, sinon
                          ./.conf/ssh-client créé à la première écriture)
  --session <id>          session à utiliser ; créée automatiquement si
                          l'id n'existe pas (expire après 10 min d'inactivité)
  --no-sessions           désactive l'inscription locale des sessions (index
                          et journaux) ; équivaut à SSHCLIENT_NO_SESSIONS=1

Codes de sortie :
  0        succès (exec : code distant 0)
  1-249    exec : code de sortie distant (propagé)
  250      erreur de configuration      251  délai dépassé
  252      erreur d'usage               253  autorisation utilisateur requise
  254      refusée par la politique     255  erreur de connexion SSH");
    }
}
