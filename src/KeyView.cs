using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace LockSee
{
    /// <summary>
    /// One light of the capsule: a white glyph that is bright over a soft disc when its lock is
    /// on and dim when it is off.
    /// </summary>
    internal sealed class KeyView
    {
        public readonly int Vk;
        public readonly string Title;
        /// <summary>
        /// 28x28 DIPs; the window takes (14, 14) as its centre.
        /// </summary>
        public readonly FrameworkElement Root;
        /// <summary>
        /// Null until the first SetStates.
        /// </summary>
        public bool? State;
        public bool Hover;

        private readonly Ellipse disc = new Ellipse { Fill = Brushes.White, Opacity = 0 };
        private readonly Path glyph;
        private readonly ScaleTransform scale = new ScaleTransform(1, 1);
        // Dark until Wake, so the first show can bring the light up late.
        private bool awake;

        public KeyView(int vk, string title, Geometry glyphData, double glyphSize)
        {
            Vk = vk;
            Title = title;
            glyph = new Path
            {
                Data = glyphData, Fill = Brushes.White, Stretch = Stretch.Uniform, Height = glyphSize,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Opacity = 0
            };
            var grid = new Grid { Width = 28, Height = 28, RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = scale };
            grid.Children.Add(disc);
            grid.Children.Add(glyph);
            Root = grid;
        }

        public void Render(bool animate)
        {
            bool on = awake && State == true;
            double discTo = on ? 0.26 : 0;
            double glyphTo = !awake ? 0.12 : on ? 1 : 0.36;
            if (awake && Hover) { discTo += 0.08; glyphTo = Math.Min(1, glyphTo + 0.18); }
            int ms = animate && Anim.Enabled ? 180 : 0;
            Anim.Double(disc, UIElement.OpacityProperty, discTo, ms);
            Anim.Double(glyph, UIElement.OpacityProperty, glyphTo, ms);
        }

        public void Pop()
        {
            if (!Anim.Enabled) return;
            Scale(1.18, 110, delegate { Scale(1, 240, null); });
        }

        public void Press() { Scale(0.86, Anim.Enabled ? 90 : 0, null); }

        public void Release() { Scale(1, Anim.Enabled ? 160 : 0, null); }

        public void Wake(int delayMs)
        {
            if (delayMs <= 0) { awake = true; Render(false); return; }
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(delayMs) };
            t.Tick += delegate { t.Stop(); awake = true; Render(true); };
            t.Start();
        }

        private void Scale(double to, int ms, EventHandler done)
        {
            Anim.Double(scale, ScaleTransform.ScaleXProperty, to, ms, Anim.Ease(EasingMode.EaseOut), done);
            Anim.Double(scale, ScaleTransform.ScaleYProperty, to, ms, Anim.Ease(EasingMode.EaseOut));
        }
    }
}
