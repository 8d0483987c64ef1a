using System.Text.Json;
using Xunit;

namespace SshClient.Tests;

/// <summary>Jobs sans serveur : aide, version, readme, politique, catalogue d'hôtes, sessions, racine de configuration.</summary>
public sealed class LocalJobsTests : IDisposable
{
    private readonly Cli _cli = new();

    public void Dispose() => _cli.Dispose();

    [Fact]
    public void HelpListsEveryCommand()
    {
        CliRun run = _cli.Run("--help");
        Assert.Equal(0, run.Code);
        foreach (string job in new[] { "exec", "upload", "download", "policy check", "host add", "session start", "--version" })
        {
            Assert.Contains("ssh-client " + job, run.Out);
        }
    }

    [Fact]
    public void VersionPrintsToolVersion()
    {
        CliRun run = _cli.Run("--version");
        Assert.Equal(0, run.Code);
        Assert.Matches(@"^ssh-client \d+\.\d+\.\d+\s*$", run.Out);
    }

    [Fact]
    public void ReadmePrintsEmbeddedDocumentation()
    {
        CliRun run = _cli.Run("readme");
        Assert.Equal(0, run.Code);
        Assert.StartsWith("# ssh-client", run.Out);
    }

    [Fact]
    public void UnknownCommandIsUsageError()
    {
        CliRun run = _cli.Run("frobnicate");
        Assert.Equal(252, run.Code);
        Assert.Contains("commande inconnue : frobnicate", run.Err);
    }

    [Fact]
    public void PolicyListsEditsAndPersistsPerNamespace()
    {
        // Espace neuf : la liste deny est amorcée des motifs destructeurs.
        Assert.Equal(0, _cli.Run("policy", "allow", "--namespace", "prod", "ls*").Code);
        Assert.Equal(0, _cli.Run("policy", "deny", "--namespace", "prod", "shutdown*").Code);
        Assert.Equal(0, _cli.Run("policy", "allow-upload", "--namespace", "prod", "/srv/*").Code);
        Assert.Equal(0, _cli.Run("policy", "allow-download", "--namespace", "prod", "/var/log/*").Code);
        Assert.Equal(0, _cli.Run("policy", "allow", "--namespace", "prod", "uptime").Code);
        Assert.Equal(0, _cli.Run("policy", "remove", "--namespace", "prod", "uptime").Code);

        CliRun list = _cli.Run("policy", "list", "--json");
        Assert.Equal(0, list.Code);
        JsonElement prod = JsonDocument.Parse(list.Out).RootElement.GetProperty("prod");
        Assert.Equal(["ls*"], prod.GetProperty("allow").EnumerateArray().Select(e => e.GetString()));
        string?[] deny = prod.GetProperty("deny").EnumerateArray().Select(e => e.GetString()).ToArray();
        Assert.Contains("rm -rf /", deny);
        Assert.Contains("mkfs*", deny);
        Assert.Contains("shutdown*", deny);
        Assert.Equal(["/srv/*"], prod.GetProperty("upload").EnumerateArray().Select(e => e.GetString()));
        Assert.Equal(["/var/log/*"], prod.GetProperty("download").EnumerateArray().Select(e => e.GetString()));
        Assert.True(File.Exists(Path.Combine(_cli.ConfigDir, "prod", "policies.json")));

        CliRun text = _cli.Run("policy", "list");
        Assert.Contains("[prod]", text.Out);
        Assert.Contains("  ls*", text.Out);
    }

    [Fact]
    public void PolicyRefusesConflictsAndEmptyPatterns()
    {
        Assert.Equal(0, _cli.Run("policy", "allow", "ls").Code);
        CliRun conflict = _cli.Run("policy", "deny", "ls");
        Assert.Equal(252, conflict.Code);
        Assert.Contains("policy remove --namespace default", conflict.Err);
        Assert.Equal(252, _cli.Run("policy", "allow", "*").Code);
        Assert.Equal(252, _cli.Run("policy", "list", "--namespace", "default").Code);
        Assert.Equal(252, _cli.Run("policy", "allow", "--namespace", "-bad", "ls").Code);
    }

