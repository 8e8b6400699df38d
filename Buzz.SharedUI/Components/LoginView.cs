/*
 * Renders a hand-built sign-in screen with four modes, selected by the private mode field:
 * sign-in, registration, a two-step password reset and e-mail verification. Each input is two-way
 * bound to a string field. Each button's handler reads those fields, awaits one call on the
 * injected client, then updates fields and mode, so the next render shows the follow-up form.
 * OnInitialized runs first and switches straight to verification when the page path contains
 * verify-email, pre-filling the address and token from the query string. Every outcome, failure or
 * confirmation, is written to the single error field, and UserFacingError turns exception messages
 * into German texts.
 */
using Buzz.SharedUI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Buzz.SharedUI.Components;

/// <summary>
/// Overrides BuildRenderTree directly instead of using markup, so the render frames below are the
/// whole UI. Event callbacks created with this as receiver make the component re-render after each
/// handler, and again once an awaited handler completes.
/// </summary>
public class LoginView : ComponentBase
{
    /// <summary>
    /// Selects which form BuildRenderTree emits. It starts at sign-in and is changed by SetMode, by
    /// OnInitialized and by the success paths of Register, VerifyEmail and ResetPassword.
    /// </summary>
    private LoginMode mode = LoginMode.SignIn;
    /// <summary>
    /// False shows the reset form's first step (request a code); true shows the code and
    /// new-password fields. It is set only after RequestPasswordReset succeeds and cleared only
    /// after ResetPassword succeeds, so switching modes keeps the second step on screen.
    /// </summary>
    private bool resetCodeRequested;
    /// <summary>
    /// Shared by the sign-in and registration password inputs, so the visible/hidden toggle carries
    /// over between those two tabs; showNewPassword is the separate toggle for the reset form.
    /// </summary>
    private bool showPassword;
    private bool showNewPassword;
    /// <summary>
    /// True while LoginAsync is awaited; it disables the sign-in button, changes its label and
    /// makes Login ignore repeated clicks.
    /// </summary>
    private bool isLoggingIn;
    /// <summary>
    /// login and password back the sign-in form. password is also bound by the registration form,
    /// so text typed in one tab appears in the other.
    /// </summary>
    private string login = "";
    private string email = "";
    private string password = "";
    private string pilotInviteCode = "";
    private string name = "";
    private string resetEmail = "";
    private string resetCode = "";
    private string newPassword = "";
    private string verifyEmail = "";
    private string verifyToken = "";
    /// <summary>
    /// Single message slot rendered under the form whenever it is not blank. It carries
    /// confirmation texts as well as failures, and every action handler clears it before calling
    /// the client.
    /// </summary>
    private string error = "";

    /// <summary>
    /// Read only in OnInitialized, to inspect the current address.
    /// </summary>
    [Inject] private NavigationManager Nav { get; set; } = null!;

    /// <summary>
    /// Every action handler awaits one method of this client and treats any thrown exception as a
    /// failure to show through error.
    /// </summary>
    [Inject] private BuzzClient Client { get; set; } = null!;

