using System.Text.Json;

namespace SshClient.Console.Core;

/// <summary>
/// Politique des identifiants (<c>DESIGN.md</c> §4.4 / §6.1 <c>policy</c>) : listes <c>allow</c>/<c>deny</c> de
/// motifs <c>glob</c> pour les commandes, et listes <c>upload</c>/<c>download</c> pour les chemins distants.
/// Chemin <c>&lt;Directory&gt;/policies.json</c>. La liste <c>deny</c> d'une installation neuve est amorcée des motifs
/// destructeurs canoniques du §4.4 (<see cref="InitialDeny"/>).
/// </summary>
public sealed class PolicyStore
{
    /// <summary>Nom du fichier de politique dans le répertoire de l'espace.</summary>
    public const string FileName = "policies.json";

    /// <summary>Motifs destructeurs amorçant la liste <c>deny</c> d'une installation neuve (<c>DESIGN.md</c> §4.4) — la
    /// liste se gère ensuite exclusivement par la CLI.</summary>
    private static readonly string[] InitialDeny = ["rm -rf /", "rm -rf /*", "mkfs*", "dd if=* of=/dev/*", ":(){ :|:& };:*"];

    /// <param name="directory">Chemin du répertoire de l'espace (contient le fichier de politique).</param>
    /// <param name="ns">L'espace (information de contexte).</param>
    private PolicyStore(string directory, string ns, List<string> allow, List<string> deny, List<string> upload, List<string> download)
    {
        Directory = directory;
        Namespace = ns;
        Allow = allow;
        Deny = deny;
        Upload = upload;
        Download = download;
    }

    /// <summary>Répertoire de l'espace (contient le fichier de politique).</summary>
    public string Directory { get; }

    /// <summary>L'espace visé par <c>Directory</c>.</summary>
    public string Namespace { get; }

    /// <summary>
    /// Motifs de la liste <c>allow</c> — modifiés par <see cref="Add"/> et <see cref="Remove"/>, sauvegardés sur disque.
    /// </summary>
    public List<string> Allow { get; }

    /// <summary>Motifs de la liste <c>deny</c> — même nature persistée que <see cref="Allow"/>.</summary>
    public List<string> Deny { get; }

    /// <summary>
    /// Motifs de la liste <c>upload</c> : autorisations de transfert <b>montant</b>, contre des
    /// <b>chemins distants</b> — politique distincte de <c>allow</c>/<c>deny</c> (qui visent les commandes).
    /// Persistée comme l'ensemble du fichier de politique.
    /// </summary>
    public List<string> Upload { get; }

    /// <summary>Motifs de la liste <c>download</c> — même nature que <see cref="Upload"/>, mais pour le
    /// <b>descendant</b> (<c>DESIGN.md</c> §6.2.5).</summary>
    public List<string> Download { get; }

    /// <summary>Chemin du fichier de politique de cet espace (<c>&lt;Directory&gt;/policies.json</c>) — exposé pour les
    /// messages (<c>DESIGN.md</c> §6.1 <c>policy</c>).</summary>
    public string FilePath => Path.Combine(Directory, FileName);

    /// <summary>L'option de CLI ciblant cet espace, prête à être proposée dans un conseil (<c>--namespace &lt;ns&gt;</c>,
    /// <c>DESIGN.md</c> §6.1).</summary>
    public string NamespaceOption => "--namespace " + Namespace;

