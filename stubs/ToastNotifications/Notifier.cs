// Stand-in for ToastNotifications.Notifier (ToastNotifications package), which NuGet does not serve here.
// The configuration action is kept and run at the first message, so constructing a Notifier
// touches no WPF type (the project's tests run under Mono, which has no WPF).
using System;
using ToastNotifications.Core;

namespace ToastNotifications
{
    public class Notifier
    {
        private readonly Action<NotifierConfiguration> configure;
        private readonly object sync = new object();
        private NotifierConfiguration configuration;

        public Notifier(Action<NotifierConfiguration> configureAction)
        {
            configure = configureAction;
        }

        internal void Show(string message, MessageKind kind)
        {
            NotifierConfiguration cfg;
            lock (sync)
            {
                if (configuration == null)
                {
                    configuration = NotifierConfiguration.Create(configure);
                }
                cfg = configuration;
            }
            cfg.Show(message, kind);
        }
    }
}
