/*
 * Describes media attached to an event; the add request leaves out the attachment id, event id and
 * timestamp.
 */
namespace Buzz.Contracts;

public sealed record EventAttachmentDto(
    Guid Id,
    Guid EventId,
    Guid MediaId,
    string FileName,
    string MimeType,
    long Length,
    DateTimeOffset CreatedUtc);

public sealed record AddEventAttachmentRequest(Guid MediaId, string FileName, string MimeType, long Length);