    [Fact]
    public void PolicyCheckGivesAllowUnknownAndDenyCodes()
    {
        _cli.Run("policy", "allow", "ps aux");
        _cli.Run("policy", "allow", "grep *");
        _cli.Run("policy", "deny", "grep secret*");

        CliRun allowed = _cli.Run("policy", "check", "ps  aux | grep ssh");
        Assert.Equal(0, allowed.Code);
        Assert.Contains("allow    ps aux  (règle : ps aux)", allowed.Out);
        Assert.Contains("allow    grep ssh  (règle : grep *)", allowed.Out);

        // Une substitution exécute une commande que la politique n'a pas vue.
        CliRun substituted = _cli.Run("policy", "check", "ps aux | grep $(whoami)");
        Assert.Equal(253, substituted.Code);
        Assert.Contains("unknown  grep $(whoami)", substituted.Out);

        CliRun denied = _cli.Run("policy", "check", "ps aux | grep secret-key");
        Assert.Equal(254, denied.Code);
        Assert.Contains("deny     grep secret-key  (règle : grep secret*)", denied.Out);
    }

    [Fact]
    public void PolicyRulesMatchWholeTextAndSegments()
    {
        _cli.Run("policy", "allow", "cat /etc/?osts");
        _cli.Run("policy", "allow", "echo *");
        // `*` couvre `/` et espaces ; `?` un seul caractère ; sensible à la casse ; texte entier.
        Assert.Equal(0, _cli.Run("policy", "check", "cat /etc/hosts").Code);
        Assert.Equal(253, _cli.Run("policy", "check", "cat /etc/HOSTS").Code);
        Assert.Equal(253, _cli.Run("policy", "check", "cat /etc/hosts.bak").Code);
        Assert.Equal(0, _cli.Run("policy", "check", "echo a/b c").Code);
        // Un séparateur entre guillemets ne coupe pas ; hors guillemets il coupe.
        Assert.Equal(0, _cli.Run("policy", "check", "echo 'a; rm -rf /'").Code);
        CliRun split = _cli.Run("policy", "check", "echo a; rm -rf /");
        Assert.Equal(254, split.Code);
        // Une substitution entre guillemets simples n'est pas exécutée.
        Assert.Equal(0, _cli.Run("policy", "check", "echo '$(id)'").Code);
        // La commande entière est confrontée à deny avant découpage.
        CliRun forkBomb = _cli.Run("policy", "check", ":(){ :|:& };:");
        Assert.Equal(254, forkBomb.Code);
        Assert.Contains("(règle : :(){ :|:& };:*)", forkBomb.Out);
        // Aucun segment : rien à autoriser.
        Assert.Equal(253, _cli.Run("policy", "check", ";").Code);
    }

    private void WriteTwoNamespaces(string devExtra = "")
    {
        _cli.Write("conf/dev/config.json", """
            { "hosts": {
                "web": { "type": "ssh", "host_name": "dev.example", "port": 2222, "user_name": "alice", "auth_method": "private_key" },
                "box": { "type": "lxd", "lxd_host": "web", "vm_name": "box-1" } } }
            """);
        _cli.Write("conf/dev/credentials.json", """{ "credentials": { "web": { "private_key": "k" } } }""");
        _cli.Write("conf/prod/config.json", """
            { "hosts": { "web": { "type": "ssh", "host_name": "prod.example", "user_name": "bob", "auth_method": "password",
                                  "host_key_fingerprint": "SHA256:abc" } } }
            """);
    }

    [Fact]
    public void HostListShowsEveryNamespace()
    {
        WriteTwoNamespaces();
        CliRun text = _cli.Run("host", "list");
        Assert.Equal(0, text.Code);
        Assert.Equal(
            ["dev/box  vm box-1 via web  [type : lxd]",
             "dev/web  alice@dev.example:2222  [auth : privatekey]  [empreinte : non]",
             "prod/web  bob@prod.example:22  [auth : password]  [empreinte : oui]"],
            text.Out.TrimEnd().Split('\n'));

        CliRun json = _cli.Run("host", "list", "--json");
        Assert.Equal(0, json.Code);
        JsonElement hosts = JsonDocument.Parse(json.Out).RootElement;
        Assert.Equal("lxd", hosts.GetProperty("dev/box").GetProperty("type").GetString());
        Assert.Equal("privateKey", hosts.GetProperty("dev/web").GetProperty("authMethod").GetString());
        Assert.Equal("SHA256:abc", hosts.GetProperty("prod/web").GetProperty("hostKeyFingerprint").GetString());
    }

