/*
 * Lists the device's address-book entries that have at least one phone number, as LocalContactDto
 * records, through the MAUI permissions and contacts APIs. Read-contacts permission is checked
 * first, and without it an empty list is returned. Only RequestPermissionAsync can show the system
 * prompt.
 */
using Buzz.Contracts;
using Buzz.SharedUI.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;

namespace Buzz.Mobile.Services;

public sealed class MauiContactBookService : IContactBookService
{
    public async Task<bool> HasPermissionAsync()
    {
        var status = await Permissions.CheckStatusAsync<Permissions.ContactsRead>();
        return status == PermissionStatus.Granted;
    }

    public async Task<bool> RequestPermissionAsync()
    {
        // Skips the system prompt when access is already granted.
        if (await HasPermissionAsync())
        {
            return true;
        }

        var status = await Permissions.RequestAsync<Permissions.ContactsRead>();
        return status == PermissionStatus.Granted;
    }

    public async Task<IReadOnlyList<LocalContactDto>> GetContactsAsync(CancellationToken ct = default)
    {
        var status = await Permissions.CheckStatusAsync<Permissions.ContactsRead>();
        if (status != PermissionStatus.Granted)
        {
            return Array.Empty<LocalContactDto>();
        }

        var contacts = await Contacts.Default.GetAllAsync(ct);
        var result = new List<LocalContactDto>();

        foreach (var contact in contacts)
        {
            // Blank numbers are removed and exact duplicate strings are collapsed; a null phone
            // collection becomes an empty array.
            var phones = contact.Phones?
                .Select(x => x.PhoneNumber)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Distinct()
                .ToArray() ?? [];

            // A contact with no usable number is left out entirely.
            if (phones.Length == 0)
            {
                continue;
            }

            // A missing id gets a new random Guid, so it differs on every call; a missing name
            // falls back to a fixed label.
            result.Add(new LocalContactDto(
                contact.Id ?? Guid.NewGuid().ToString(),
                contact.DisplayName ?? "Kontakt",
                phones));
        }

        return result;
    }
}