    /// <summary>
    /// Charge la politique de l'espace : fichier absent → listes vides et installation neuve (<see cref="InitialDeny"/> amorce
    /// <c>deny</c>), fichier présent mais invalide → <see cref="CliException"/> code <c>250</c>.
    /// </summary>
    /// <param name="directory">Répertoire de l'espace (contient <c>policies.json</c>).</param>
    /// <param name="ns">L'espace (information de contexte).</param>
    public static PolicyStore Load(string directory, string ns)
    {
        string path = Path.Combine(directory, FileName);
        if (!File.Exists(path))
        {
            // Seed from a copy so that later Add and Remove calls never alter the shared static
            // InitialDeny array's contents through this store.
            return new PolicyStore(directory, ns, [], InitialDeny.ToList(), [], []);
        }

        try
        {
            // A file holding only the JSON literal null deserializes to null, and a list missing
            // from the file keeps the empty initializer of PolicyFile; both cases end up as empty
            // lists here.
            PolicyFile? file = JsonSerializer.Deserialize<PolicyFile>(File.ReadAllText(path), JsonDefaults.Files);
            // A present but empty-listed file yields an empty deny list: the destructive seed
            // applies only when the file is absent, so deleting every deny pattern is kept across
            // loads.
            return new PolicyStore(directory, ns, file?.Allow ?? [], file?.Deny ?? [], file?.Upload ?? [], file?.Download ?? []);
        }
        catch (JsonException ex)
        {
            // Only JsonException is mapped to code 250; read errors such as a locked or unreadable
            // file pass through unchanged.
            throw new CliException(ExitCodes.ConfigurationError, $"fichier de politique invalide ({path}) : {ex.Message}");
        }
    }

    /// <summary>
    /// Ajoute un motif aux listes <c>allow</c>/<c>deny</c> et sauvegarde (<c>DESIGN.md</c> §8). Un motif déjà présent
    /// dans la liste demandée est sans effet ; un motif présent dans l'autre liste → <see cref="CliException"/> code
    /// <c>252</c>. Motif vide ou réduit à <c>*</c> → refus.
    /// </summary>
    /// <param name="pattern">Motif <c>glob</c> à ajouter (non vide).</param>
    /// <param name="toAllowList"><c>true</c> = liste <c>allow</c>, <c>false</c> = liste <c>deny</c>.</param>
    public void Add(string pattern, bool toAllowList)
    {
        // Trimming before every check makes " ls " and "ls" the same pattern for the conflict,
        // duplicate and empty tests.
        pattern = pattern.Trim();
        if (pattern.Length == 0 || pattern == "*")
        {
            throw new CliException(
                ExitCodes.UsageError,
                "motif refusé : un motif vide ou réduit à `*` viderait la politique de son sens.");
        }

        List<string> target = toAllowList ? Allow : Deny;
        List<string> other = toAllowList ? Deny : Allow;
        string listName = toAllowList ? "allow" : "deny";
        // The cross-list check runs before the duplicate check, so a pattern cannot sit in both
        // allow and deny at once; the user must remove it first.
        if (other.Contains(pattern))
        {
            throw new CliException(
                ExitCodes.UsageError,
                $"le motif figure déjà dans la liste {(toAllowList ? "deny" : "allow")} de l'espace {Namespace} — "
                    + $"retirer d'abord avec `ssh-client policy remove {NamespaceOption} \"{pattern}\"`.");
        }

        // A duplicate returns before Save, so repeating the same command leaves the file
        // untouched.
        if (target.Contains(pattern))
        {
            Terminal.Diagnostic($"motif déjà présent dans la liste {listName} (espace {Namespace}) : {pattern}");
            return;
        }

        target.Add(pattern);
        Save();
        Terminal.Diagnostic($"motif ajouté à la liste {listName} (espace {Namespace}) : {pattern}");
    }

    /// <summary>
    /// Ajoute un motif à la liste <b>de transfert</b> <c>upload</c> ou <c>download</c> (<c>DESIGN.md</c>
    /// §6.1 <c>policy upload/download</c>) — porte sur un chemin <b>distant</b>. Même régime que <see cref="Add"/> :
    /// persistée, déjà présent → sans effet ; motif vide → refus.
    /// </summary>
    /// <param name="direction">Liste visée — <see cref="TransferDirectionEnum.Upload"/> → <c>upload</c>,
    /// sinon <c>download</c>.</param>
    /// <param name="pattern">Motif <c>glob</c> sur le chemin distant.</param>
    public void AddTransfer(TransferDirectionEnum direction, string pattern)
    {
        // Unlike Add, a bare "*" is accepted here, so a single "*" in upload or download matches
        // every remote path.
        pattern = pattern.Trim();
        if (pattern.Length == 0)
        {
            throw new CliException(ExitCodes.UsageError, "motif vide refusé.");
        }

        List<string> target; string listName;
        switch (direction)
        {
            case TransferDirectionEnum.Upload: target = Upload; listName = "upload"; break;
            // Any direction other than Upload falls to Download, including values outside the
            // enum.
            default: target = Download; listName = "download"; break;
        }

        if (target.Contains(pattern))
        {
            Terminal.Diagnostic($"motif déjà présent dans la liste {listName} (espace {Namespace}) : {pattern}");
            return;
        }

        target.Add(pattern);
        Save();
        Terminal.Diagnostic($"motif ajouté à la liste {listName} (espace {Namespace}) : {pattern}");
    }

