using System.Text.Json;
using System.Text.Json.Serialization;

namespace SshClient.Console.Core;

/// <summary>Options de sérialisation JSON partagées : fichiers de configuration, sortie <c>--json</c> et journal de session.</summary>
public static class JsonDefaults
{
    /// <summary>Fichiers <c>config.json</c>, <c>credentials.json</c>, <c>policies.json</c> et index des sessions : snake_case, indentés.</summary>
    public static readonly JsonSerializerOptions Files = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) },
        WriteIndented = true,
    };

    /// <summary>Sortie <c>--json</c> : camelCase, indentée.</summary>
    public static readonly JsonSerializerOptions Output = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        WriteIndented = true,
    };

    /// <summary>Journal de session (JSON Lines) : comme <see cref="Output"/>, sur une ligne.</summary>
    public static readonly JsonSerializerOptions LogLine = new(Output) { WriteIndented = false };
}