    [Fact]
    public void HostRemoveWarnsAboutOrphanVmAndKeepsOtherNamespaces()
    {
        WriteTwoNamespaces();
        // Alias nu déclaré dans deux espaces sans default : ambigu.
        CliRun ambiguous = _cli.Run("host", "remove", "web");
        Assert.Equal(250, ambiguous.Code);
        Assert.Contains("dev/web ou prod/web", ambiguous.Err);

        CliRun removed = _cli.Run("host", "remove", "dev/web");
        Assert.Equal(0, removed.Code);
        Assert.Contains("orphelin(s) — dev/box", removed.Err);
        Assert.DoesNotContain("\"web\"", _cli.ReadConf("dev", "credentials.json"));
        Assert.Equal(["dev/box", "prod/web"], _cli.Run("host", "list").Out.TrimEnd().Split('\n').Select(l => l.Split("  ")[0]));

        // La vm orpheline n'a plus d'hôte parent.
        CliRun orphan = _cli.Run("exec", "--host", "dev/box", "--", "true");
        Assert.Equal(250, orphan.Code);
        Assert.Equal(0, _cli.Run("host", "remove", "dev/web").Code);
    }

    [Fact]
    public void InvalidConfigurationFileIsConfigurationError()
    {
        _cli.Write("conf/default/config.json", "{ not json");
        CliRun run = _cli.Run("host", "list");
        Assert.Equal(250, run.Code);
        Assert.Contains("fichier de configuration invalide", run.Err);
    }

    [Fact]
    public void SessionLifecycle()
    {
        CliRun start = _cli.Run("session", "start", "s1");
        Assert.Equal(0, start.Code);
        Assert.Equal("s1", start.Out.Trim());
        Assert.Equal(255, _cli.Run("session", "start", "s1").Code);
        Assert.Equal(255, _cli.Run("session", "start", "bad/id").Code);

        CliRun current = _cli.Run("session", "current", "--json");
        Assert.Equal("s1", JsonDocument.Parse(current.Out).RootElement.GetProperty("id").GetString());
        Assert.Contains("session    : s1", _cli.Run("session", "current").Out);

        Assert.Equal(0, _cli.Run("session", "end").Code);
        Assert.Equal("null", _cli.Run("session", "current", "--json").Out.Trim());
        // Une session terminée ne se reprend pas.
        CliRun reuse = _cli.Run("--session", "s1", "policy", "list");
        Assert.Equal(255, reuse.Code);
        Assert.Contains("terminée", reuse.Err);

        // --session avec un id inconnu le crée.
        Assert.Equal(0, _cli.Run("--session", "s2", "host", "list").Code);
        JsonElement[] sessions = JsonDocument.Parse(_cli.Run("session", "list", "--json").Out).RootElement.EnumerateArray().ToArray();
        Assert.Equal(["s2", "s1"], sessions.Select(s => s.GetProperty("id").GetString()));
        Assert.Equal(["active", "ended"], sessions.Select(s => s.GetProperty("state").GetString()));
        Assert.Contains("s1  ended", _cli.Run("session", "list").Out);

        string journal = Directory.GetFiles(Path.Combine(_cli.LogDir, "sessions"), "*-s1.jsonl").Single();
        Assert.Equal(["sessionStarted", "sessionEnded"],
            File.ReadAllLines(journal).Select(line => JsonDocument.Parse(line).RootElement.GetProperty("type").GetString()));
    }

    [Fact]
    public void NoSessionsWritesNothing()
    {
        Assert.Equal(0, _cli.Run("--no-sessions", "session", "start", "s1").Code);
        Assert.Equal(0, _cli.Raw(null, new Dictionary<string, string> { ["SSHCLIENT_NO_SESSIONS"] = "1" }, "session", "start", "s2").Code);
        Assert.False(Directory.Exists(_cli.LogDir));
    }

    [Fact]
    public void InvalidSessionIndexIsRefused()
    {
        _cli.Write(".log/ssh-client/sessions/index.json", "[");
        Assert.Equal(255, _cli.Run("session", "list").Code);
    }

    [Fact]
    public void ConfigRootComesFromOptionThenEnvironmentThenWorkingDirectory()
    {
        var environment = new Dictionary<string, string> { ["SSHCLIENT_HOME"] = Path.Combine(_cli.WorkDir, "env-root") };
        _cli.Raw(null, environment, "policy", "allow", "from-env");
        Assert.True(File.Exists(Path.Combine(_cli.WorkDir, "env-root", "default", "policies.json")));

        // --config-dir l'emporte sur SSHCLIENT_HOME.
        _cli.Raw(null, environment, "--config-dir", "opt-root", "policy", "allow", "from-option");
        Assert.True(File.Exists(Path.Combine(_cli.WorkDir, "opt-root", "default", "policies.json")));

        // Sans l'un ni l'autre : ./.conf/ssh-client du répertoire de travail.
        CliRun local = _cli.Raw(null, new Dictionary<string, string> { ["HOME"] = Path.Combine(_cli.WorkDir, "home") }, "policy", "list");
        Assert.Contains(Path.Combine(_cli.WorkDir, ".conf", "ssh-client") + " (local)", local.Err);
    }
}
