using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Maui.Controls;

namespace Buzz.Mobile;

/// <summary>The page is the web view: the host page with the app's screens at #app.</summary>
public class MainPage : ContentPage
{
    public MainPage()
    {
        var webView = new BlazorWebView { HostPage = "wwwroot/index.html" };
        webView.RootComponents.Add(new RootComponent
        {
            Selector = "#app",
            ComponentType = typeof(Buzz.SharedUI.Components.BuzzApp),
        });
        Content = webView;
    }
}
