/*
 * Implements the `policy` subcommands. A `--namespace <name>` pair is first pulled out from
 * anywhere in the arguments. `list` shows the allow, deny, upload and download patterns of every
 * namespace and refuses that option. Every other verb resolves one namespace's PolicyStore, then
 * either adds or removes a pattern or evaluates a command against the patterns. `check` maps the
 * combined decision to an exit code.
 */
using System.Text.Json;
using SshClient.Console.Core;

namespace SshClient.Console.Commands;

/// <summary>
/// Commande `policy` : gestion des listes d'autorisation (`allow`, `deny`, `upload`, `download`, fichiers de l'espace
/// de config — local ou référencé par `--namespace`).
/// </summary>
public static class PolicyCommand
{
    /// <summary>Exécute la sous-commande `policy <sous-commande>` ; renvoie le code de sortie du CLI.</summary>
    public static int Run(IReadOnlyList<string> args, ConfigCatalog catalog)
    {
        if (args.Count == 0)
            throw new CliException(ExitCodes.UsageError, "sous-commande policy manquante (check, allow, deny, allow-upload, allow-download, remove, list).");
        var verb = args[0];
        // The option can appear before or after the pattern; if it is repeated, the last value
        // wins.
        var (namespaceOption, rest) = ExtractNamespace(args.Skip(1).ToList());
        if (verb == "list")
        {
            if (namespaceOption != null) throw new CliException(ExitCodes.UsageError, "policy list affiche tous les espaces de configuration — --namespace n'y est pas accepté.");
            return List(catalog, rest.Contains("--json"));
        }
        // A null option is passed through unchanged, leaving the choice of a default namespace to
        // ResolvePolicyNamespace.
        var store = catalog.ResolvePolicyNamespace(namespaceOption).Policy;
        switch (verb)
        {
            case "check":
                return Check(store, rest);
            case "allow":
                // The boolean selects the list: true adds to allow and false adds to deny.
                store.Add(RequireSingleArgument(rest, "policy allow [--namespace <espace>] <motif>"), true);
                return 0;
            case "deny":
                store.Add(RequireSingleArgument(rest, "policy deny [--namespace <espace>] <motif>"), false);
                return 0;
            case "allow-upload":
                store.AddTransfer(TransferDirectionEnum.Upload, RequireSingleArgument(rest, "policy allow-upload [--namespace <espace>] <motif-distant>"));
                return 0;
            case "allow-download":
                store.AddTransfer(TransferDirectionEnum.Download, RequireSingleArgument(rest, "policy allow-download [--namespace <espace>] <motif-distant>"));
                return 0;
            case "remove":
                store.Remove(RequireSingleArgument(rest, "policy remove [--namespace <espace>] <motif>"));
                return 0;
            default:
                throw new CliException(ExitCodes.UsageError, $"sous-commande policy inconnue : {verb}");
        }
    }

    private static (string? Namespace, List<string> Remaining) ExtractNamespace(IReadOnlyList<string> args)
    {
        string? ns = null;
        var rest = new List<string>();
        for (var i = 0; i < args.Count; i++)
        {
            if (args[i] == "--namespace")
            {
                // A trailing `--namespace` with no value is rejected rather than silently ignored.
                if (i + 1 >= args.Count) throw new CliException(ExitCodes.UsageError, "valeur manquante pour --namespace.");
                ns = args[++i];
            }
            else rest.Add(args[i]);
        }
        return (ns, rest);
    }

    private static int Check(PolicyStore policy, IReadOnlyList<string> args)
    {
        if (args.Count == 0) throw new CliException(ExitCodes.UsageError, "usage : policy check [--namespace <espace>] <commande>");
        // The remaining words are rejoined with single spaces, so `policy check ls -la` evaluates
        // "ls -la".
        var command = string.Join(' ', args);
        var evaluation = PolicyEvaluator.Evaluate(policy, command);
        Terminal.Out("espace   : " + policy.Namespace);
        // Each segment the evaluator split out is printed with its own decision and, when one
        // matched, the rule that decided it.
        foreach (var s in evaluation.Segments)
        {
            var rule = s.MatchedRule == null ? "" : $"  (règle : {s.MatchedRule})";
            // The decision is lower-cased and left-padded to eight characters so that segments
            // line up.
            Terminal.Out($"{s.Decision.ToString().ToLowerInvariant(),-8} {s.Segment}{rule}");
        }
        // Any decision other than Allow or Deny, such as a segment matching no rule, yields
        // ApprovalRequired.
        return evaluation.Decision switch
        {
            PolicyDecisionEnum.Allow => 0,
            PolicyDecisionEnum.Deny => ExitCodes.Denied,
            _ => ExitCodes.ApprovalRequired
        };
    }

    private static int List(ConfigCatalog catalog, bool json)
    {
        if (json)
        {
            // Politiques de tous les espaces, indexées par nom d'espace.
            Terminal.Out(JsonSerializer.Serialize(catalog.Namespaces.ToDictionary(
                ns => ns.Name,
                ns => new { allow = ns.Policy.Allow.Order().ToList(),
                    deny = ns.Policy.Deny.Order().ToList(),
                    upload = ns.Policy.Upload.Order().ToList(),
                    download = ns.Policy.Download.Order().ToList() }, StringComparer.Ordinal), JsonDefaults.Output));
            return 0;
        }
        Terminal.Diagnostic($"racine de configuration : {catalog.Root} ({ConfigDirectory.SourceLabel})");
        if (catalog.Namespaces.Count == 0)
        {
            Terminal.Out("(aucun espace de configuration)");
            return 0;
        }
        foreach (var ns in catalog.Namespaces)
        {
            Terminal.Out($"[{ns.Name}]");
            PrintSection("allow", ns.Policy.Allow);
            PrintSection("deny", ns.Policy.Deny);
            PrintSection("upload", ns.Policy.Upload);
            PrintSection("download", ns.Policy.Download);
        }
        return 0;
    }

    private static void PrintSection(string name, IReadOnlyCollection<string> patterns)
    {
        Terminal.Out(name + ":");
        // Empty sections are still printed with a "(vide)" marker so that all four headings always
        // appear.
        if (patterns.Count == 0) { Terminal.Out("  (vide)"); return; }
        foreach (var pattern in patterns.Order()) Terminal.Out("  " + pattern);
    }

    /// <summary>
    /// Despite the name, several words are accepted and joined with spaces, so `policy allow git
    /// status` stores the pattern "git status".
    /// </summary>
    private static string RequireSingleArgument(IReadOnlyList<string> args, string usage)
    {
        if (args.Count == 0) throw new CliException(ExitCodes.UsageError, $"usage : {usage}");
        return string.Join(' ', args);
    }
}
