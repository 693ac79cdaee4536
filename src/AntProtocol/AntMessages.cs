using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ErControl.AntProtocol;

/// <summary>
/// Basis aller Nachrichten, die zeilenweise als JSON über die Named Pipes zwischen ErControl und
/// AntInterface laufen. Das Feld "type" steht vorn und bestimmt die Nachricht; eine Zeile mit
/// unbekanntem "type" wird als reine <see cref="AntMessage"/> gelesen, damit Empfänger sie
/// übergehen können.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "type", IgnoreUnrecognizedTypeDiscriminators = true)]
[JsonDerivedType(typeof(HelloMessage), "hello")]
[JsonDerivedType(typeof(StatusMessage), "status")]
[JsonDerivedType(typeof(PowerDataMessage), "powerData")]
[JsonDerivedType(typeof(TargetPowerMessage), "targetPower")]
[JsonDerivedType(typeof(FecTelemetryMessage), "fecTelemetry")]
[JsonDerivedType(typeof(HrTelemetryMessage), "hrTelemetry")]
public record AntMessage;

public record HelloMessage(int Version) : AntMessage;

public record StatusMessage(string Role, string State) : AntMessage;

public record PowerDataMessage(int Power, int Cadence) : AntMessage;

public record TargetPowerMessage(int Watts) : AntMessage;

public record FecTelemetryMessage(
    int? Power, int? Cadence, double? SpeedKmh, int? HeartRate,
    int FeState, uint ElapsedSeconds, uint DistanceMeters) : AntMessage;

public record HrTelemetryMessage(int HeartRate, int RrIntervalMs) : AntMessage;

/// <summary>
/// Wandelt Nachrichten in eine JSON-Zeile mit camelCase-Feldern um und zurück.
/// </summary>
public static class AntMessageSerializer
{
    // The relaxed encoder keeps characters such as '+' in role names readable instead of \u002B.
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static string Serialize(AntMessage message) => JsonSerializer.Serialize(message, Options);

    public static AntMessage? Deserialize(string line) => JsonSerializer.Deserialize<AntMessage>(line, Options);
}
