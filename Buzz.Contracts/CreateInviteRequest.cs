/*
 * Requests an invite for a normalized phone number; EventId may be null, and CompanyId defaults to
 * null.
 */
namespace Buzz.Contracts;

public sealed record CreateInviteRequest(
    string NormalizedPhoneNumber,
    Guid? EventId,
    Guid? CompanyId = null);
