// Stand-in of the CsWinRT runtime members the WinUI entry point uses; there is no WinRT here, so
// they do nothing.
namespace WinRT;

public static class ComWrappersSupport
{
    public static void InitializeComWrappers()
    {
    }
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class WinRTRuntimeClassNameAttribute(string runtimeClassName) : Attribute
{
    public string RuntimeClassName { get; } = runtimeClassName;
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class WinRTExposedTypeAttribute(Type winrtExposedTypeDetails) : Attribute
{
    public Type WinRTExposedTypeDetails { get; } = winrtExposedTypeDetails;
}
