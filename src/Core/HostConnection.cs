using System.Text.RegularExpressions;

namespace SshClient.Console.Core;

/// <summary>
/// Saut ssh derrière un alias : un hôte ssh est sa propre connexion ; une vm lxd passe par son hôte parent, où la
/// commande est relayée par <c>lxc exec</c>.
/// </summary>
public sealed partial class HostConnection
{
    private HostConnection(string connectionAlias, HostConfig connection, string? vmName)
    {
        ConnectionAlias = connectionAlias;
        Connection = connection;
        VmName = vmName;
    }

    /// <summary>Alias de l'hôte ssh réellement contacté (le parent pour une vm).</summary>
    public string ConnectionAlias { get; }

    /// <summary>Configuration ssh de l'hôte réellement contacté.</summary>
    public HostConfig Connection { get; }

    /// <summary>Nom de la vm lxd, <c>null</c> pour un hôte ssh.</summary>
    public string? VmName { get; }

    /// <summary>Vrai pour une vm lxd atteinte via son hôte parent.</summary>
    public bool IsLxd => VmName is not null;

    /// <summary>Résout l'alias dans son espace ; lève (<see cref="ExitCodes.ConfigurationError"/>) un alias ou un parent inconnu, ou un parent non ssh.</summary>
    public static HostConnection Resolve(AppConfigStore config, string alias)
    {
        HostConfig host = config.GetHost(alias);
        if (host.Type != HostTypeEnum.Lxd)
        {
            return new HostConnection(alias, host, null);
        }

        if (host.LxdHost is null || !config.Config.Hosts.TryGetValue(host.LxdHost, out HostConfig? parent) || parent.Type != HostTypeEnum.Ssh)
        {
            throw new CliException(ExitCodes.ConfigurationError,
                $"hôte parent {host.LxdHost} de la vm {alias} introuvable ou non ssh — re-déclarer la vm (`ssh-client host add {alias} --lxd-host <alias-hôte> --vm {host.VmName}`).");
        }

        return new HostConnection(host.LxdHost, parent, host.VmName ?? "");
    }

    /// <summary>Commande à lancer sur l'hôte contacté : inchangée pour un hôte ssh, relayée dans la vm par <c>lxc exec</c> sinon.</summary>
    public string BuildRemoteCommand(string command)
        => VmName is null ? command : $"lxc exec {ShellQuote(VmName)} -- sh -c {ShellQuote(command)}";

    /// <summary>Entoure une valeur de guillemets simples POSIX (<c>'</c> intérieur écrit <c>'\''</c>).</summary>
    public static string ShellQuote(string value) => "'" + value.Replace("'", "'\\''") + "'";

    /// <summary>Nom de vm valide : lettres, chiffres et tirets, premier caractère alphanumérique.</summary>
    public static bool IsValidVmName(string name) => ValidVmNameRegex().IsMatch(name);

    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9-]*$")]
    private static partial Regex ValidVmNameRegex();
}
