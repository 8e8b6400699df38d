/*
 * Defines the JSON shapes for company licenses. One record reports a member's role, status and
 * seat usage for a company. The other carries the fields used to create or update a license, keyed
 * by an external tenant id.
 */
using System.Text.Json.Serialization;

namespace Buzz.Contracts;

public sealed record CompanyLicenseDto(
    [property: JsonPropertyName("companyId")] Guid CompanyId,
    [property: JsonPropertyName("companyName")] string CompanyName,
    [property: JsonPropertyName("role")] CompanyMemberRole Role,
    [property: JsonPropertyName("status")] CompanyLicenseStatus Status,
    [property: JsonPropertyName("seatsUsed")] int SeatsUsed,
    [property: JsonPropertyName("seatsLicensed")] int SeatsLicensed,
    [property: JsonPropertyName("validUntilUtc")] DateTimeOffset? ValidUntilUtc);

/// <summary>
/// The JSON key "seats" binds to SeatsLicensed, so request bodies must use "seats" rather than
/// "seatsLicensed" as CompanyLicenseDto does.
/// </summary>
public sealed record UpsertCompanyLicenseRequest(
    [property: JsonPropertyName("externalTenantId")] string ExternalTenantId,
    [property: JsonPropertyName("companyName")] string? CompanyName,
    [property: JsonPropertyName("externalLicenseId")] string? ExternalLicenseId,
    [property: JsonPropertyName("seats")] int SeatsLicensed,
    [property: JsonPropertyName("validUntilUtc")] DateTimeOffset? ValidUntilUtc,
    [property: JsonPropertyName("active")] bool Active);
