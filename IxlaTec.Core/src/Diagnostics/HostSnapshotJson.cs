/*
 * Converts HostSnapshot to and from indented JSON, with enums written as their names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxlaTec.Core.Diagnostics;

public static class HostSnapshotJson
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string Serialize(HostSnapshot s) => JsonSerializer.Serialize(s, Options);

    /// <summary>
    /// A literal null document raises InvalidDataException, while malformed JSON surfaces as the
    /// serializer's JsonException.
    /// </summary>
    public static HostSnapshot Deserialize(string json) =>
        JsonSerializer.Deserialize<HostSnapshot>(json, Options) ?? throw new InvalidDataException("The file is not a NortaLor host check result.");
}
