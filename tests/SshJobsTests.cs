using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace SshClient.Tests;

/// <summary>Jobs SSH contre le sshd privé : host add/test, exec, upload, download.</summary>
[Collection("sshd")]
public sealed class SshJobsTests : IDisposable
{
    private readonly SshServer _server;
    private readonly Cli _cli = new();

    public SshJobsTests(SshServer server) => _server = server;

    public void Dispose() => _cli.Dispose();

    [Fact]
    public void HostAddWithKeyCapturesFingerprintInItsNamespace()
    {
        CliRun add = _server.AddHost(_cli, "prod/web");
        Assert.Equal(0, add.Code);
        Assert.Matches("empreinte de clé d'hôte : SHA256:[A-Za-z0-9+/]{43} ", add.Err);
        Assert.Contains("\"host_key_fingerprint\": \"SHA256:", _cli.ReadConf("prod", "config.json"));
        Assert.Contains("\"private_key\": \"-----BEGIN OPENSSH PRIVATE KEY-----", _cli.ReadConf("prod", "credentials.json"));
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite,
            File.GetUnixFileMode(Path.Combine(_cli.ConfigDir, "prod", "credentials.json")));
    }

    [Fact]
    public void HostAddWithPassphraseKeyFromStdin()
    {
        string[] add = ["host", "add", "pp", "--host", "127.0.0.1", "--port", _server.Port, "--user", _server.User, "--key", _server.PassphraseKey, "--passphrase-stdin"];
        // Mauvaise passphrase : refus avant toute écriture.
        Assert.Equal(255, _cli.RunWithInput("wrong\n", add).Code);
        Assert.False(Directory.Exists(_cli.ConfigDir));

        Assert.Equal(0, _cli.RunWithInput(_server.Passphrase + "\n", add).Code);
        Assert.Equal(0, _cli.Run("host", "test", "pp").Code);
    }

    [Fact]
    public void HostAddWithPasswordFromStdin()
    {
        Assert.Equal(0, _cli.RunWithInput(_server.Password + "\n", "host", "add", "pw", "--host", "127.0.0.1", "--port", _server.Port, "--user", _server.PasswordUser, "--password-stdin").Code);
        CliRun test = _cli.Run("host", "test", "pw");
        Assert.Equal(0, test.Code);
        Assert.Contains("auth        : password", test.Out);
    }

    [Fact]
    public void RefusedLoginIsConnectionError()
    {
        CliRun add = _cli.RunWithInput("not-the-password\n", "host", "add", "pw", "--host", "127.0.0.1", "--port", _server.Port, "--user", _server.PasswordUser, "--password-stdin");
        Assert.Equal(0, add.Code);
        Assert.Contains("hôte enregistré sans empreinte", add.Err);
        CliRun test = _cli.Run("host", "test", "pw");
        Assert.Equal(255, test.Code);
        Assert.Contains("authentification refusée", test.Err);
    }

    [Fact]
    public void HostTestPrintsFingerprintAndTimings()
    {
        _server.AddHost(_cli);
        CliRun test = _cli.Run("host", "test", "web");
        Assert.Equal(0, test.Code);
        Assert.Contains($"hôte        : default/web → {_server.User}@127.0.0.1:{_server.Port}", test.Out);
        Assert.Matches(@"empreinte   : SHA256:\S+\n", test.Out);
        Assert.Matches(@"connexion   : ok \(\d+ ms\)", test.Out);
        Assert.Matches(@"exécution   : `true` → code 0 \(\d+ ms\)", test.Out);
    }

    [Fact]
    public void ChangedHostKeyIsRefused()
    {
        _server.AddHost(_cli);
        string config = Path.Combine(_cli.ConfigDir, "default", "config.json");
        string presented = JsonDocument.Parse(File.ReadAllText(config)).RootElement
            .GetProperty("hosts").GetProperty("web").GetProperty("host_key_fingerprint").GetString()!;
        File.WriteAllText(config, Regex.Replace(File.ReadAllText(config), "\"SHA256:[^\"]*\"", "\"SHA256:autre\""));
        CliRun test = _cli.Run("host", "test", "web");
        Assert.Equal(255, test.Code);
        Assert.Contains($"{presented} (attendue : SHA256:autre)", test.Err);
    }

    [Fact]
    public void UnknownAliasIsConfigurationError()
    {
        Assert.Equal(250, _cli.Run("host", "test", "nowhere").Code);
        Assert.Equal(250, _cli.Run("exec", "--host", "nowhere", "--", "true").Code);
    }

    [Fact]
    public void ExecStreamsOutputPropagatesExitCodeAndLogs()
    {
        _server.AddHost(_cli);
        _cli.Run("policy", "allow", "echo *");
        _cli.Run("policy", "allow", "ls *");
        _cli.Run("policy", "allow", "exit *");
        CliRun run = _cli.Run("exec", "--host", "web", "--", "echo", "out;", "ls", "/nonexistent;", "exit", "3");
        Assert.Equal(3, run.Code);
        Assert.Equal("out\n", run.Out);
        Assert.Contains("/nonexistent", run.Err);

        string journal = Directory.GetFiles(Path.Combine(_cli.LogDir, "sessions"), "*.jsonl").Single();
        JsonElement exec = JsonDocument.Parse(File.ReadLines(journal).Last()).RootElement;
        Assert.Equal("exec", exec.GetProperty("type").GetString());
        Assert.Equal(3, exec.GetProperty("remoteExitCode").GetInt32());
        Assert.Equal("out\n", exec.GetProperty("stdout").GetString());
        string debug = _cli.DebugLog();
        Assert.Contains(">>> INPUT:\necho out; ls /nonexistent; exit 3\n", debug);
        Assert.Contains("<<< EXIT: 3", debug);
    }

    [Fact]
    public void ExecJsonPrintsOneResult()
    {
        _server.AddHost(_cli);
        _cli.Run("policy", "allow", "echo *");
        CliRun run = _cli.Run("exec", "--host", "web", "--json", "--", "echo", "hi");
        Assert.Equal(0, run.Code);
        JsonElement result = JsonDocument.Parse(run.Out).RootElement;
        Assert.Equal("default/web", result.GetProperty("host").GetString());
        Assert.Equal("allow", result.GetProperty("decision").GetString());
        Assert.Equal("echo *", result.GetProperty("matchedRule").GetString());
        Assert.Equal("hi\n", result.GetProperty("stdout").GetString());
        Assert.Equal(0, result.GetProperty("remoteExitCode").GetInt32());
    }

    [Fact]
    public void ExecRunsNoDeniedOrUnknownCommandAndOnceWritesNoPolicy()
    {
        _server.AddHost(_cli);
        _cli.Run("policy", "deny", "touch *");
        string marker = Path.Combine(_cli.WorkDir, "marker");
        Assert.Equal(254, _cli.Run("exec", "--host", "web", "--", "touch", marker).Code);
        Assert.Equal(254, _cli.Run("exec", "--host", "web", "--once", "--", "touch", marker).Code);
        Assert.False(File.Exists(marker));

        CliRun unknown = _cli.Run("exec", "--host", "web", "--", "mkdir", marker);
        Assert.Equal(253, unknown.Code);
        Assert.Contains($"policy allow --namespace default \"mkdir {marker}\"", unknown.Err);
        Assert.False(Directory.Exists(marker));

        Assert.Equal(0, _cli.Run("exec", "--host", "web", "--once", "--", "mkdir", marker).Code);
        Assert.True(Directory.Exists(marker));
        Assert.DoesNotContain("mkdir", _cli.ReadConf("default", "policies.json"));
    }

    [Fact]
    public void ExecIdleTimeoutGives251()
    {
        _server.AddHost(_cli);
        _cli.Run("policy", "allow", "sleep *");
        CliRun run = _cli.Run("exec", "--host", "web", "--timeout", "1", "--", "sleep", "5");
        Assert.Equal(251, run.Code);
        Assert.Contains("délai d'inactivité dépassé", run.Err);
    }

    [Fact]
    public void UploadAndDownloadKeepBytesAndNames()
    {
        _server.AddHost(_cli);
        string remote = Directory.CreateDirectory(Path.Combine(_cli.WorkDir, "remote")).FullName;
        _cli.Run("policy", "allow-upload", remote + "*");
        _cli.Run("policy", "allow-download", remote + "/*");
        byte[] bytes = RandomNumberGenerator.GetBytes(200_000);
        string sha = Convert.ToHexStringLower(SHA256.HashData(bytes));
        File.WriteAllBytes(Path.Combine(_cli.WorkDir, "data.bin"), bytes);

        // Répertoire distant existant, puis `/` final : le nom du fichier est conservé.
        CliRun upload = _cli.Run("upload", "--host", "web", "data.bin", remote);
        Assert.Equal(0, upload.Code);
        Assert.Contains($"upload ok : data.bin — 200000 octets, sha256 {sha}", upload.Err);
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(remote, "data.bin")));
        Directory.CreateDirectory(Path.Combine(remote, "sub"));
        Assert.Equal(0, _cli.Run("upload", "--host", "web", "data.bin", remote + "/sub/").Code);
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(remote, "sub", "data.bin")));

        Directory.CreateDirectory(Path.Combine(_cli.WorkDir, "back"));
        CliRun download = _cli.Run("download", "--host", "web", "--json", remote + "/data.bin", "back");
        Assert.Equal(0, download.Code);
        JsonElement file = JsonDocument.Parse(download.Out).RootElement.GetProperty("file");
        Assert.Equal(sha, file.GetProperty("sha256").GetString());
        Assert.Equal(200_000, file.GetProperty("length").GetInt64());
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(_cli.WorkDir, "back", "data.bin")));
    }

    [Fact]
    public void TransferErrorPaths()
    {
        _server.AddHost(_cli);
        string remote = Directory.CreateDirectory(Path.Combine(_cli.WorkDir, "remote")).FullName;
        _cli.Write("data.bin", "x");
        _cli.Run("policy", "allow-upload", remote + "/*");
        _cli.Run("policy", "allow-download", remote + "/*");

        string outside = Path.Combine(_cli.WorkDir, "outside.bin");
        Assert.Equal(254, _cli.Run("upload", "--host", "web", "data.bin", outside).Code);
        Assert.False(File.Exists(outside));
        _cli.Write("outside.bin", "y");
        Assert.Equal(254, _cli.Run("download", "--host", "web", outside, "got.bin").Code);
        Assert.False(File.Exists(Path.Combine(_cli.WorkDir, "got.bin")));

        CliRun missingLocal = _cli.Run("upload", "--host", "web", "missing.bin", remote + "/");
        Assert.Equal(250, missingLocal.Code);
        Assert.Contains("fichier local introuvable", missingLocal.Err);
        CliRun missingRemote = _cli.Run("download", "--host", "web", remote + "/missing.bin", "got.bin");
        Assert.Equal(250, missingRemote.Code);
        Assert.Contains("fichier distant introuvable", missingRemote.Err);
    }
}
