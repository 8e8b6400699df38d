// Stand-in of Plugin.Maui.Audio: the app only injects the audio manager (voice notes are recorded in
// the page), so it carries no audio.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;

namespace Plugin.Maui.Audio;

public interface IAudioRecorder
{
    bool IsRecording { get; }
}

public interface IAudioManager;

public sealed class AudioManager : IAudioManager
{
    public static IAudioManager Current { get; } = new AudioManager();
}

public static class MauiAppBuilderExtensions
{
    public static MauiAppBuilder AddAudio(this MauiAppBuilder builder)
    {
        builder.Services.AddSingleton(AudioManager.Current);
        return builder;
    }
}
