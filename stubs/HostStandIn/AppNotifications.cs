// Stand-in of the Windows App SDK app notifications: there is no notification centre here, so a
// shown notification is written to the console.
namespace Microsoft.Windows.AppNotifications
{
    public sealed class AppNotification
    {
        internal AppNotification(IReadOnlyList<string> texts) => Texts = texts;

        internal IReadOnlyList<string> Texts { get; }
    }

    public sealed class AppNotificationManager
    {
        public static AppNotificationManager Default { get; } = new();

        public void Show(AppNotification notification) =>
            Console.WriteLine($"NOTIFICATION {string.Join(": ", notification.Texts)}");
    }
}

namespace Microsoft.Windows.AppNotifications.Builder
{
    public sealed class AppNotificationBuilder
    {
        private readonly List<string> texts = [];

        public AppNotificationBuilder AddText(string text)
        {
            texts.Add(text);
            return this;
        }

        public AppNotification BuildNotification() => new(texts.ToArray());
    }
}
