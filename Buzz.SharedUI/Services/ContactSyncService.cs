/*
 * Reads the device contact book, normalizes every phone number to a plus-prefixed digit string and
 * sends the distinct set to the Buzz client for discovery. Discovered numbers are then matched
 * back to each contact to build result rows, with contacts on Buzz listed first and the rest
 * ordered by local display name.
 */
using Buzz.Contracts;

namespace Buzz.SharedUI.Services;

public sealed class ContactSyncService
{
    private readonly IContactBookService _contactBook;
    private readonly BuzzClient _client;

    public ContactSyncService(IContactBookService contactBook, BuzzClient client)
    {
        _contactBook = contactBook;
        _client = client;
    }

    public async Task<IReadOnlyList<BuzzContactDto>> SyncAsync(CancellationToken ct = default)
    {
        var contacts = await _contactBook.GetContactsAsync(ct);
        var normalized = contacts
            .SelectMany(x => x.PhoneNumbers)
            .Select(NormalizeLocal)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct()
            .ToList();

        var matches = await _client.DiscoverContactsAsync(normalized);
        // Keys compare ordinally, so a number matches only if discovery returns exactly the
        // locally normalized string; ToDictionary throws if two discovered entries share a
        // normalized number.
        var matchMap = matches.ToDictionary(x => x.NormalizedPhoneNumber, x => x, StringComparer.Ordinal);

        var result = new List<BuzzContactDto>();
        foreach (var local in contacts)
        {
            // This repeats the normalization used to build the discovery request, so every number
            // looked up here is one that was sent for discovery.
            foreach (var number in local.PhoneNumbers.Select(NormalizeLocal).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct())
            {
                // An undiscovered number leaves match null, which produces a row with null Buzz
                // fields and IsOnBuzz false.
                matchMap.TryGetValue(number, out var match);
                result.Add(new BuzzContactDto(
                    local.LocalId,
                    local.DisplayName,
                    match?.UserId,
                    match?.DisplayName,
                    match?.ProfileImageId,
                    match is not null,
                    number));
            }
        }

        // Grouping on LocalId plus BuzzUserId keeps one row per matched user, and collapses all
        // unmatched numbers of a contact into one row, since their user id is null; a contact with
        // a matched number gets no unmatched row.
        return result
            .Where(x => x.IsOnBuzz || !result.Any(y => y.LocalId == x.LocalId && y.IsOnBuzz))
            .GroupBy(x => new { x.LocalId, x.BuzzUserId })
            .Select(x => x.First())
            .OrderByDescending(x => x.IsOnBuzz)
            .ThenBy(x => x.LocalDisplayName)
            .ToList();
    }

    private static string NormalizeLocal(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return string.Empty;

        // Example: "0171 234-5" keeps "01712345" and becomes "+491712345"; "0044 20" becomes
        // "+4420"; "123" becomes "+123".
        var digits = new string(input.Where(c => char.IsDigit(c) || c == '+').ToArray());
        if (digits.StartsWith("00"))
            digits = "+" + digits[2..];

        if (digits.StartsWith("0") && !digits.StartsWith("00"))
            digits = "+49" + digits[1..];

        if (!digits.StartsWith("+"))
            digits = "+" + digits;

        return digits;
    }
}
