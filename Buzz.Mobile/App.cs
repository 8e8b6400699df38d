using Microsoft.Maui.Controls;

namespace Buzz.Mobile;

/// <summary>The MAUI app: one window showing the main page.</summary>
public class App : Microsoft.Maui.Controls.Application
{
    protected override Window CreateWindow(IActivationState? activationState) => new(new MainPage()) { Title = "Buzz" };
}
