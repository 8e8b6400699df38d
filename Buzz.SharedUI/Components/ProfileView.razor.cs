/*
 * Renders the profile and settings page as a Blazor component built directly with a
 * RenderTreeBuilder, and handles its buttons. Rendering only reads private fields. The click and
 * change handlers call BuzzClient, the media capture service, the autostart service and JavaScript
 * interop, then write their results back into those fields. All handlers share one message string,
 * which is shown under the profile card. OnInitializedAsync seeds the fields from the client's
 * profile and loads the profile image as a data URL. A new image goes through pick or capture,
 * then a JavaScript cropping step, then upload, and finally the image is loaded again.
 */
using Buzz.SharedUI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Buzz.SharedUI.Components;

/// <summary>
/// Page component whose markup is produced in code by BuildRenderTree, with services supplied by
/// dependency injection.
/// </summary>
public class ProfileView : ComponentBase
{
    [Inject] private BuzzClient Client { get; set; } = default!;
    [Inject] private IJSRuntime Js { get; set; } = default!;
    [Inject] private IMediaCaptureService MediaCapture { get; set; } = default!;
    [Inject] private IStartupLaunchService StartupLaunch { get; set; } = default!;
    /// <summary>
    /// message is the single status line for every handler; each handler overwrites it, and an
    /// empty or whitespace value hides the message block.
    /// </summary>
    private string displayName = "", message = "";
    /// <summary>
    /// profileImageSource is a data URL built by LoadProfileImage, or null; null or whitespace
    /// renders the initial-letter avatar instead of an img tag.
    /// </summary>
    private string? profileImageSource, statusText, phoneNumber;
    private bool startupEnabled;
    /// <summary>
    /// True only while ExportConversations runs; it disables the export button and swaps its label.
    /// </summary>
    private bool exporting;
    private bool phoneDiscoveryEnabled = true;
    /// <summary>
    /// Password typed for deactivate or delete; both handlers clear it in their finally block, so
    /// it never survives an attempt.
    /// </summary>
    private string accountPassword = "";
    private string currentEmail = "", newEmail = "", emailChangePassword = "", currentEmailCode = "", newEmailCode = "";
    /// <summary>
    /// Null means no email change is pending. RequestEmailChange sets it, which makes the render
    /// show the code inputs, and a successful ConfirmEmailChange clears it again.
    /// </summary>
    private Guid? emailChangeId;
    /// <summary>
    /// Disables both account buttons while a deactivate or delete call is in flight.
    /// </summary>
    private bool accountBusy;
    /// <summary>
    /// First UTF-16 character of the display name, upper-cased, or "?" when the name is null or
    /// empty; for example "anna" gives "A".
    /// </summary>
    private string Initial => (string.IsNullOrEmpty(Client.Profile?.DisplayName) ? "?" : Client.Profile.DisplayName[..1]).ToUpperInvariant();

