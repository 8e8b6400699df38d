/*
 * Renders a theme settings panel by hand through the render tree builder: a header with a close
 * button, three mode buttons, four color pickers for the dark-mode colors and accent, a live
 * preview, and save and reset buttons. Every edit builds a new copy of the draft record with a
 * `with` expression and hands it straight to ThemeService.SaveAsync, so changes take effect as
 * they are made, not only on Save. The draft starts as ThemeService.Default and is replaced by
 * Theme.Current once the component initializes. Rendering reads the draft for the active mode, the
 * input values and the preview style.
 */
using Buzz.Contracts;
using Buzz.SharedUI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Buzz.SharedUI.Components;

public class ThemeSettingsPanel : ComponentBase
{
    [Inject] private ThemeService Theme { get; set; } = null!;
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>
    /// Holds the default only until OnInitialized runs, when the injected service is available.
    /// Every handler replaces the whole record instead of changing it in place.
    /// </summary>
    private ThemeSettings draft = ThemeService.Default;

    protected override void OnInitialized() => draft = Theme.Current;

    /// <summary>
    /// Sequence numbers are fixed literals so that frames can be matched between renders. Gaps such
    /// as 9 or 18 are unused, and the numbers only need to stay stable and increase within each
    /// block.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "section");
        b.AddAttribute(1, "class", "theme-page");

        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "page-head");
        b.AddMarkupContent(4, "<div><h1>Darstellung</h1><p>Light Mode und dein eigener Dark Mode</p></div>");
        b.OpenElement(5, "button");
        b.AddAttribute(6, "class", "icon-button dark");
        // Wraps the parent's OnClose callback so the close button raises it with this component as
        // the receiver.
        b.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        b.AddContent(8, "×");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(10, "div");
        b.AddAttribute(11, "class", "settings-card");
        b.AddMarkupContent(12, "<h2>Modus</h2>");
        b.OpenElement(13, "div");
        b.AddAttribute(14, "class", "mode-grid");
        ModeButton(b, 15, ThemeMode.Light, "☀", "Hell");
        ModeButton(b, 16, ThemeMode.Dark, "●", "Dunkel");
        ModeButton(b, 17, ThemeMode.System, "◐", "System");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(20, "div");
        b.AddAttribute(21, "class", "settings-card");
        b.AddMarkupContent(22, "<h2>Dein Dark Mode</h2>");
        // Each color input shows the current draft value and saves on every oninput event, so
        // dragging a picker calls SaveAsync repeatedly.
        ColorInput(b, 23, "Hintergrund ", draft.DarkBackground, Background);
        ColorInput(b, 24, "Flächen ", draft.DarkSurface, Surface);
        ColorInput(b, 25, "Erhöhte Flächen ", draft.DarkElevated, Elevated);
        ColorInput(b, 26, "Buzz Akzent ", draft.Accent, Accent);

        b.OpenElement(30, "div");
        b.AddAttribute(31, "class", "theme-preview");
        // Sets CSS custom properties from the draft, so the preview's colors follow each picker
        // change after re-render.
        b.AddAttribute(32, "style", PreviewStyle);
        b.AddMarkupContent(33, "<div class=\"preview-top\">Buzz</div>");
        b.AddMarkupContent(34, "<div class=\"preview-bubble\">Na, alles gut?</div>");
        b.AddMarkupContent(35, "<div class=\"preview-bubble right\">Ja. Buzz läuft.</div>");
        b.CloseElement();

        b.OpenElement(40, "button");
        b.AddAttribute(41, "class", "primary");
        // Save only re-sends the current draft, since every other handler has already saved its
        // own change.
        b.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        b.AddContent(43, "Speichern");
        b.CloseElement();

        b.OpenElement(44, "button");
        b.AddAttribute(45, "class", "secondary");
        b.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reset));
        b.AddContent(47, "Zurücksetzen");
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
    }

    private void ModeButton(RenderTreeBuilder b, int sequence, ThemeMode mode, string icon, string label)
    {
        // The region gives this helper its own sequence space, so its inner numbers 0 to 5 don't
        // clash with the outer ones. Each of the three calls is matched by its outer sequence: 15,
        // 16 or 17.
        b.OpenRegion(sequence);
        b.OpenElement(0, "button");
        b.AddAttribute(1, "class", ModeClass(mode));
        // The lambda captures this call's mode, so each button sets its own mode. For example, the
        // System button sets draft.Mode to ThemeMode.System and saves.
        b.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMode(mode)));
        b.AddContent(3, icon);
        b.OpenElement(4, "span");
        b.AddContent(5, label);
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    private void ColorInput(RenderTreeBuilder b, int sequence, string label, string value, Func<ChangeEventArgs, Task> onInput)
    {
        b.OpenRegion(sequence);
        b.OpenElement(0, "label");
        b.AddContent(1, label);
        b.OpenElement(2, "input");
        b.AddAttribute(3, "type", "color");
        b.AddAttribute(4, "value", value);
        b.AddAttribute(5, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, onInput));
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Only the button matching draft.Mode gets the active class. For example, with Dark selected
    /// only the Dunkel button gets "mode active".
    /// </summary>
    private string ModeClass(ThemeMode mode) => draft.Mode == mode ? "mode active" : "mode";
    private async Task SetMode(ThemeMode mode) { draft = draft with {Mode=mode}; await Theme.SaveAsync(draft); }
    /// <summary>
    /// A null event value keeps the previous color instead of writing null into the draft.
    /// </summary>
    private async Task Background(ChangeEventArgs e) { draft = draft with {DarkBackground=e.Value?.ToString() ?? draft.DarkBackground}; await Theme.SaveAsync(draft); }
    private async Task Surface(ChangeEventArgs e) { draft = draft with {DarkSurface=e.Value?.ToString() ?? draft.DarkSurface}; await Theme.SaveAsync(draft); }
    private async Task Elevated(ChangeEventArgs e) { draft = draft with {DarkElevated=e.Value?.ToString() ?? draft.DarkElevated}; await Theme.SaveAsync(draft); }
    private async Task Accent(ChangeEventArgs e) { draft = draft with {Accent=e.Value?.ToString() ?? draft.Accent}; await Theme.SaveAsync(draft); }
    private string PreviewStyle => $"--p-bg:{draft.DarkBackground};--p-surface:{draft.DarkSurface};--p-up:{draft.DarkElevated};--p-accent:{draft.Accent};";
    private Task Save() => Theme.SaveAsync(draft);
    /// <summary>
    /// Discards every edit, including the mode, and saves the defaults at once.
    /// </summary>
    private async Task Reset() { draft = ThemeService.Default; await Theme.SaveAsync(draft); }
}
