using System;
using System.IO;
using System.Reflection;

namespace SshClient.Console.Core;

/// <summary>
/// Source canonique de la documentation installée : le README est embarqué dans l’assembly CLI (cf.
/// <c>&lt;EmbeddedResource&gt;</c> dans le .csproj).
/// </summary>
public static class EmbeddedReadme
{
    /// <summary>Le contenu intégral du README (Markdown), tel qu’empaqueté à la compilation.</summary>
    public static string Load()
    {
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name: "README.md")
            ?? throw new InvalidOperationException(message: "README.md embarqué introuvable dans l'assembly.");
        // The resource name must equal the manifest name set in the project file; a mismatch makes
        // the lookup return null and throw the exception above.
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
