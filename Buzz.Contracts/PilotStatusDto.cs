/*
 * Reports pilot settings and user counts as a JSON record, with the encryption status carried as a
 * plain string.
 */
using System.Text.Json.Serialization;

namespace Buzz.Contracts;

public sealed record PilotStatusDto(
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("inviteOnly")] bool InviteOnly,
    [property: JsonPropertyName("currentUsers")] int CurrentUsers,
    [property: JsonPropertyName("maximumDevicesPerUser")] int MaximumDevicesPerUser,
    [property: JsonPropertyName("endToEndEncryptionStatus")] string EndToEndEncryptionStatus);