    /// <summary>
    /// Each sequence number is a literal constant tied to its call site, so the renderer's diff
    /// matches frames across renders. The two branches of each conditional use distinct numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "content");
        builder.AddMarkupContent(2, "<div class=\"page-head\"><div><h1>Profil</h1><p>Dein Buzz Profil</p></div></div>");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "profile-card");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "profile-image");
        // With an image source, an img tag is rendered; otherwise a div showing Initial is
        // rendered.
        if (!string.IsNullOrWhiteSpace(profileImageSource))
        {
            builder.OpenElement(7, "img");
            builder.AddAttribute(8, "src", profileImageSource);
            builder.AddAttribute(9, "alt", Client.Profile?.DisplayName);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "avatar profile");
            builder.AddContent(12, Initial);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "profile-form");

        builder.OpenElement(16, "label");
        builder.AddMarkupContent(17, "Anzeigename ");
        builder.OpenElement(18, "input");
        builder.AddAttribute(19, "maxlength", "80");
        builder.AddAttribute(20, "placeholder", "Dein Name");
        // Two-way binding by hand: value is formatted from the field, and the onchange binder
        // writes the field back. This fires on change, not on every keystroke.
        builder.AddAttribute(21, "value", BindConverter.FormatValue(displayName));
        builder.AddAttribute(22, "onchange", EventCallback.Factory.CreateBinder(this, value => displayName = value, displayName));
        // Tells the renderer that onchange updates "value", so a re-render does not overwrite what
        // the browser already shows.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(24, "label");
        builder.AddMarkupContent(25, "Status ");
        builder.OpenElement(26, "textarea");
        builder.AddAttribute(27, "maxlength", "160");
        builder.AddAttribute(28, "placeholder", "Conversations. Secured.");
        builder.AddAttribute(29, "value", BindConverter.FormatValue(statusText));
        builder.AddAttribute(30, "onchange", EventCallback.Factory.CreateBinder(this, value => statusText = value, statusText));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(32, "label");
        builder.AddMarkupContent(33, "Telefonnummer (optional) ");
        builder.OpenElement(34, "input");
        builder.AddAttribute(35, "inputmode", "tel");
        builder.AddAttribute(36, "placeholder", "+49 170 1234567");
        builder.AddAttribute(37, "value", BindConverter.FormatValue(phoneNumber));
        builder.AddAttribute(38, "onchange", EventCallback.Factory.CreateBinder(this, value => phoneNumber = value, phoneNumber));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(40, "label");
        builder.AddMarkupContent(41, "<span>Über Telefonnummer im Telefonbuch auffindbar</span> ");
        builder.OpenElement(42, "input");
        builder.AddAttribute(43, "type", "checkbox");
        // Same binding pattern for a checkbox, using the "checked" attribute instead of "value".
        builder.AddAttribute(44, "checked", BindConverter.FormatValue(phoneDiscoveryEnabled));
        builder.AddAttribute(45, "onchange", EventCallback.Factory.CreateBinder(this, value => phoneDiscoveryEnabled = value, phoneDiscoveryEnabled));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(47, "<p class=\"muted\">Die Nummer wird nicht im Profil angezeigt und nur als geschützter Suchindex für den Telefonbuch-Abgleich gespeichert. Keine SMS-Verifizierung.</p>");
        builder.OpenElement(48, "button");
        builder.AddAttribute(49, "class", "primary");
        builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveProfile));
        builder.AddContent(51, "Profil speichern");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "profile-actions");
        builder.OpenElement(55, "button");
        builder.AddAttribute(56, "class", "secondary");
        builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PickProfileImage));
        builder.AddContent(58, "Bild auswählen");
        builder.CloseElement();
        // The camera button appears only when the injected capture service reports native support;
        // picking a file is always offered.
        if (MediaCapture.SupportsNativeCapture)
        {
            builder.OpenElement(59, "button");
            builder.AddAttribute(60, "class", "secondary");
            builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CaptureProfileImage));
            builder.AddContent(62, "Foto aufnehmen");
            builder.CloseElement();
        }
        builder.CloseElement();
        // The shared status message is placed here, below the profile card, whichever handler
        // wrote it.
        if (!string.IsNullOrWhiteSpace(message))
        {
            builder.OpenElement(63, "div");
            builder.AddAttribute(64, "class", "profile-message");
            builder.AddContent(65, message);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(67, "div");
        builder.AddAttribute(68, "class", "settings-card");
        builder.AddMarkupContent(69, "<h2>E-Mail-Adresse ändern</h2>");
        builder.AddMarkupContent(70, "<p>Bestätige je einen Code an die bisherige und die neue Adresse.</p>");

        builder.OpenElement(71, "label");
        builder.AddContent(72, "Bisherige E-Mail-Adresse");
        builder.OpenElement(73, "input");
        builder.AddAttribute(74, "type", "email");
        builder.AddAttribute(75, "value", BindConverter.FormatValue(currentEmail));
        builder.AddAttribute(76, "onchange", EventCallback.Factory.CreateBinder(this, value => currentEmail = value, currentEmail));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(78, "label");
        builder.AddContent(79, "Neue E-Mail-Adresse");
        builder.OpenElement(80, "input");
        builder.AddAttribute(81, "type", "email");
        builder.AddAttribute(82, "value", BindConverter.FormatValue(newEmail));
        builder.AddAttribute(83, "onchange", EventCallback.Factory.CreateBinder(this, value => newEmail = value, newEmail));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(85, "label");
        builder.AddContent(86, "Passwort");
        builder.OpenElement(87, "input");
        builder.AddAttribute(88, "type", "password");
        builder.AddAttribute(89, "autocomplete", "current-password");
        builder.AddAttribute(90, "value", BindConverter.FormatValue(emailChangePassword));
        builder.AddAttribute(91, "onchange", EventCallback.Factory.CreateBinder(this, value => emailChangePassword = value, emailChangePassword));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // Without a pending request, the card offers the request button. Once emailChangeId is
        // set, it shows the two code fields and the confirm button instead.
        if (emailChangeId is null)
        {
            builder.OpenElement(92, "button");
            builder.AddAttribute(93, "class", "secondary");
            builder.AddAttribute(94, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RequestEmailChange));
            builder.AddContent(95, "Codes anfordern");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(96, "label");
            builder.AddContent(97, "Code bisherige Adresse");
            builder.OpenElement(98, "input");
            builder.AddAttribute(99, "inputmode", "numeric");
            builder.AddAttribute(100, "value", BindConverter.FormatValue(currentEmailCode));
            builder.AddAttribute(101, "onchange", EventCallback.Factory.CreateBinder(this, value => currentEmailCode = value, currentEmailCode));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(102, "label");
            builder.AddContent(103, "Code neue Adresse");
            builder.OpenElement(104, "input");
            builder.AddAttribute(105, "inputmode", "numeric");
            builder.AddAttribute(106, "value", BindConverter.FormatValue(newEmailCode));
            builder.AddAttribute(107, "onchange", EventCallback.Factory.CreateBinder(this, value => newEmailCode = value, newEmailCode));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(108, "button");
            builder.AddAttribute(109, "class", "primary");
            builder.AddAttribute(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmEmailChange));
            builder.AddContent(111, "E-Mail-Adresse bestätigen");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(113, "div");
        builder.AddAttribute(114, "class", "settings-card");
        builder.AddMarkupContent(115, "<h2>Desktop</h2>");
        // On platforms without autostart support, an explanatory paragraph replaces the checkbox.
        if (StartupLaunch.IsSupported)
        {
            builder.OpenElement(116, "label");
            builder.AddMarkupContent(117, "Beim Systemstart öffnen ");
            builder.OpenElement(118, "input");
            builder.AddAttribute(119, "type", "checkbox");
            // Not bound through a binder: the checkbox shows startupEnabled, and ToggleStartup
            // reads the raw ChangeEventArgs.
            builder.AddAttribute(120, "checked", startupEnabled);
            builder.AddAttribute(121, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleStartup));
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(122, "<p>Autostart wird auf dieser Plattform noch nicht unterstützt.</p>");
        }
        builder.CloseElement();

        builder.OpenElement(124, "div");
        builder.AddAttribute(125, "class", "settings-card");
        builder.AddMarkupContent(126, "<h2>Meine Daten</h2>");
        builder.AddMarkupContent(127, "<p>Der Export enthält die auf diesem Gerät entschlüsselten Nachrichten als unverschlüsselte JSON-Datei. Bewahre die Datei sicher auf.</p>");
        builder.OpenElement(128, "button");
        builder.AddAttribute(129, "class", "secondary");
        // Disabled while exporting, so a second export cannot start before the first finishes.
        builder.AddAttribute(130, "disabled", exporting);
        builder.AddAttribute(131, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportConversations));
        builder.AddContent(132, exporting ? "Export wird erstellt …" : "Konversationen exportieren");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(134, "div");
        builder.AddAttribute(135, "class", "settings-card");
        builder.AddMarkupContent(136, "<h2>Konto verwalten</h2>");
        builder.AddMarkupContent(137, "<p>Zur Bestätigung bitte dein Passwort eingeben. Deaktivieren sperrt alle Geräte; Löschen entfernt das Konto und löscht die lokalen Daten auf diesem Gerät.</p>");
        builder.OpenElement(138, "label");
        builder.AddMarkupContent(139, "Passwort ");
        builder.OpenElement(140, "input");
        builder.AddAttribute(141, "type", "password");
        builder.AddAttribute(142, "autocomplete", "current-password");
        builder.AddAttribute(143, "value", BindConverter.FormatValue(accountPassword));
        builder.AddAttribute(144, "onchange", EventCallback.Factory.CreateBinder(this, value => accountPassword = value, accountPassword));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(146, "div");
        builder.AddAttribute(147, "class", "profile-actions");
        builder.OpenElement(148, "button");
        builder.AddAttribute(149, "class", "secondary");
        // Both account buttons share accountBusy, so neither can be pressed while either call is
        // running.
        builder.AddAttribute(150, "disabled", accountBusy);
        builder.AddAttribute(151, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeactivateAccount));
        builder.AddContent(152, "Konto deaktivieren");
        builder.CloseElement();
        builder.OpenElement(154, "button");
        builder.AddAttribute(155, "class", "secondary");
        builder.AddAttribute(156, "disabled", accountBusy);
        builder.AddAttribute(157, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteAccount));
        builder.AddContent(158, "Konto endgültig löschen");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(160, "button");
        builder.AddAttribute(161, "class", "secondary");
        // The logout button calls the client's LogoutAsync directly, with no local handler and no
        // message.
        builder.AddAttribute(162, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Client.LogoutAsync));
        builder.AddContent(163, "Abmelden");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The display name falls back from the profile to the auth data, then to "". The phone number
    /// is not loaded, so its input starts empty. Autostart state is read before the image is
    /// loaded.
    /// </summary>
    protected override async Task OnInitializedAsync() { displayName = Client.Profile?.DisplayName ?? Client.Auth?.DisplayName ?? ""; statusText = Client.Profile?.StatusText; phoneDiscoveryEnabled = true; startupEnabled = await StartupLaunch.IsEnabledAsync(); await LoadProfileImage(); }
    /// <summary>
    /// Only a boxed true counts as enabled; any other value, including null, disables. The field is
    /// set before the service call.
    /// </summary>
    private async Task ToggleStartup(ChangeEventArgs args) { startupEnabled = args.Value is true; await StartupLaunch.SetEnabledAsync(startupEnabled); }
    /// <summary>
    /// Pick, then crop, then upload. A null from picking or cropping is passed along, and
    /// SetProfileImage stops on it.
    /// </summary>
    private async Task PickProfileImage() => await SetProfileImage(await CropProfileImage(await MediaCapture.PickPhotoAsync()));
    /// <summary>
    /// Same chain as PickProfileImage, starting from the camera instead of the file picker.
    /// </summary>
    private async Task CaptureProfileImage() => await SetProfileImage(await CropProfileImage(await MediaCapture.CapturePhotoAsync()));
    private async Task SaveProfile()
    {
        // After a successful save, the name and status are read back from Client.Profile, and the
        // phone number is cleared because it is not displayed. On failure, the typed values stay
        // and the exception text becomes the message.
        try { message = ""; await Client.UpdateProfileAsync(displayName, statusText, phoneNumber, phoneDiscoveryEnabled); displayName = Client.Profile?.DisplayName ?? displayName; statusText = Client.Profile?.StatusText; phoneNumber = null; message = "Profil gespeichert."; }
        catch (Exception ex) { message = ex.Message; }
    }
    private async Task RequestEmailChange()
    {
        // Only the password is cleared after a successful request; both addresses are kept because
        // ConfirmEmailChange sends them again.
        try { var challenge = await Client.RequestEmailChangeAsync(currentEmail, newEmail, emailChangePassword); emailChangeId = challenge.RequestId; emailChangePassword = ""; message = "Codes wurden versendet."; }
        catch (Exception ex) { message = ex.Message; }
    }
    private async Task ConfirmEmailChange()
    {
        // Does nothing unless a request id from RequestEmailChange is pending.
        if (emailChangeId is null) return;
        // Sends the stored request id with both addresses and both codes. On success it ends the
        // pending state and empties the codes; on failure everything stays, so the user can retry.
        try { await Client.ConfirmEmailChangeAsync(emailChangeId.Value, currentEmail, newEmail, currentEmailCode, newEmailCode); emailChangeId = null; currentEmailCode = newEmailCode = ""; message = "E-Mail-Adresse geändert."; }
        catch (Exception ex) { message = ex.Message; }
    }
    private async Task ExportConversations()
    {
        // The finally block resets exporting whatever the outcome, so the button is always enabled
        // again after success or an exception.
        try
        {
            exporting = true; message = "";
            var file = await Client.ExportConversationsAsync();
            // The file name carries a UTC timestamp in yyyyMMdd-HHmmss form, giving
            // buzz-konversationen-<date>-<time>.json.
            var name = $"buzz-konversationen-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}.json";
            // The exported bytes go to the JavaScript function buzzDownload.save as base64,
            // together with the file name and the JSON MIME type.
            await Js.InvokeVoidAsync("buzzDownload.save", name, "application/json", Convert.ToBase64String(file));
            message = "Export wurde erstellt. Die Datei ist unverschlüsselt.";
        }
        catch (Exception ex) { message = ex.Message; }
        finally { exporting = false; }
    }
    private async Task DeactivateAccount()
    {
        // An empty or whitespace password stops here with a prompt, and the client is never
        // called.
        if (string.IsNullOrWhiteSpace(accountPassword)) { message = "Bitte dein Passwort eingeben."; return; }
        // No message is written on success; only a failure writes the exception text.
        try { accountBusy = true; await Client.DeactivateAccountAsync(accountPassword); }
        catch (Exception ex) { message = ex.Message; }
        finally { accountPassword = ""; accountBusy = false; }
    }
    private async Task DeleteAccount()
    {
        // Same password guard as DeactivateAccount.
        if (string.IsNullOrWhiteSpace(accountPassword)) { message = "Bitte dein Passwort eingeben."; return; }
        // As with deactivation, only a failure writes a message, and the password is cleared
        // afterwards either way.
        try { accountBusy = true; await Client.DeleteAccountAsync(accountPassword); }
        catch (Exception ex) { message = ex.Message; }
        finally { accountPassword = ""; accountBusy = false; }
    }
    /// <summary>
    /// Shape of the result that the JavaScript image editor returns: file name, MIME type and
    /// base64 content.
    /// </summary>
    private sealed record CroppedImage(string Name, string Type, string Base64);

    /// <summary>
    /// Media without a preview source, or whose MIME type does not start with "image/"
    /// (case-insensitive), is returned unchanged and skips cropping.
    /// </summary>
    private async Task<CapturedMedia> CropProfileImage(CapturedMedia media)
    {
        if (media?.PreviewSource is null || !media.MimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)) return media;
        // Any exception during editing or decoding returns the original media, so the upload goes
        // ahead uncropped.
        try
        {
            // The JavaScript editor receives the preview source and the file name, and returns the
            // edited image or null.
            var result = await Js.InvokeAsync<CroppedImage>("buzzProfileImageEditor.edit", media.PreviewSource, media.FileName);
            // The original content stream is disposed as soon as the editor returns, before the
            // result is checked. A null result then yields null, which SetProfileImage treats as
            // nothing to upload.
            await media.Content.DisposeAsync();
            if (result is null) return null;
            // The base64 is decoded into a new MemoryStream, and a data URL preview is rebuilt
            // from the returned type and base64. The two middle constructor arguments are passed
            // as null.
            var bytes = Convert.FromBase64String(result.Base64);
            var stream = new MemoryStream(bytes);
            var preview = "data:" + result.Type + ";base64," + result.Base64;
            return new CapturedMedia(result.Name, result.Type, stream, null, null, preview);
        }
        catch { return media; }
    }
    private async Task SetProfileImage(CapturedMedia media)
    {
        // Null media means nothing was picked or cropping was dismissed; no message is changed.
        if (media is null) return;
        // After uploading, the image is loaded again from the client so the card shows the stored
        // picture.
        try { message = ""; await Client.SetProfileImageAsync(media); await LoadProfileImage(); message = "Profilbild gespeichert."; }
        catch (Exception ex) { message = ex.Message; }
    }
    private async Task LoadProfileImage()
    {
        // Cleared first, so the avatar falls back to the initial when the profile has no image id.
        profileImageSource = null;
        if (Client.Profile?.ProfileImageId is null) return;
        // Downloads the image, copies the stream into memory, and builds a data URL from the
        // returned type. The using block disposes the stream, and any failure leaves the source
        // null.
        try { var (stream, type) = await Client.DownloadMediaAsync(Client.Profile.ProfileImageId.Value); using (stream) { using var ms = new MemoryStream(); await stream.CopyToAsync(ms); profileImageSource = $"data:{type};base64,{Convert.ToBase64String(ms.ToArray())}"; } }
        catch { profileImageSource = null; }
    }
}
