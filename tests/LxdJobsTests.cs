using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace SshClient.Tests;

/// <summary>Vms lxd derrière un hôte parent ssh, via le stand-in <c>stubs/lxc</c> du sshd privé.</summary>
[Collection("sshd")]
public sealed class LxdJobsTests : IDisposable
{
    private readonly SshServer _server;
    private readonly Cli _cli = new();

    public LxdJobsTests(SshServer server) => _server = server;

    public void Dispose() => _cli.Dispose();

    private CliRun AddVm(string alias = "box", string? vm = null)
    {
        _server.AddHost(_cli, "prod/web");
        return _cli.Run("host", "add", alias, "--lxd-host", "prod/web", "--vm", vm ?? _server.Vm);
    }

    [Fact]
    public void HostAddVmIsSavedInParentNamespaceAndProbed()
    {
        CliRun add = AddVm();
        Assert.Equal(0, add.Code);
        Assert.Contains($"vm accessible : `true` exécuté dans {_server.Vm} via web", add.Err);
        JsonElement box = JsonDocument.Parse(_cli.ReadConf("prod", "config.json"))
            .RootElement.GetProperty("hosts").GetProperty("box");
        Assert.Equal("lxd", box.GetProperty("type").GetString());
        Assert.Equal("web", box.GetProperty("lxd_host").GetString());
        Assert.DoesNotContain("\"box\"", _cli.ReadConf("prod", "credentials.json"));
        Assert.Contains($"prod/box  vm {_server.Vm} via web  [type : lxd]", _cli.Run("host", "list").Out);
    }

    [Fact]
    public void HostAddVmRefusesBadDeclarations()
    {
        CliRun unknownVm = AddVm("ghost", "no-such-vm");
        Assert.Equal(0, unknownVm.Code);
        Assert.Contains("vm injoignable (code 1)", unknownVm.Err);

        Assert.Equal(252, _cli.Run("host", "add", "x", "--lxd-host", "prod/web", "--vm", "v", "--user", "u").Code);
        Assert.Equal(252, _cli.Run("host", "add", "x", "--lxd-host", "prod/web", "--vm", "-bad_name").Code);
        Assert.Equal(252, _cli.Run("host", "add", "dev/x", "--lxd-host", "prod/web", "--vm", "v").Code);
        Assert.Equal(250, _cli.Run("host", "add", "x", "--lxd-host", "nowhere", "--vm", "v").Code);
        CliRun chained = _cli.Run("host", "add", "x", "--lxd-host", "prod/ghost", "--vm", "v");
        Assert.Equal(250, chained.Code);
        Assert.Contains("doit être un hôte ssh", chained.Err);
    }

    [Fact]
    public void HostTestRunsTrueInsideVm()
    {
        AddVm();
        CliRun test = _cli.Run("host", "test", "box");
        Assert.Equal(0, test.Code);
        Assert.Contains($"prod/box → vm {_server.Vm} via web", test.Out);
        Assert.Contains($"`lxc exec '{_server.Vm}' -- sh -c 'true'` → code 0", test.Out);
    }

    [Fact]
    public void ExecRunsInsideVmUnderVmNamespacePolicy()
    {
        AddVm();
        _cli.Run("policy", "allow", "--namespace", "prod", "echo *");
        _cli.Run("policy", "allow", "--namespace", "prod", "exit *");
        _cli.Run("policy", "deny", "--namespace", "default", "echo *");
        CliRun run = _cli.Run("exec", "--host", "box", "--", "echo 'in vm'; exit 4");
        Assert.Equal(4, run.Code);
        Assert.Equal("in vm\n", run.Out);
        string debug = _cli.DebugLog();
        Assert.Contains($"lxc exec '{_server.Vm}' -- sh -c 'echo '\\''in vm'\\''; exit 4'", debug);
    }

    [Fact]
    public void TransfersRelayThroughParentAndCleanUp()
    {
        AddVm();
        string remote = Directory.CreateDirectory(Path.Combine(_cli.WorkDir, "guest")).FullName;
        _cli.Run("policy", "allow-upload", "--namespace", "prod", remote + "*");
        _cli.Run("policy", "allow-download", "--namespace", "prod", remote + "/*");
        byte[] bytes = RandomNumberGenerator.GetBytes(150_000);
        File.WriteAllBytes(Path.Combine(_cli.WorkDir, "data.bin"), bytes);

        // Répertoire distant : le nom du fichier est conservé.
        Assert.Equal(0, _cli.Run("upload", "--host", "box", "data.bin", remote).Code);
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(remote, "data.bin")));
        CliRun download = _cli.Run("download", "--host", "box", "--json", remote + "/data.bin", "back.bin");
        Assert.Equal(0, download.Code);
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(_cli.WorkDir, "back.bin")));
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(bytes)),
            JsonDocument.Parse(download.Out).RootElement.GetProperty("file").GetProperty("sha256").GetString());

        string debug = _cli.DebugLog();
        string[] relays = Regex.Matches(debug, "/tmp/ssh-client-transfer-[0-9a-f]{32}").Select(m => m.Value).Distinct().ToArray();
        Assert.Equal(2, relays.Length);
        Assert.All(relays, relay => Assert.False(File.Exists(relay)));

        CliRun missing = _cli.Run("download", "--host", "box", remote + "/missing.bin", "x.bin");
        Assert.Equal(250, missing.Code);
        Assert.Contains($"fichier distant introuvable : {remote}/missing.bin (vm {_server.Vm})", missing.Err);
    }
}
