namespace SshClient.Console.Core;

/// <summary>Erreur du CLI associée à un code de sortie (codes 250–255).</summary>
public sealed class CliException : Exception
{
    public CliException(int exitCode, string message) : base(message)
    {
        ExitCode = exitCode;
    }

    public int ExitCode { get; }
}
