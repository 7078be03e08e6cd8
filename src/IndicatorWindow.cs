/*
 * Hosts a capsule with two key views and one text bubble, and turns pointer input into
 * ToggleRequested, PositionChanged and MenuRequested events instead of acting on the locks itself.
 * A left press starts a gesture that a 12 ms timer polls in screen pixels. The gesture either
 * moves the window as a drag or, if released over the same key, raises a toggle. Vertical
 * placement is kept as a ratio of the work area. PlaceAt turns that ratio into a pixel top once
 * the window handle exists, and a finished drag turns the window position back into a ratio.
 * Hover, the welcome text and state changes all share the single bubble, and the bubbleShown and
 * welcomeShowing flags keep them from clashing.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace LockSee
{
    /// <summary>
    /// The LockSee status indicator: a small capsule docked to the right edge of the
    /// screen with Caps Lock (top) and Num Lock (bottom). It slides in from the edge
    /// when shown, hovering a key shows a bubble to its left, a single click toggles
    /// that lock, a click-drag moves the capsule up or down, and a right-click opens the menu.
    /// </summary>
    internal sealed class IndicatorWindow : Window
    {
        /// <summary>
        /// Sizes are in DIPs. The window is CapW + BubbleRoom = 280 wide, so the bubble has room
        /// left of the capsule. It is CapH + 2 * Shadow = 116 tall, leaving 22 above and below the
        /// capsule so its drop shadow draws inside the transparent window.
        /// </summary>
        private const double CapW = 40, CapH = 72, Shadow = 22, BubbleRoom = 240, BubbleGap = 10;
        /// <summary>
        /// This value is in DIPs and is scaled to pixels in OnGestureTick. Horizontal movement must
        /// exceed three times this value before it counts as a drag.
        /// </summary>
        private const double DragThreshold = 4;

        public event Action<int> ToggleRequested;     // vk: 20 Caps, 144 Num
        public event Action MenuRequested;
        public event Action<double> PositionChanged;  // dragged to a new position (0..1)

        private readonly Grid root = new Grid();
        private readonly Border capsule = new Border();
        private readonly TranslateTransform shift = new TranslateTransform();
        private readonly KeyView caps, num;
        private readonly Border bubble = new Border();
        private readonly TextBlock bubbleText = new TextBlock();
        private readonly TranslateTransform bubbleShift = new TranslateTransform();
        private readonly DispatcherTimer hoverTimer = new DispatcherTimer();
        private readonly DispatcherTimer welcomeTimer = new DispatcherTimer();
        /// <summary>
        /// Input priority lets gesture ticks run ahead of lower-priority dispatcher work while the
        /// pointer is held.
        /// </summary>
        private readonly DispatcherTimer gestureTimer = new DispatcherTimer(DispatcherPriority.Input);

        private IntPtr hwnd;
        /// <summary>
        /// Window centre as a fraction of work-area height, where 0 is the top and 1 the bottom. It
        /// changes only when a drag ends or ResetPosition runs.
        /// </summary>
        private double ratio;
        /// <summary>
        /// hoverKey is the key under the pointer. pressKey is the key pressed in the current
        /// gesture, and it is cleared once the gesture turns into a drag or ends.
        /// </summary>
        private KeyView hoverKey, pressKey;
        /// <summary>
        /// gesture is true from a left press until FinishGesture runs. dragging becomes true once
        /// the movement threshold is crossed.
        /// </summary>
        private bool gesture, dragging, bubbleShown, welcomeShowing;
        /// <summary>
        /// wantShown is the last visibility SetShown asked for. everShown limits the key wake
        /// animation to the first show.
        /// </summary>
        private bool wantShown, everShown;
        /// <summary>
        /// Incremented on every SetShown call, so a fade-out completion can tell that a newer
        /// request has replaced it.
        /// </summary>
        private int visVersion;
        /// <summary>
        /// The window top in pixels and the screen cursor, both captured at the press. A drag
        /// places the window at the press-time top plus the total cursor delta, not by adding up
        /// each step.
        /// </summary>
        private int dragTopPx;
        private Native.POINT dragCursor;

        public IndicatorWindow(double positionRatio)
        {
            ratio = positionRatio;
            Title = "LockSee";
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            ShowActivated = false;
            Topmost = true;
            Focusable = false;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Width = CapW + BubbleRoom;
            Height = CapH + 2 * Shadow;
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

            // A first placement in DIPs. OnSourceInitialized replaces it with a pixel-exact
            // PlaceAt once the handle exists.
            Rect wa = SystemParameters.WorkArea;  // DIPs
            Left = wa.Right - Width;
            Top = wa.Top + wa.Height / 2 - Height / 2;

            // 20 and 144 are the Win32 virtual-key codes for Caps Lock and Num Lock, and they are
            // passed back through ToggleRequested.
            caps = new KeyView(20, "Caps Lock", CapsGlyph(), 14.0);
            num = new KeyView(144, "Num Lock", DigitGlyph(), 11.5);

            // In high-contrast mode the borders get a much stronger alpha so the capsule and
            // bubble outlines stay visible.
            bool hc = SystemParameters.HighContrast;

            // --- Capsule (right-anchored, vertically centred) ---
            capsule.Width = CapW;
            capsule.Height = CapH;
            capsule.HorizontalAlignment = HorizontalAlignment.Right;
            capsule.VerticalAlignment = VerticalAlignment.Center;
            capsule.CornerRadius = new CornerRadius(20, 0, 0, 20);
            capsule.Background = new SolidColorBrush(Color.FromArgb(0xF2, 0x1D, 0x1D, 0x1F));
            capsule.BorderBrush = new SolidColorBrush(
                Color.FromArgb((byte)(hc ? 0xB0 : 0x3A), 0xFF, 0xFF, 0xFF));
            capsule.BorderThickness = new Thickness(1, 1, 0, 1);
            capsule.RenderTransform = shift;       // slide via RenderTransform; pointer-exact
            capsule.Effect = new DropShadowEffect
            {
                Color = Colors.Black,
                BlurRadius = 18,
                ShadowDepth = 3,
                Direction = 270,
                Opacity = 0.42
            };
            AutomationProperties.SetName(capsule, "LockSee");
            var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center,
                                         VerticalAlignment = VerticalAlignment.Center };
            caps.Root.Margin = new Thickness(0, 0, 0, 4);
            stack.Children.Add(caps.Root);
            stack.Children.Add(num.Root);
            capsule.Child = stack;

            // --- Bubble (sits left of the capsule) ---
            bubble.HorizontalAlignment = HorizontalAlignment.Right;
            bubble.VerticalAlignment = VerticalAlignment.Top;
            bubble.CornerRadius = new CornerRadius(BubbleGap);    // pill
            bubble.Background = new SolidColorBrush(Color.FromArgb(0xF2, 0x1D, 0x1D, 0x1F));
            bubble.BorderBrush = new SolidColorBrush(
                Color.FromArgb((byte)(hc ? 0xB0 : 0x30), 0xFF, 0xFF, 0xFF));
            bubble.BorderThickness = new Thickness(1);
            bubble.Padding = new Thickness(BubbleGap, 4, BubbleGap, 5);
            // The bubble starts fully transparent. OpenBubble fades it in, and HideBubble only
            // fades it out, so it stays in the tree.
            bubble.Opacity = 0;
            bubble.IsHitTestVisible = false;
            bubble.RenderTransform = bubbleShift;
            bubble.Effect = new DropShadowEffect
            {
                BlurRadius = 12, ShadowDepth = 2, Direction = 270, Opacity = 0.35
            };
            bubbleText.FontFamily = new FontFamily("Segoe UI");
            bubbleText.FontSize = 12;
            bubbleText.Foreground = new SolidColorBrush(Color.FromArgb(0xF5, 0xFF, 0xFF, 0xFF));
            bubble.Child = bubbleText;

            // The bubble is added before the capsule, so the capsule draws on top of it where they
            // meet.
            root.Children.Add(bubble);
            root.Children.Add(capsule);
            Content = root;

            // After 450 ms over a key the bubble appears. The tick checks again because a press or
            // drag may have started during the wait.
            hoverTimer.Interval = TimeSpan.FromMilliseconds(450);
            hoverTimer.Tick += delegate
            {
                hoverTimer.Stop();
                if (hoverKey != null && pressKey == null && !dragging)
                    ShowKeyBubble(hoverKey);
            };
            // The interval is set by ShowWelcome. The bubble closes only if the welcome is still
            // showing, because a press clears welcomeShowing and hides the bubble itself.
            welcomeTimer.Tick += delegate
            {
                welcomeTimer.Stop();
                if (welcomeShowing) { welcomeShowing = false; HideBubble(); }
            };

            capsule.MouseMove += OnMouseMove;
            // During a gesture the capsule holds mouse capture, so leaving it does not clear the
            // hover.
            capsule.MouseLeave += delegate { if (!gesture) SetHover(null); };
            capsule.MouseLeftButtonDown += OnMouseDown;
            capsule.MouseLeftButtonUp += OnMouseUp;
            gestureTimer.Interval = TimeSpan.FromMilliseconds(12);
            gestureTimer.Tick += OnGestureTick;
            // Marking the right-click handled and hiding the bubble first means the menu opens
            // without a bubble beside it.
            capsule.MouseRightButtonUp += delegate (object s, MouseButtonEventArgs e)
            {
                e.Handled = true;
                HideBubble();
                if (MenuRequested != null) MenuRequested();
            };

            // The window handle exists only after SourceInitialized, and every Win32 call here
            // needs it.
            SourceInitialized += OnSourceInitialized;
        }

        public FrameworkElement Anchor { get { return capsule; } }
        public IntPtr Handle { get { return hwnd; } }

        public void SetStates(bool capsOn, bool numOn, bool animate)
        {
            Apply(caps, capsOn, animate);
            Apply(num, numOn, animate);
        }

        /// <summary>
        /// The first assignment, when State is still null, renders without animation or pop, so the
        /// start-up state appears without a flourish. Setting the same value again returns early.
        /// For example, a null-to-true change on Caps renders plainly, and a later true-to-false
        /// change with animate set renders animated and pops.
        /// </summary>
        private void Apply(KeyView k, bool on, bool animate)
        {
            bool had = k.State.HasValue;
            if (had && k.State.Value == on) return;
            k.State = on;
            k.Render(animate && had);
            if (animate && had) k.Pop();
            // A state change under the pointer refreshes the bubble in place.
            if (bubbleShown && !welcomeShowing && hoverKey == k)
                ShowKeyBubble(k);
        }

        // ------- presence -------

        public void SetShown(bool show, bool animate)
        {
            // The call skips only when both the request and the actual visibility already match. A
            // show that arrives while a hide is still fading continues and reverses the fade.
            if (show == wantShown && show == IsVisible) return;
            wantShown = show;
            int version = ++visVersion;
            bool anim = animate && Anim.Enabled;
            const double off = 48;   // fully past the right edge

            if (show)
            {
                // Before Show, the capsule is offset 48 DIP to the right and the content made
                // transparent, so the first frame does not flash in place. PlaceAt runs after Show
                // because the handle exists only from then on.
                if (!IsVisible)
                {
                    shift.X = anim ? off : 0;
                    root.Opacity = anim ? 0 : 1;
                    Show();
                    PlaceAt(ratio);
                    Native.KeepTopmost(hwnd);
                }
                // When the window is already visible, for example mid-hide, these animations head
                // back to 0 offset and full opacity from wherever they are.
                Anim.Double(shift, TranslateTransform.XProperty, 0, anim ? 560 : 0,
                            new QuinticEase { EasingMode = EasingMode.EaseOut });
                Anim.Double(root, OpacityProperty, 1, anim ? 220 : 0);
                // The two keys wake 380 ms and 470 ms in, so they light in sequence after the
                // slide has mostly finished.
                if (!everShown)
                {
                    everShown = true;
                    caps.Wake(anim ? 380 : 0);
                    num.Wake(anim ? 470 : 0);
                }
            }
            else
            {
                HideBubble();
                SetHover(null);
                // Hide runs only if no later SetShown has happened and hiding is still wanted. A
                // show called during the 260 ms fade therefore keeps the window up.
                EventHandler done = delegate { if (version == visVersion && !wantShown) Hide(); };
                Anim.Double(shift, TranslateTransform.XProperty, off, anim ? 260 : 0,
                            Anim.Ease(EasingMode.EaseIn));
                Anim.Double(root, OpacityProperty, 0, anim ? 260 : 0, null, done);
            }
        }

        /// <summary>
        /// Keyframes move the capsule to X = -10, that is 10 DIP left, by 160 ms, then back to 0 by
        /// 520 ms with one bounce. Starting this animation replaces any slide animation running on
        /// shift.X.
        /// </summary>
        public void Nudge()
        {
            // 0..520ms: pop out to the left and bounce back. Rides the shift channel.
            if (!IsVisible || !Anim.Enabled) return;
            var kf = new DoubleAnimationUsingKeyFrames();
            kf.KeyFrames.Add(new EasingDoubleKeyFrame(
                -10, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(160)), Anim.Ease(EasingMode.EaseOut)));
            kf.KeyFrames.Add(new EasingDoubleKeyFrame(
                0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(520)),
                new BounceEase { Bounces = 1, Bounciness = 3, EasingMode = EasingMode.EaseOut }));
            shift.BeginAnimation(TranslateTransform.XProperty, kf);
            caps.Pop();
            num.Pop();
        }

        /// <summary>
        /// 58 is half the 116-DIP window height, so the welcome bubble is centred on the capsule.
        /// It closes after 6 seconds unless a press ends it sooner.
        /// </summary>
        public void ShowWelcome()
        {
            bubbleText.Inlines.Clear();
            bubbleText.Inlines.Add(new Run("Hi, I’m LockSee") { FontWeight = FontWeights.SemiBold });
            bubbleText.Inlines.Add(new LineBreak());
            bubbleText.Inlines.Add(new Run("Click a light to switch it.") { Foreground = Secondary() });
            bubbleText.Inlines.Add(new LineBreak());
            bubbleText.Inlines.Add(new Run("Drag me up or down.") { Foreground = Secondary() });
            welcomeShowing = true;
            OpenBubble(58);
            welcomeTimer.Interval = TimeSpan.FromSeconds(6);
            welcomeTimer.Start();
        }

        // ------- geometry -------

        private double Scale
        {
            // Uses the vertical device scale from the composition target, for example 1.5 at 144
            // DPI. It falls back to 1.0 before the window has a presentation source.
            get
            {
                PresentationSource src = PresentationSource.FromVisual(this);
                return (src != null && src.CompositionTarget != null)
                    ? src.CompositionTarget.TransformToDevice.M22
                    : 1.0;
            }
        }

        public void Reposition() { PlaceAt(ratio); }

        /// <summary>
        /// The ratio resets to the vertical middle and the new value is reported, as after a drag.
        /// </summary>
        public void ResetPosition()
        {
            ratio = 0.5;
            PlaceAt(ratio);
            if (PositionChanged != null) PositionChanged(ratio);
        }

        /// <summary>
        /// Does nothing until the handle exists. Works in pixels from GetWindowRect. For example,
        /// with a work area from 0 to 1040, r = 0.5 and a window 116 px tall, the desired top is
        /// round(520 - 58) = 462. The window's right edge sits on the work area's right edge.
        /// </summary>
        private void PlaceAt(double r)
        {
            if (hwnd == IntPtr.Zero) return;
            Native.RECT wa = Native.PrimaryWorkArea();
            Native.RECT frame;
            Native.GetWindowRect(hwnd, out frame);

            int winW = frame.Right - frame.Left;
            int winH = frame.Bottom - frame.Top;
            int desiredTop = (int)Math.Round(wa.Top + r * (wa.Bottom - wa.Top) - winH / 2.0);

            // Pin the right edge to the work area.
            Native.SetWindowPos(hwnd, IntPtr.Zero, wa.Right - winW, ClampTop(desiredTop, wa), 0, 0,
                Native.SWP_NOACTIVATE | Native.SWP_NOZORDER | Native.SWP_NOSIZE);
        }

        /// <summary>
        /// Keeps the capsule itself, not its shadow padding, at least 8 DIP inside the work area.
        /// At scale 1 with a work area from 0 to 1040: min = 8 - 22 = -14 and max = 1040 - 8 - 22 -
        /// 72 = 938, so the shadow band may hang past an edge. If the work area is too short for
        /// both limits, the top is pinned to min.
        /// </summary>
        private int ClampTop(int top, Native.RECT wa)
        {
            double s = Scale;
            int shadowPx = (int)Math.Round(Shadow * s);
            int cap = (int)Math.Round(CapH * s);
            int margin = (int)Math.Round(8 * s);
            int min = wa.Top + margin - shadowPx;
            int max = wa.Bottom - margin - shadowPx - cap;
            if (max < min) max = min;
            return Math.Max(min, Math.Min(max, top));
        }

        /// <summary>
        /// The reverse of PlaceAt, based on the window centre. A top of 462 and bottom of 578 in a
        /// 0..1040 work area gives 520 / 1040 = 0.5. Math.Max(1, …) avoids dividing by zero, and
        /// the result is clamped to 0..1.
        /// </summary>
        private double RatioFromWindow()
        {
            Native.RECT wa = Native.PrimaryWorkArea();
            Native.RECT frame;
            Native.GetWindowRect(hwnd, out frame);
            double center = (frame.Top + frame.Bottom) / 2.0;
            double r = (center - wa.Top) / Math.Max(1, (wa.Bottom - wa.Top));
            return Math.Max(0.0, Math.Min(1.0, r));
        }

        // ------- capsule hit grid -------

        private KeyView KeyAt(MouseEventArgs e)
        {
            // The capsule is split at half its height, 36 DIP. Any point above that counts as
            // Caps, and every other point, including one below the capsule, counts as Num.
            Point p = e.GetPosition(capsule);
            return p.Y < CapH / 2 ? caps : num;
        }

        // ------- pointer gestures (timer-driven; capture called synchronously) -------

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (gesture) return;
            SetHover(KeyAt(e));
        }

        /// <summary>
        /// Records the press-time cursor and window top, shows the key as pressed, captures the
        /// mouse and starts polling. From here, OnGestureTick decides between drag and click.
        /// </summary>
        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (welcomeShowing)
            {
                welcomeShowing = false;
                welcomeTimer.Stop();
            }
            // The bubble is non-hit-testable (so it never shields the menu), which means
            // no MouseLeave will fire when it's covered mid-press. Dismiss it now.
            HideBubble();
            hoverTimer.Stop();
            Native.GetCursorPos(out dragCursor);
            Native.RECT r;
            Native.GetWindowRect(hwnd, out r);
            dragTopPx = r.Top;
            dragging = false;
            gesture = true;
            pressKey = KeyAt(e);
            pressKey.Press();
            capsule.CaptureMouse();          // called in the MouseDown handler: permitted
            gestureTimer.Start();
        }

        private void OnGestureTick(object sender, EventArgs e)
        {
            if (!gesture) { gestureTimer.Stop(); return; }

            Native.POINT cur;
            Native.GetCursorPos(out cur);
            // Both deltas are measured from the press point, so small moves add up until one of
            // them passes the threshold.
            int dy = cur.Y - dragCursor.Y;
            int dx = cur.X - dragCursor.X;
            double threshold = DragThreshold * Scale;

            // At scale 1, a drag starts after 4 px of vertical movement or 12 px of horizontal
            // movement. Starting a drag releases the pressed key, so the press can no longer
            // become a toggle.
            if (!dragging && (Math.Abs(dy) > threshold || Math.Abs(dx) > threshold * 3))
            {
                dragging = true;
                if (pressKey != null) { pressKey.Release(); pressKey = null; }
                capsule.Cursor = Cursors.SizeNS;
                HideBubble();
            }

            if (dragging)
            {
                Native.RECT wa = Native.PrimaryWorkArea();
                Native.RECT frame;
                Native.GetWindowRect(hwnd, out frame);
                // The window moves only vertically and only when the clamped top differs, which
                // avoids repeated SetWindowPos calls while the cursor is still.
                int top = ClampTop(dragTopPx + dy, wa);
                if (top != frame.Top)
                    Native.SetWindowPos(hwnd, IntPtr.Zero, frame.Left, top, 0, 0,
                        Native.SWP_NOACTIVATE | Native.SWP_NOZORDER | Native.SWP_NOSIZE);
            }

            // Fallback for a release routed outside the capsule: poll the real button state.
            if (!Native.IsPrimaryButtonDown())
                FinishGesture(false);
        }

        private void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!gesture) return;
            e.Handled = true;
            // A click needs no drag, a pressed key, the pointer still over the capsule, and the
            // same key as at the press. Releasing over the other key cancels.
            bool click = !dragging && pressKey != null
                         && capsule.IsMouseOver && KeyAt(e) == pressKey;
            FinishGesture(click);
        }

        /// <summary>
        /// Both OnMouseUp and the timer can call this, and the gesture check makes the second call
        /// do nothing. The flags are cleared before capture is released, so pointer events raised
        /// by the release, such as MouseLeave, see the gesture as over.
        /// </summary>
        private void FinishGesture(bool click)
        {
            if (!gesture) return;
            gesture = false;
            gestureTimer.Stop();
            KeyView pressed = pressKey;
            pressKey = null;
            bool wasDragging = dragging;
            dragging = false;
            capsule.Cursor = null;
            if (capsule.IsMouseCaptured) capsule.ReleaseMouseCapture();

            if (wasDragging)
            {
                // The new ratio is read back from where the window actually ended up after
                // clamping.
                ratio = RatioFromWindow();
                if (PositionChanged != null) PositionChanged(ratio);
            }
            else if (pressed != null)
            {
                pressed.Release();
                if (click && ToggleRequested != null) ToggleRequested(pressed.Vk);
            }
        }

        /// <summary>
        /// Setting the same key again does nothing. When the bubble is already open, moving to the
        /// other key updates it at once. Otherwise the 450 ms timer restarts. While the welcome is
        /// showing, hover only changes the key visuals.
        /// </summary>
        private void SetHover(KeyView k)
        {
            if (k == hoverKey) return;
            if (hoverKey != null) { hoverKey.Hover = false; hoverKey.Render(true); }
            hoverKey = k;
            if (k != null)
            {
                k.Hover = true;
                k.Render(true);
                if (welcomeShowing) return;
                if (bubbleShown) ShowKeyBubble(k);
                else
                {
                    hoverTimer.Stop();
                    hoverTimer.Start();
                }
            }
            else
            {
                hoverTimer.Stop();
                if (!welcomeShowing) HideBubble();
            }
        }

        private static Brush Secondary()
        {
            // A new brush is made on each call, once per Run that uses it.
            return new SolidColorBrush(Color.FromArgb(0xA6, 0xFF, 0xFF, 0xFF));
        }

        private void ShowKeyBubble(KeyView k)
        {
            bubbleText.Inlines.Clear();
            bubbleText.Inlines.Add(new Run(k.Title) { FontWeight = FontWeights.SemiBold });
            // A State of null shows as Off, because only a true value reads On.
            bubbleText.Inlines.Add(new Run("   " + ((k.State == true) ? "On" : "Off"))
            {
                Foreground = Secondary()
            });
            // A point 14 DIP in from the key's top-left, in window coordinates, becomes the
            // bubble's vertical centre.
            Point p = k.Root.TranslatePoint(new Point(14, 14), root);
            OpenBubble(p.Y);
        }

        /// <summary>
        /// Opens the bubble left of the capsule, vertically centred on centerY and kept
        /// inside the window.
        /// </summary>
        private void OpenBubble(double centerY)
        {
            // Layout is forced so ActualHeight matches the new text. 24 is the fallback height.
            // For example, with a height of 24 and a centre of 58, the top is 46, clamped to
            // 0..Height - 24. The right margin of 50 puts the bubble 10 DIP left of the capsule.
            bubble.UpdateLayout();
            double bh = bubble.ActualHeight > 0 ? bubble.ActualHeight : 24;
            double top = Math.Max(0, Math.Min(Height - bh, centerY - bh / 2));
            bubble.Margin = new Thickness(0, top, CapW + BubbleGap, 0);

            // When the bubble is already open, only its text and position change and it does not
            // animate again.
            if (bubbleShown) return;
            bubbleShown = true;
            bool anim = Anim.Enabled;
            bubbleShift.X = anim ? 6 : 0;
            Anim.Double(bubble, OpacityProperty, 1, anim ? 160 : 0);
            Anim.Double(bubbleShift, TranslateTransform.XProperty, 0, anim ? 220 : 0);
        }

        private void HideBubble()
        {
            if (!bubbleShown) return;
            bubbleShown = false;
            // Only opacity is animated out. bubbleShift is reset the next time OpenBubble runs.
            Anim.Double(bubble, OpacityProperty, 0, Anim.Enabled ? 140 : 0);
        }

        // ------- window styles -------

        private void OnSourceInitialized(object sender, EventArgs e)
        {
            hwnd = new WindowInteropHelper(this).Handle;

            // WS_EX_NOACTIVATE keeps clicks from stealing focus; WS_EX_TOOLWINDOW keeps
            // the window out of Alt+Tab.
            Native.AddExStyle(hwnd, Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW);

            // The hook lets WndProc refuse activation and react to display and work-area changes.
            HwndSource src = HwndSource.FromHwnd(hwnd);
            if (src != null) src.AddHook(WndProc);
            // The first pixel-exact placement from the stored ratio.
            PlaceAt(ratio);
        }

        private IntPtr WndProc(IntPtr h, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Answering with MA_NOACTIVATE means clicking the capsule never activates this window,
            // so focus stays where it was.
            if (msg == Native.WM_MOUSEACTIVATE)
            {
                handled = true;
                return new IntPtr(Native.MA_NOACTIVATE);
            }
            // When the display or work area changes, the window is repositioned from the unchanged
            // ratio. The call is posted at Background priority, so it runs after the current
            // message rather than inside it.
            if (msg == Native.WM_DISPLAYCHANGE ||
                (msg == Native.WM_SETTINGCHANGE && wParam.ToInt64() == Native.SPI_SETWORKAREA))
                Dispatcher.BeginInvoke(new Action(Reposition), DispatcherPriority.Background);
            // Every other message is left unhandled for normal processing.
            return IntPtr.Zero;
        }

        // ------- resources -------

        private static Geometry CapsGlyph()
        {
            // Up-arrow meets a base bar: reads as "Caps Lock", not just an arrow.
            Geometry g = Geometry.Parse(
                "M8,1 L15,8.2 L11.2,8.2 L11.2,11.2 L4.8,11.2 L4.8,8.2 L1,8.2 Z " +
                "M4.8,13 L11.2,13 L11.2,15 L4.8,15 Z");
            // Freezing makes the geometry read-only, so it can be shared and drawn without change
            // tracking.
            g.Freeze();
            return g;
        }

        private static Geometry DigitGlyph()
        {
            // Builds a bold "1" at 20 DIP from Segoe UI, falling back to Tahoma, and turns it into
            // outline geometry.
            var ft = new FormattedText(
                "1", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface(new FontFamily("Segoe UI, Tahoma"), FontStyles.Normal,
                             FontWeights.Bold, FontStretches.Normal),
                20, Brushes.Black);
            Geometry g = ft.BuildGeometry(new Point(0, 0));
            g.Freeze();
            return g;
        }
    }
}
