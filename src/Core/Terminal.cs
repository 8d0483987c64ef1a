/*
 * Console helpers keep useful results on stdout and diagnostics on stderr, so piped output such as
 * transfer JSON stays parsable.
 */
namespace SshClient.Console.Core;

/// <summary>Sortie console. stdout = sortie utile, stderr = diagnostics.</summary>
public static class Terminal
{
    public static void Out(string text) => global::System.Console.Out.WriteLine(text);

    public static void Error(string text) => global::System.Console.Error.WriteLine(text);

    /// <summary>
    /// Each diagnostic is prefixed with "ssh-client: ".
    /// </summary>
    public static void Diagnostic(string message) => global::System.Console.Error.WriteLine("ssh-client: " + message);

    public static global::System.IO.Stream StandardOutput() => global::System.Console.OpenStandardOutput();

    public static global::System.IO.Stream StandardError() => global::System.Console.OpenStandardError();
}
