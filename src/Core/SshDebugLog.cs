using System.Text;

namespace SshClient.Console.Core;

/// <summary>
/// Journal de debug SSH quotidien (SPECS.md §8) : executions distantes (voir
/// <see cref="SshDebugTrace"/>) et transferts de fichiers.
/// </summary>
public static class SshDebugLog
{
    /// <summary>Nom du fichier quotidien, dans le repertoire de journaux de l'outil.</summary>
    public static string FileName => $"ssh-debug-{DateTime.Now:yyyy-MM-dd}.log";

    /// <summary>
    /// FilePath is evaluated on each use, so a long-running trace keeps writing to the file of the
    /// day it began while later appends go to the new day's file.
    /// </summary>
    public static string FilePath => Path.Combine(ConfigDirectory.LogRoot, FileName);

    /// <summary>Serialise les ajouts au journal.</summary>
    private static readonly object Gate = new();

    /// <summary>Journalise un transfert de fichier local↔distant (SPECS.md §8).</summary>
    public static void RecordTransfer(string host, TransferDirectionEnum direction, string localPath,
        string remotePath, FileMetadata file)
    {
        // The arrow always points from source to destination, e.g. "a.txt -> /tmp/a.txt" for an
        // upload.
        var label = direction == TransferDirectionEnum.Upload
            ? $"{localPath} -> {remotePath}"
            : $"{remotePath} -> {localPath}";
        var text = new StringBuilder();
        text.Append("===== ").Append(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")).Append(' ')
            .Append(host).Append(" =====\n");
        text.Append(">>> ").Append(direction.ToString().ToUpperInvariant()).Append(": ").Append(label).Append('\n');
        text.Append("<<< FILE: name=").Append(file.Name)
            .Append(" sha256=").Append(file.Sha256)
            .Append(" created=").Append(file.CreatedAt)
            .Append(" length=").Append(file.Length)
            .Append("\n\n");
        // The whole block is written in one append, so it cannot interleave with other appends in
        // this process.
        Append(text.ToString());
    }

    /// <summary>Ajoute au journal : un defaut ne fait jamais echouer une execution.</summary>
    private static void Append(string text)
    {
        try
        {
            // The lock covers only this process; other processes and open SshDebugTrace streams
            // write to the same file without it.
            lock (Gate)
            {
                Directory.CreateDirectory(ConfigDirectory.LogRoot);
                File.AppendAllText(FilePath, text);
            }
        }
        catch (Exception exception)
        {
            Terminal.Diagnostic($"journal de debug SSH impossible ({FilePath}) : {exception.Message}");
        }
    }
}

/// <summary>
/// Trace de debug SSH d'une execution distante (SPECS.md §8). Le flux du journal est ouvert des
/// le demarrage de la commande, afin que meme une execution tuee par <c>SIGKILL</c> laisse une
/// trace. Un marqueur de flux est ecrit au premier bloc de sortie et a chaque changement de flux.
/// </summary>
public sealed class SshDebugTrace : IDisposable
{
    // Ordinaux des flux dans les marqueurs du journal.
    private const int Stdout = 1;
    /// <summary>
    /// These ordinals are compared with _lastStream, whose initial 0 means no stream has been
    /// written yet, so they must stay nonzero and distinct.
    /// </summary>
    private const int Stderr = 2;

    private static readonly byte[] StdoutMarker = Encoding.UTF8.GetBytes("\n<<< STDOUT:\n");
    private static readonly byte[] StderrMarker = Encoding.UTF8.GetBytes("\n<<< STDERR:\n");

    private System.IO.FileStream? _stream;
    private int _lastStream; // 0 = aucun flux encore ecrit, sinon Stdout ou Stderr
    private bool _completed;

    private SshDebugTrace(System.IO.FileStream? stream)
    {
        _stream = stream;
    }

    /// <summary>Demarre une trace et journalise tout de suite l'entree du bloc.</summary>
    public static SshDebugTrace Begin(string host, string command)
    {
        try
        {
            Directory.CreateDirectory(ConfigDirectory.LogRoot);
            var stream = new System.IO.FileStream(
                SshDebugLog.FilePath,
                System.IO.FileMode.Append,
                System.IO.FileAccess.Write,
                System.IO.FileShare.ReadWrite);
            var trace = new SshDebugTrace(stream);
            trace.WriteText(
                $"===== {DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ} {host} =====\n" +
                $">>> INPUT:\n{command}\n");
            return trace;
        }
        catch (Exception exception)
        {
            Terminal.Diagnostic($"journal de debug SSH impossible ({SshDebugLog.FilePath}) : {exception.Message}");
            // A trace with no stream turns every write into a no-op, so logging failures never
            // stop the command.
            return new SshDebugTrace(null);
        }
    }

    /// <summary>Ecrit une chunk de sortie standard (marqueur au premier bloc / changement de flux).</summary>
    public void WriteStdout(byte[] buffer, int count) => WriteChunk(buffer, count, Stdout, StdoutMarker);

    /// <summary>Ecrit une chunk de sortie d'erreur (marqueur au premier bloc / changement de flux).</summary>
    public void WriteStderr(byte[] buffer, int count) => WriteChunk(buffer, count, Stderr, StderrMarker);

    /// <summary>Journalise le code de retour et ferme le bloc. Idempotent : ignore au-dela du premier appel.</summary>
    public void Complete(int? exitCode, bool timedOut)
    {
        // Only the first call records an exit; later timeout or exit reports are dropped.
        if (_completed)
        {
            return;
        }

        _completed = true;
        // Timeout takes precedence over any exit code; a null code without timeout is written as
        // "n/a".
        var resultLabel = timedOut ? "timeout" : (exitCode?.ToString() ?? "n/a");
        WriteText($"\n<<< EXIT: {resultLabel}\n\n");
    }

    private void WriteChunk(byte[] buffer, int count, int stream, byte[] marker)
    {
        if (_stream is null || count <= 0)
        {
            return;
        }

        try
        {
            // A marker is written only when the stream changes, e.g. stdout, stdout, stderr gives
            // two markers.
            if (_lastStream != stream)
            {
                _stream.Write(marker, 0, marker.Length);
                _lastStream = stream;
            }

            _stream.Write(buffer, 0, count);
            // Each chunk is flushed so that output written before a kill is preserved.
            _stream.Flush();
        }
        catch (Exception exception)
        {
            Fail(exception);
        }
    }

    private void WriteText(string text)
    {
        if (_stream is null)
        {
            return;
        }

        try
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            _stream.Write(bytes, 0, bytes.Length);
            _stream.Flush();
        }
        catch (Exception exception)
        {
            Fail(exception);
        }
    }

    private void Fail(Exception exception)
    {
        Terminal.Diagnostic($"journal de debug SSH impossible : {exception.Message}");
        // After one failure the stream is dropped and all further writes, including Complete, are
        // skipped, so at most one diagnostic is printed.
        _stream?.Dispose();
        _stream = null;
    }

    /// <summary>Ferme le flux du journal.</summary>
    public void Dispose() => _stream?.Dispose();
}
