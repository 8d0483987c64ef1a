namespace SshClient.Console.Core;

/// <summary>Accumulateur d'octets borné : au-delà de la capacité, les données sont drainées mais non stockées (anti-explosion mémoire).</summary>
public sealed class CappedBuffer
{
    /// <summary>Capacité du tampon de sortie JSON.</summary>
    public const int JsonOutputMaxBytes = 1024 * 1024;

    /// <summary>Capacité du tampon session (sortie capturée pour le journal).</summary>
    public const int SessionLogMaxBytes = 64 * 1024;

    private readonly int _maxBytes;
    private readonly MemoryStream _stream = new();

    public CappedBuffer(int maxBytes = JsonOutputMaxBytes)
    {
        _maxBytes = maxBytes;
    }

    public bool Truncated { get; private set; }

    public void Write(byte[] buffer, int count)
    {
        var room = _maxBytes - (int)_stream.Length;
        if (room <= 0)
        {
            Truncated = Truncated || count > 0;
            return;
        }

        var store = Math.Min(room, count);
        _stream.Write(buffer, 0, store);
        if (store < count)
        {
            Truncated = true;
        }
    }

    /// <summary>Contenu décodé en UTF-8.</summary>
    public string Text() => System.Text.Encoding.UTF8.GetString(_stream.GetBuffer(), 0, (int)_stream.Length);
}