    /// <summary>
    /// Sequence numbers are literal constants that increase in source order. The diffing matches
    /// frames by them, so a new element needs numbers of its own rather than reused ones, and every
    /// OpenElement must be balanced by a CloseElement.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "login-page");
        // AddMarkupContent inserts its string as raw HTML, so it is used here only for fixed text;
        // values that come from fields, such as error, go through AddContent, which encodes them.
        builder.AddMarkupContent(2, "<div class=\"login-hero\"><img class=\"login-bee\" src=\"buzz-bee-logo.png\" alt=\"Buzz\"></div>\n    ");
        builder.AddMarkupContent(3, "<h1>Buzz</h1>\n    ");
        builder.AddMarkupContent(4, "<p>Conversations. Secured.</p>\n\n    ");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "login-tabs");
        builder.AddAttribute(7, "role", "tablist");
        builder.AddAttribute(8, "aria-label", "Anmeldung");
        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "type", "button");
        // Only the sign-in and register tabs exist, so in reset and verification modes neither tab
        // gets the active class.
        builder.AddAttribute(11, "class", mode == LoginMode.SignIn ? "active" : "");
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMode(LoginMode.SignIn)));
        builder.AddContent(13, "Anmelden");
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n        ");
        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "type", "button");
        builder.AddAttribute(17, "class", mode == LoginMode.Register ? "active" : "");
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMode(LoginMode.Register)));
        builder.AddContent(19, "Registrieren");
        builder.CloseElement();
        builder.CloseElement();

        // Only one branch of this chain renders, for sign-in, reset or registration; verification
        // is handled by the separate if further down.
        if (mode == LoginMode.SignIn)
        {
            builder.OpenElement(20, "label");
            builder.AddMarkupContent(21, "<span>E-Mail</span>\n            ");
            builder.OpenElement(22, "input");
            builder.AddAttribute(23, "type", "email");
            builder.AddAttribute(24, "inputmode", "email");
            builder.AddAttribute(25, "autocomplete", "username");
            builder.AddAttribute(26, "placeholder", "name@example.com");
            // The value attribute plus an oninput binder gives two-way binding updated on each
            // keystroke. SetUpdatesAttributeName marks value as the attribute the event changes,
            // so the renderer does not overwrite what the user is typing.
            builder.AddAttribute(27, "value", BindConverter.FormatValue(login));
            builder.AddAttribute(28, "oninput", EventCallback.Factory.CreateBinder(this, value => login = value, login));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(29, "\n        ");

            builder.OpenElement(30, "label");
            builder.AddMarkupContent(31, "<span>Passwort</span>\n            ");
            builder.OpenElement(32, "span");
            builder.AddAttribute(33, "class", "password-field");
            builder.OpenElement(34, "input");
            // Switching the input type between text and password is what reveals or hides the
            // characters; the button below flips showPassword and the next render applies it.
            builder.AddAttribute(35, "type", showPassword ? "text" : "password");
            builder.AddAttribute(36, "autocomplete", "current-password");
            builder.AddAttribute(37, "placeholder", "Passwort");
            builder.AddAttribute(38, "value", BindConverter.FormatValue(password));
            builder.AddAttribute(39, "oninput", EventCallback.Factory.CreateBinder(this, value => password = value, password));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(40, "\n                ");
            builder.OpenElement(41, "button");
            builder.AddAttribute(42, "type", "button");
            builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => showPassword = !showPassword));
            builder.AddAttribute(44, "title", showPassword ? "Passwort verbergen" : "Passwort anzeigen");
            builder.AddAttribute(45, "aria-label", showPassword ? "Passwort verbergen" : "Passwort anzeigen");
            builder.OpenElement(46, "span");
            builder.AddAttribute(47, "class", "eye-icon " + (showPassword ? "visible" : ""));
            builder.AddAttribute(48, "aria-hidden", "true");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(49, "\n        ");

            builder.OpenElement(50, "button");
            builder.AddAttribute(51, "type", "button");
            builder.AddAttribute(52, "class", "primary");
            // Login is async, and the callback re-renders once the handler yields, so the disabled
            // state and the in-progress label are shown while the request is pending.
            builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Login));
            // A false boolean attribute is left out of the DOM, so the button is enabled whenever
            // isLoggingIn is false.
            builder.AddAttribute(54, "disabled", isLoggingIn);
            builder.AddContent(55, isLoggingIn ? "Anmeldung läuft …" : "Anmelden");
            builder.CloseElement();
            builder.AddMarkupContent(56, "\n        ");
            builder.OpenElement(57, "button");
            builder.AddAttribute(58, "type", "button");
            builder.AddAttribute(59, "class", "link-button");
            // SetMode also pre-fills the reset address from what was typed into the sign-in field.
            builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMode(LoginMode.ResetPassword)));
            builder.AddContent(61, "Passwort vergessen?");
            builder.CloseElement();
        }
        else if (mode == LoginMode.ResetPassword)
        {
            builder.OpenElement(62, "label");
            builder.AddMarkupContent(63, "<span>E-Mail</span>\n            ");
            builder.OpenElement(64, "input");
            builder.AddAttribute(65, "type", "email");
            builder.AddAttribute(66, "inputmode", "email");
            builder.AddAttribute(67, "autocomplete", "email");
            builder.AddAttribute(68, "placeholder", "name@example.com");
            builder.AddAttribute(69, "value", BindConverter.FormatValue(resetEmail));
            builder.AddAttribute(70, "oninput", EventCallback.Factory.CreateBinder(this, value => resetEmail = value, resetEmail));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            // First only the request button is shown; once a code was requested, the code and
            // new-password fields replace it. The address input above stays visible in both steps
            // so it can still be corrected.
            if (!resetCodeRequested)
            {
                builder.OpenElement(71, "button");
                builder.AddAttribute(72, "type", "button");
                builder.AddAttribute(73, "class", "primary");
                builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RequestPasswordReset));
                builder.AddContent(75, "Code per E-Mail anfordern");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(76, "label");
                builder.AddMarkupContent(77, "<span>E-Mail-Code</span>\n                ");
                builder.OpenElement(78, "input");
                builder.AddAttribute(79, "inputmode", "numeric");
                builder.AddAttribute(80, "autocomplete", "one-time-code");
                // The input has no type attribute and accepts any text; inputmode only suggests a
                // numeric keyboard, and the six-digit hint is not enforced here.
                builder.AddAttribute(81, "placeholder", "6-stelliger Code");
                builder.AddAttribute(82, "value", BindConverter.FormatValue(resetCode));
                builder.AddAttribute(83, "oninput", EventCallback.Factory.CreateBinder(this, value => resetCode = value, resetCode));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(84, "\n            ");

                builder.OpenElement(85, "label");
                builder.AddMarkupContent(86, "<span>Neues Passwort</span>\n                ");
                builder.OpenElement(87, "span");
                builder.AddAttribute(88, "class", "password-field");
                builder.OpenElement(89, "input");
                builder.AddAttribute(90, "type", showNewPassword ? "text" : "password");
                builder.AddAttribute(91, "autocomplete", "new-password");
                builder.AddAttribute(92, "placeholder", "Neues Passwort");
                builder.AddAttribute(93, "value", BindConverter.FormatValue(newPassword));
                builder.AddAttribute(94, "oninput", EventCallback.Factory.CreateBinder(this, value => newPassword = value, newPassword));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.AddMarkupContent(95, "\n                    ");
                builder.OpenElement(96, "button");
                builder.AddAttribute(97, "type", "button");
                builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => showNewPassword = !showNewPassword));
                builder.AddAttribute(99, "title", showNewPassword ? "Passwort verbergen" : "Passwort anzeigen");
                builder.AddAttribute(100, "aria-label", showNewPassword ? "Passwort verbergen" : "Passwort anzeigen");
                builder.OpenElement(101, "span");
                builder.AddAttribute(102, "class", "eye-icon " + (showNewPassword ? "visible" : ""));
                builder.AddAttribute(103, "aria-hidden", "true");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(104, "\n            ");

                builder.OpenElement(105, "button");
                builder.AddAttribute(106, "type", "button");
                builder.AddAttribute(107, "class", "primary");
                builder.AddAttribute(108, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetPassword));
                builder.AddMarkupContent(109, "Passwort ändern");
                builder.CloseElement();
            }

            // Returning to sign-in leaves resetCodeRequested as it is, so reopening the reset form
            // continues at the second step.
            builder.OpenElement(110, "button");
            builder.AddAttribute(111, "type", "button");
            builder.AddAttribute(112, "class", "link-button");
            builder.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMode(LoginMode.SignIn)));
            builder.AddMarkupContent(114, "Zurück zur Anmeldung");
            builder.CloseElement();
        }
        else if (mode == LoginMode.Register)
        {
            builder.OpenElement(115, "label");
            builder.AddMarkupContent(116, "<span>Anzeigename</span>\n            ");
            builder.OpenElement(117, "input");
            builder.AddAttribute(118, "autocomplete", "name");
            builder.AddAttribute(119, "placeholder", "Dein Name");
            builder.AddAttribute(120, "value", BindConverter.FormatValue(name));
            builder.AddAttribute(121, "oninput", EventCallback.Factory.CreateBinder(this, value => name = value, name));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(122, "\n        ");

            builder.OpenElement(123, "label");
            builder.AddMarkupContent(124, "<span>E-Mail</span>\n            ");
            builder.OpenElement(125, "input");
            builder.AddAttribute(126, "type", "email");
            builder.AddAttribute(127, "inputmode", "email");
            builder.AddAttribute(128, "autocomplete", "email");
            builder.AddAttribute(129, "placeholder", "name@example.com");
            builder.AddAttribute(130, "value", BindConverter.FormatValue(email));
            builder.AddAttribute(131, "oninput", EventCallback.Factory.CreateBinder(this, value => email = value, email));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(132, "\n        ");

            builder.OpenElement(133, "label");
            builder.AddMarkupContent(134, "<span>Passwort</span>\n            ");
            builder.OpenElement(135, "span");
            builder.AddAttribute(136, "class", "password-field");
            builder.OpenElement(137, "input");
            builder.AddAttribute(138, "type", showPassword ? "text" : "password");
            builder.AddAttribute(139, "autocomplete", "new-password");
            builder.AddAttribute(140, "placeholder", "Passwort");
            builder.AddAttribute(141, "value", BindConverter.FormatValue(password));
            builder.AddAttribute(142, "oninput", EventCallback.Factory.CreateBinder(this, value => password = value, password));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(143, "\n                ");
            builder.OpenElement(144, "button");
            builder.AddAttribute(145, "type", "button");
            builder.AddAttribute(146, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => showPassword = !showPassword));
            builder.AddAttribute(147, "title", showPassword ? "Passwort verbergen" : "Passwort anzeigen");
            builder.AddAttribute(148, "aria-label", showPassword ? "Passwort verbergen" : "Passwort anzeigen");
            builder.OpenElement(149, "span");
            builder.AddAttribute(150, "class", "eye-icon " + (showPassword ? "visible" : ""));
            builder.AddAttribute(151, "aria-hidden", "true");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(152, "\n        ");

            builder.OpenElement(153, "label");
            // Sent with the registration; Register reports a 403 or Forbidden failure as a missing
            // or invalid invite code.
            builder.AddMarkupContent(154, "<span>Einladungscode <small>(für die Pilotphase erforderlich)</small></span>\n            ");
            builder.OpenElement(155, "input");
            builder.AddAttribute(156, "autocomplete", "off");
            builder.AddAttribute(157, "placeholder", "Einladungscode");
            builder.AddAttribute(158, "value", BindConverter.FormatValue(pilotInviteCode));
            builder.AddAttribute(159, "oninput", EventCallback.Factory.CreateBinder(this, value => pilotInviteCode = value, pilotInviteCode));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(160, "\n        ");

            builder.OpenElement(161, "button");
            builder.AddAttribute(162, "type", "button");
            builder.AddAttribute(163, "class", "primary");
            builder.AddAttribute(164, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Register));
            builder.AddContent(165, "Konto erstellen");
            builder.CloseElement();
        }

        // A separate if rather than another else-if; mode holds one value at a time, so at most
        // one form block is emitted. This block is reached only through OnInitialized or a
        // successful Register, since no tab or link calls SetMode with VerifyEmail.
        if (mode == LoginMode.VerifyEmail)
        {
            builder.OpenElement(166, "label");
            builder.AddMarkupContent(167, "<span>E-Mail</span>\n            ");
            builder.OpenElement(168, "input");
            builder.AddAttribute(169, "type", "email");
            builder.AddAttribute(170, "inputmode", "email");
            builder.AddAttribute(171, "autocomplete", "email");
            builder.AddAttribute(172, "placeholder", "name@example.com");
            builder.AddAttribute(173, "value", BindConverter.FormatValue(verifyEmail));
            builder.AddAttribute(174, "oninput", EventCallback.Factory.CreateBinder(this, value => verifyEmail = value, verifyEmail));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(175, "\n        ");

            builder.OpenElement(176, "label");
            // Accepts either the code from the e-mail or the token from the link; for the link
            // case OnInitialized pre-fills it from the token query parameter.
            builder.AddMarkupContent(177, "<span>E-Mail-Code oder Link-Token</span>\n            ");
            builder.OpenElement(178, "input");
            builder.AddAttribute(179, "autocomplete", "one-time-code");
            builder.AddAttribute(180, "placeholder", "Verifikationstoken");
            builder.AddAttribute(181, "value", BindConverter.FormatValue(verifyToken));
            builder.AddAttribute(182, "oninput", EventCallback.Factory.CreateBinder(this, value => verifyToken = value, verifyToken));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(183, "\n        ");

            builder.OpenElement(184, "button");
            builder.AddAttribute(185, "type", "button");
            builder.AddAttribute(186, "class", "primary");
            builder.AddAttribute(187, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, VerifyEmail));
            builder.AddContent(188, "E-Mail bestaetigen");
            builder.CloseElement();
            builder.AddMarkupContent(189, "\n        ");
            builder.OpenElement(190, "button");
            builder.AddAttribute(191, "type", "button");
            builder.AddAttribute(192, "class", "secondary");
            // Resending uses only verifyEmail and leaves the token field as it is.
            builder.AddAttribute(193, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResendEmailVerification));
            builder.AddContent(194, "Code erneut senden");
            builder.CloseElement();
            builder.AddMarkupContent(195, "\n        ");
            builder.OpenElement(196, "button");
            builder.AddAttribute(197, "type", "button");
            builder.AddAttribute(198, "class", "link-button");
            builder.AddAttribute(199, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMode(LoginMode.SignIn)));
            builder.AddContent(200, "Zur Anmeldung");
            builder.CloseElement();
        }

        // Blank or whitespace-only messages render nothing, which is why the handlers reset error
        // to an empty string.
        if (!string.IsNullOrWhiteSpace(error))
        {
            builder.OpenElement(201, "div");
            builder.AddAttribute(202, "class", "error");
            builder.AddContent(203, error);
            builder.CloseElement();
        }

        // Closes the section opened at the start of the method, so the heading, tabs, active form
        // and message all sit inside it.
        builder.CloseElement();
    }

    /// <summary>
    /// Runs once before the first render. The path check is a case-insensitive substring test, so
    /// any path containing verify-email switches to verification even without a query string; the
    /// fields then simply stay empty.
    /// </summary>
    protected override void OnInitialized()
    {
        var uri = new Uri(Nav.Uri);
        if (!uri.AbsolutePath.Contains("verify-email", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Uri.Query holds the leading question mark or is empty. ParseQuery handles both and
        // returns an empty dictionary for the latter, and its keys are case-insensitive, so Email=
        // also matches.
        var query = ParseQuery(uri.Query);
        if (query.TryGetValue("email", out var queryEmail))
        {
            verifyEmail = queryEmail;
        }

        if (query.TryGetValue("token", out var queryToken))
        {
            verifyToken = queryToken;
        }

        mode = LoginMode.VerifyEmail;
    }

    private void SetMode(LoginMode nextMode)
    {
        mode = nextMode;
        error = "";
        if (nextMode == LoginMode.ResetPassword && string.IsNullOrWhiteSpace(resetEmail))
        {
            resetEmail = login.Contains('@', StringComparison.Ordinal) ? login : email;
        }
    }

    /// <summary>
    /// The flag check blocks a second request while one is pending, and the finally block clears
    /// the flag on success and failure alike so the button is enabled again. Nothing after a
    /// successful LoginAsync changes state here, so the form stays as it was apart from the cleared
    /// message.
    /// </summary>
    private async Task Login()
    {
        if (isLoggingIn)
        {
            return;
        }
        isLoggingIn = true;
        try
        {
            error = "";
            await Client.LoginAsync(login, password);
        }
        catch (Exception ex)
        {
            error = UserFacingError(ex);
        }
        finally
        {
            isLoggingIn = false;
        }
    }

    /// <summary>
    /// Validation runs before the client is called. Length counts UTF-16 code units, so abcd1234
    /// (8) passes, while abc1234 (7) shows the length message and sends no request. On success the
    /// registration address is copied into the verification form, any old token is cleared, and the
    /// mode switches to verification with a neutral confirmation text.
    /// </summary>
    private async Task Register()
    {
        try
        {
            error = "";
            if (password.Length < 8)
            {
                error = "Passwort muss mindestens 8 Zeichen lang sein.";
                return;
            }
            await Client.RegisterAsync(name, email, password, pilotInviteCode);
            verifyEmail = email;
            verifyToken = "";
            mode = LoginMode.VerifyEmail;
            error = "Wenn die E-Mail-Adresse registriert werden kann, wurde eine Verifikation gesendet.";
        }
        catch (Exception ex)
        {
            // Checked before UserFacingError, which would map the same Forbidden or 403 text to
            // the device-approval message; during registration it is reported as an invite-code
            // problem instead. The test is a substring match on the exception message, so any
            // message containing 403 takes this branch.
            error = ex.Message.Contains("Forbidden", StringComparison.OrdinalIgnoreCase) ||
                ex.Message.Contains("403", StringComparison.OrdinalIgnoreCase)
                ? "Die Pilotphase ist nur mit einem gültigen Einladungscode zugänglich."
                : UserFacingError(ex);
        }
    }

    /// <summary>
    /// On success the verified address becomes the sign-in login and the mode returns to sign-in
    /// with a confirmation in error. On failure the mode stays, so the user can correct the token
    /// or resend.
    /// </summary>
    private async Task VerifyEmail()
    {
        try
        {
            error = "";
            await Client.VerifyEmailAsync(verifyEmail, verifyToken);
            login = verifyEmail;
            verifyToken = "";
            mode = LoginMode.SignIn;
            error = "E-Mail bestaetigt. Du kannst dich jetzt anmelden.";
        }
        catch (Exception ex)
        {
            error = UserFacingError(ex);
        }
    }

    /// <summary>
    /// The neutrally worded confirmation is shown whenever the call returns without throwing, and
    /// the mode does not change.
    /// </summary>
    private async Task ResendEmailVerification()
    {
        try
        {
            error = "";
            await Client.ResendEmailVerificationAsync(verifyEmail);
            error = "Wenn die E-Mail-Adresse verifiziert werden kann, wurde eine neue Verifikation gesendet.";
        }
        catch (Exception ex)
        {
            error = UserFacingError(ex);
        }
    }

    /// <summary>
    /// resetCodeRequested is set only after the call returns normally, so a failure keeps the first
    /// step on screen together with the mapped message.
    /// </summary>
    private async Task RequestPasswordReset()
    {
        try
        {
            error = "";
            await Client.RequestPasswordResetAsync(resetEmail);
            resetCodeRequested = true;
            error = "Wenn die E-Mail registriert ist, wurde ein Code gesendet.";
        }
        catch (Exception ex)
        {
            error = UserFacingError(ex);
        }
    }

    /// <summary>
    /// Applies the same 8-character minimum as Register, here to newPassword. On success the
    /// address and new password are copied into the sign-in fields so the user can sign in at once.
    /// The code and new password are cleared and resetCodeRequested is reset, so a later reset
    /// starts at the first step again.
    /// </summary>
    private async Task ResetPassword()
    {
        try
        {
            error = "";
            if (newPassword.Length < 8)
            {
                error = "Passwort muss mindestens 8 Zeichen lang sein.";
                return;
            }
            await Client.ResetPasswordAsync(resetEmail, resetCode, newPassword);
            login = resetEmail;
            password = newPassword;
            resetCode = "";
            newPassword = "";
            resetCodeRequested = false;
            mode = LoginMode.SignIn;
            error = "Passwort geändert. Du kannst dich jetzt anmelden.";
        }
        catch (Exception ex)
        {
            error = UserFacingError(ex);
        }
    }

    /// <summary>
    /// Maps an exception to a German message by case-insensitive substring tests on its Message,
    /// checked in order, with the first match winning. For example, a message containing 401
    /// (Unauthorized) returns the credentials text before any later rule is tried. A message that
    /// matches no rule is passed through unchanged, and a blank one gets a generic text.
    /// </summary>
    private static string UserFacingError(Exception ex)
    {
        var message = ex.Message;
        if (message.Contains("Unauthorized", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("401", StringComparison.OrdinalIgnoreCase))
        {
            return "Anmeldung fehlgeschlagen. Bitte E-Mail und Passwort prüfen.";
        }
        if (message.Contains("Forbidden", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("403", StringComparison.OrdinalIgnoreCase))
        {
            return "Anmeldung blockiert. Dieses Gerät ist für den Account noch nicht freigegeben.";
        }
        // Both the literal text and the type-name fragment are tested, so the rule matches
        // whichever of the two the message contains.
        if (message.Contains("Operation is not supported on this platform", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("PlatformNotSupported", StringComparison.OrdinalIgnoreCase))
        {
            return "Diese Browserfunktion wird hier nicht unterstützt. Bitte Seite neu laden und erneut anmelden.";
        }
        // Either fragment alone triggers the connection message, so any message mentioning
        // TypeError is reported as an unreachable server.
        if (message.Contains("Failed to fetch", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("TypeError", StringComparison.OrdinalIgnoreCase))
        {
            return "Die Buzz-CloudAPI ist nicht erreichbar. Bitte Verbindung und Zertifikat prüfen.";
        }
        if (message.Contains("SqlException", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("Ungültiger Spaltenname", StringComparison.OrdinalIgnoreCase))
        {
            return "Die lokale Buzz-Datenbank passt nicht zum aktuellen Serverstand. Bitte Migrationen prüfen.";
        }
        return string.IsNullOrWhiteSpace(message) ? "Die Aktion konnte nicht abgeschlossen werden." : message;
    }

    /// <summary>
    /// Splits the raw query on ampersands, skipping empty segments, then splits each segment at its
    /// first equals sign only, so token=ab=c yields the value ab=c. Segments without an equals sign
    /// are ignored, a repeated key keeps its last value, and lookups ignore case.
    /// </summary>
    private static Dictionary<string, string> ParseQuery(string query)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            if (parts.Length == 2)
            {
                result[Uri.UnescapeDataString(parts[0])] = Uri.UnescapeDataString(parts[1].Replace('+', ' '));
            }
        }
        return result;
    }

    /// <summary>
    /// SetMode is only ever called with the first three values. VerifyEmail is entered from
    /// OnInitialized or after a successful registration.
    /// </summary>
    private enum LoginMode
    {
        SignIn,
        Register,
        ResetPassword,
        VerifyEmail
    }
}
