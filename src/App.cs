using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace LockSee
{
    // The start: one indicator per user session, with its lights, settings and the two events.
    internal static class App
    {
        private const int CapsLock = 20, NumLock = 144;

        [STAThread]
        public static void Main(string[] args)
        {
            // Each event is created, or opened when the running instance already has it.
            var reveal = new EventWaitHandle(false, EventResetMode.AutoReset, AppIds.RevealEvent);
            var quit = new EventWaitHandle(false, EventResetMode.AutoReset, AppIds.QuitEvent);
            if (args.Length > 0 && string.Equals(args[0], "/quit", StringComparison.OrdinalIgnoreCase))
            {
                quit.Set();
                return;
            }
            bool first;
            using (new Mutex(true, AppIds.Mutex, out first))
            {
                if (!first) { reveal.Set(); return; }
                Run(reveal, quit);
            }
        }

        private static void Run(EventWaitHandle reveal, EventWaitHandle quit)
        {
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            var settings = Settings.Load(Settings.DefaultPath);
            var indicator = new IndicatorWindow(settings.Ratio);
            indicator.PositionChanged += r => { settings.Ratio = r; settings.Save(Settings.DefaultPath); };
            indicator.ToggleRequested += Native.PressKey;

            // The indicator never takes focus, so the locks are polled to follow keys pressed in
            // any program.
            indicator.SetStates(Native.IsKeyToggled(CapsLock), Native.IsKeyToggled(NumLock), false);
            var poll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            poll.Tick += delegate { indicator.SetStates(Native.IsKeyToggled(CapsLock), Native.IsKeyToggled(NumLock), true); };
            poll.Start();

            ThreadPool.RegisterWaitForSingleObject(reveal, delegate
            {
                app.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (indicator.IsVisible) indicator.Nudge();
                    else indicator.SetShown(true, true);
                }));
            }, null, Timeout.Infinite, false);
            ThreadPool.RegisterWaitForSingleObject(quit, delegate
            {
                app.Dispatcher.BeginInvoke(new Action(app.Shutdown));
            }, null, Timeout.Infinite, true);

            indicator.SetShown(true, true);
            if (!settings.Welcomed)
            {
                indicator.ShowWelcome();
                settings.Welcomed = true;
                settings.Save(Settings.DefaultPath);
            }
            app.Run();
        }
    }
}
