using System.Diagnostics;

namespace SshClient.Tests;

/// <summary>Résultat d'un lancement du programme : code de sortie, stdout et stderr.</summary>
public sealed record CliRun(int Code, string Out, string Err);

/// <summary>
/// Lance le programme construit comme le fait un utilisateur (<c>dotnet ssh-client.dll …</c>), dans un répertoire
/// de travail temporaire propre au test, avec <c>--config-dir</c> pointé sur <c>conf/</c> de ce répertoire.
/// </summary>
public sealed class Cli : IDisposable
{
    private static readonly string Program = Path.Combine(AppContext.BaseDirectory, "ssh-client.dll");

    public Cli()
    {
        WorkDir = Directory.CreateTempSubdirectory("ssh-client-test-").FullName;
        ConfigDir = Path.Combine(WorkDir, "conf");
    }

    public string WorkDir { get; }

    public string ConfigDir { get; }

    /// <summary>Racine des journaux : <c>.log/ssh-client/</c> du répertoire de travail.</summary>
    public string LogDir => Path.Combine(WorkDir, ".log", "ssh-client");

    /// <summary>Contenu du journal de debug SSH du jour.</summary>
    public string DebugLog() => File.ReadAllText(Path.Combine(LogDir, $"ssh-debug-{DateTime.Now:yyyy-MM-dd}.log"));

    /// <summary>Contenu d'un fichier de l'espace <paramref name="ns"/> (<c>config.json</c>, <c>credentials.json</c>, <c>policies.json</c>).</summary>
    public string ReadConf(string ns, string file) => File.ReadAllText(Path.Combine(ConfigDir, ns, file));

    /// <summary>Lance <c>ssh-client --config-dir conf/ args…</c>.</summary>
    public CliRun Run(params string[] args) => Raw(null, null, ["--config-dir", ConfigDir, .. args]);

    /// <summary>Lance <c>ssh-client --config-dir conf/ args…</c> avec un texte sur l'entrée standard.</summary>
    public CliRun RunWithInput(string input, params string[] args) => Raw(input, null, ["--config-dir", ConfigDir, .. args]);

    /// <summary>Lance le programme tel quel, avec des variables d'environnement en plus.</summary>
    public CliRun Raw(string? input, IDictionary<string, string>? environment, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = WorkDir,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.ArgumentList.Add(Program);
        foreach (string arg in args)
        {
            start.ArgumentList.Add(arg);
        }

        start.Environment.Remove("SSHCLIENT_HOME");
        start.Environment.Remove("SSHCLIENT_NO_SESSIONS");
        foreach (var (name, value) in environment ?? new Dictionary<string, string>())
        {
            start.Environment[name] = value;
        }

        using Process process = Process.Start(start)!;
        Task<string> stdout = process.StandardOutput.ReadToEndAsync();
        Task<string> stderr = process.StandardError.ReadToEndAsync();
        if (input is not null)
        {
            process.StandardInput.Write(input);
        }

        process.StandardInput.Close();
        process.WaitForExit();
        return new CliRun(process.ExitCode, stdout.Result, stderr.Result);
    }

    /// <summary>Écrit un fichier sous le répertoire de travail (répertoires créés) et retourne son chemin.</summary>
    public string Write(string relativePath, string content)
    {
        string path = Path.Combine(WorkDir, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    public void Dispose()
    {
        try
        {
            Directory.Delete(WorkDir, true);
        }
        catch (IOException)
        {
        }
    }
}
