namespace WinRT.Buzz_MobileVtableClasses;

/// <summary>The WinRT details of the WinUI App: it exposes no interfaces beyond its base.</summary>
internal sealed class Buzz_Mobile_WinUI_AppWinRTTypeDetails;
