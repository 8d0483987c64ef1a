/*
 * Runs a private sshd through a bash helper script for the tests of one xUnit collection. The
 * constructor finds the script, calls it with start and a new temp directory, and parses its
 * key=value output into the settings that the properties expose. Dispose calls it with stop on the
 * same directory, then deletes that directory.
 */
using System.Diagnostics;
using Xunit;

namespace SshClient.Tests;

/// <summary>Le sshd privé de <c>tests/sshd-helper.sh</c>, lancé une fois pour les tests de la collection <c>sshd</c> et arrêté à la fin.</summary>
public sealed class SshServer : IDisposable
{
    private readonly string _helper;
    /// <summary>
    /// Passed to every helper call, so start and stop work on the same directory.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("ssh-client-sshd-").FullName;
    private readonly Dictionary<string, string> _values;

    public SshServer()
    {
        string root = AppContext.BaseDirectory;
        // Climbs one parent per loop from the build output; at the filesystem root
        // GetDirectoryName returns null and the constructor throws.
        while (!File.Exists(Path.Combine(root, "tests", "sshd-helper.sh")))
        {
            root = Path.GetDirectoryName(root) ?? throw new InvalidOperationException("tests/sshd-helper.sh introuvable.");
        }

        _helper = Path.Combine(root, "tests", "sshd-helper.sh");
        // Splitting at the first '=' keeps any later '=' in the value; a repeated key makes
        // ToDictionary throw.
        _values = Helper("start").Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Split('=', 2))
            .ToDictionary(pair => pair[0], pair => pair[1]);
    }

    public string Port => _values["port"];

    public string User => _values["user"];

    public string Key => _values["key"];

    public string PassphraseKey => _values["passphrase_key"];

    public string Passphrase => _values["passphrase"];

    public string PasswordUser => _values["password_user"];

    public string Password => _values["password"];

    /// <summary>Instance que le stand-in <c>stubs/lxc</c> connaît dans les sessions de ce sshd.</summary>
    public string Vm => _values["vm"];

    /// <summary>Déclare l'hôte <paramref name="alias"/> avec la clé sans passphrase.</summary>
    public CliRun AddHost(Cli cli, string alias = "web")
        => cli.Run("host", "add", alias, "--host", "127.0.0.1", "--port", Port, "--user", User, "--key", Key);

    public void Dispose()
    {
        Helper("stop");
        Directory.Delete(_directory, true);
    }

    private string Helper(string action)
    {
        var start = new ProcessStartInfo("bash") { RedirectStandardOutput = true };
        start.ArgumentList.Add(_helper);
        start.ArgumentList.Add(action);
        start.ArgumentList.Add(_directory);
        using Process process = Process.Start(start)!;
        // Reading all output before waiting keeps the script from blocking on a full pipe.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode == 0 ? output : throw new InvalidOperationException($"sshd-helper.sh {action} : code {process.ExitCode}");
    }
}

/// <summary>
/// xUnit builds one SshServer for all tests in the sshd collection and disposes it after them.
/// </summary>
[CollectionDefinition("sshd")]
public sealed class SshdCollection : ICollectionFixture<SshServer>
{
}