    /// <summary>
    /// Évalue un chemin distant contre la liste <b>de transfert</b> (<c>DESIGN.md</c> §6.2.4, §6.2.5) <b>selon la
    /// direction</b> demandée — première correspondance dans l'ordre des motifs gagne. Aucun motif correspondant →
    /// <see cref="PolicyDecisionEnum.Unknown"/>, motif trouvé → <see cref="PolicyDecisionEnum.Allow"/> + ce motif.
    /// </summary>
    /// <param name="direction">Liste évaluée — <see cref="TransferDirectionEnum.Upload"/> → <see cref="Upload"/>,
    /// sinon <see cref="Download"/>.</param>
    /// <param name="remotePath">Chemin distant demandé.</param>
    public (PolicyDecisionEnum Decision, string? MatchedPattern) EvaluateTransfer(TransferDirectionEnum direction, string remotePath)
    {
        // Transfer lists only grant: there is no deny side, so the result is either Allow with the
        // first matching pattern in list order, or Unknown.
        var patterns = direction == TransferDirectionEnum.Upload ? Upload : Download;
        string? match = GlobMatcher.FirstMatch(patterns, remotePath);
        return match is null ? (PolicyDecisionEnum.Unknown, null) : (PolicyDecisionEnum.Allow, match);
    }

    /// <summary>
    /// Retire un motif de toutes les listes où il figure et sauvegarde (<c>DESIGN.md</c> §8).
    /// Motif absent → sans effet (indiqué à l'interlocuteur, pas d'erreur).
    /// </summary>
    /// <param name="pattern">Motif <c>glob</c> à retirer.</param>
    public void Remove(string pattern)
    {
        pattern = pattern.Trim();
        // Each Remove call drops only the first occurrence in a list; all four calls run, with no
        // short-circuit, so one pattern is removed from every list that holds it.
        bool removedAllow = Allow.Remove(pattern);
        bool removedDeny = Deny.Remove(pattern);
        bool removedUpload = Upload.Remove(pattern);
        bool removedDownload = Download.Remove(pattern);
        if (!(removedAllow || removedDeny || removedUpload || removedDownload))
        {
            Terminal.Diagnostic($"motif absent de la politique (espace {Namespace}) : {pattern}");
            return;
        }

        Save();
        Terminal.Diagnostic($"motif retiré (espace {Namespace}) : {pattern}");
    }

    /// <summary>Écrit le fichier de politique (création du répertoire si besoin).</summary>
    public void Save()
    {
        // The directory may not exist yet on a fresh install whose policy was never saved.
        System.IO.Directory.CreateDirectory(Directory);
        // The live lists are serialized as they are, so the file always mirrors the in-memory
        // state, including the seeded deny list on the first save.
        var file = new PolicyFile { Allow = Allow, Deny = Deny, Upload = Upload, Download = Download };
        // WriteAllText replaces the whole file, so any unknown JSON properties in the old file are
        // lost.
        File.WriteAllText(FilePath, JsonSerializer.Serialize(file, JsonDefaults.Files) + Environment.NewLine);
    }

    /// <summary>Forme JSON du fichier de politique (<c>policies.json</c>) — listes absentes du fichier lues comme vides.</summary>
    private sealed class PolicyFile
    {
        public List<string> Allow { get; set; } = [];

        public List<string> Deny { get; set; } = [];

        public List<string> Upload { get; set; } = [];

        public List<string> Download { get; set; } = [];
    }
}
