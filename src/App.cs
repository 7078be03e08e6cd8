/*
 * Keeps a single indicator running per session by means of a named mutex and two named auto-reset
 * events. A "/quit" argument signals the quit event and exits, and a later launch signals the
 * reveal event and exits. The first instance builds the indicator from saved settings and hooks
 * its position, toggle and menu events. It polls the lock states on a timer and turns event
 * signals into work on the dispatcher thread. The menu opens cards for About and for a quit
 * confirmation.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace LockSee
{
    // The start: one indicator per user session, with its lights, settings and the two events.
    internal static class App
    {
        /// <summary>
        /// Virtual-key codes, passed to Native.IsKeyToggled.
        /// </summary>
        private const int CapsLock = 20, NumLock = 144;

        [STAThread]
        public static void Main(string[] args)
        {
            // Each event is created, or opened when the running instance already has it.
            var reveal = new EventWaitHandle(false, EventResetMode.AutoReset, AppIds.RevealEvent);
            var quit = new EventWaitHandle(false, EventResetMode.AutoReset, AppIds.QuitEvent);
            // This process signals the running instance and exits without taking the mutex or
            // building any window.
            if (args.Length > 0 && string.Equals(args[0], "/quit", StringComparison.OrdinalIgnoreCase))
            {
                quit.Set();
                return;
            }
            bool first;
            // first is true only for the process that created the mutex, and the using holds it
            // until Run returns.
            using (new Mutex(true, AppIds.Mutex, out first))
            {
                // A second launch shows the running indicator instead of starting another one.
                if (!first) { reveal.Set(); return; }
                Run(reveal, quit);
            }
        }

        private static void Run(EventWaitHandle reveal, EventWaitHandle quit)
        {
            // Explicit shutdown means closing a card or hiding the indicator never ends the
            // program; only app.Shutdown does.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            var settings = Settings.Load(Settings.DefaultPath);
            var indicator = new IndicatorWindow(settings.Ratio);
            // Each move of the capsule saves the new ratio to the file straight away.
            indicator.PositionChanged += r => { settings.Ratio = r; settings.Save(Settings.DefaultPath); };
            indicator.ToggleRequested += Native.PressKey;
            indicator.MenuRequested += delegate { ShowMenu(app, indicator); };

            // The indicator never takes focus, so the locks are polled to follow keys pressed in
            // any program.
            indicator.SetStates(Native.IsKeyToggled(CapsLock), Native.IsKeyToggled(NumLock), false);
            // The first read passes false so the lights start without animation, and each tick
            // passes true.
            var poll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            poll.Tick += delegate { indicator.SetStates(Native.IsKeyToggled(CapsLock), Native.IsKeyToggled(NumLock), true); };
            poll.Start();

            // With executeOnlyOnce false the wait re-arms, so every later launch is handled. The
            // callback runs on a pool thread, so window work goes through the dispatcher.
            ThreadPool.RegisterWaitForSingleObject(reveal, delegate
            {
                // A visible capsule is nudged, and a hidden one is shown again with animation.
                app.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (indicator.IsVisible) indicator.Nudge();
                    else indicator.SetShown(true, true);
                }));
            }, null, Timeout.Infinite, false);
            // With executeOnlyOnce true, one signal is enough, since shutdown happens only once.
            ThreadPool.RegisterWaitForSingleObject(quit, delegate
            {
                app.Dispatcher.BeginInvoke(new Action(app.Shutdown));
            }, null, Timeout.Infinite, true);

            indicator.SetShown(true, true);
            // The welcome is shown once, because the flag is saved right after it appears.
            if (!settings.Welcomed)
            {
                indicator.ShowWelcome();
                settings.Welcomed = true;
                settings.Save(Settings.DefaultPath);
            }
            // Blocks until Shutdown; after that the using in Main releases the mutex.
            app.Run();
        }

        private static void ShowMenu(Application app, IndicatorWindow indicator)
        {
            // A new menu is built on each request and placed to the left of the indicator's
            // anchor.
            var menu = new ContextMenu { PlacementTarget = indicator.Anchor, Placement = PlacementMode.Left };
            AddItem(menu, "Reset position", indicator.ResetPosition);
            // Starting LockSee again brings a hidden capsule back through the reveal event.
            AddItem(menu, "Hide", () => indicator.SetShown(false, true));
            AddItem(menu, "About LockSee", ShowAbout);
            AddItem(menu, "Quit LockSee", () => AskQuit(app));
            menu.IsOpen = true;
        }

        private static void AddItem(ContextMenu menu, string header, Action action)
        {
            var item = new MenuItem { Header = header };
            item.Click += delegate { action(); };
            menu.Items.Add(item);
        }

        private static void ShowAbout()
        {
            var card = new CardWindow("About LockSee", false) { CloseOnDeactivate = true };
            card.SetText("LockSee", "Version " + typeof(App).Assembly.GetName().Version,
                "Shows whether Caps Lock and Num Lock are on, at the right edge of the screen.", null);
            card.AddButtons(null, "OK", false);
            card.Show();
        }

        // Only the Quit button ends the program; Cancel, Enter and Escape leave it running.
        private static void AskQuit(Application app)
        {
            var card = new CardWindow("Quit LockSee", true);
            card.SetText("Quit LockSee?", null, "The lights leave the screen until LockSee is started again.", null);
            card.AddButtons("Cancel", "Quit", true);
            // The check runs once the card has closed, and the program shuts down only when
            // Confirmed is true.
            card.Closed += delegate { if (card.Confirmed) app.Shutdown(); };
            card.Show();
        }
    }
}
