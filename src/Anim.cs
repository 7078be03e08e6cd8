using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace LockSee
{
    // Short double animations that honour Windows' animation setting.
    internal static class Anim
    {
        /// <summary>
        /// Whether Windows' animation effects are on; callers use 0 ms when they are off.
        /// </summary>
        public static bool Enabled { get { return SystemParameters.ClientAreaAnimation; } }

        public static IEasingFunction Ease(EasingMode mode)
        {
            return new CubicEase { EasingMode = mode };
        }

        /// <summary>
        /// Animates property of a UIElement or transform from its current value to to. The base
        /// value is set to to first and the animation stops at its end, so the property keeps to
        /// and can still be set directly afterwards. A 0 ms call sets it at once and calls done.
        /// </summary>
        public static void Double(IAnimatable target, DependencyProperty property, double to, int ms,
                                  IEasingFunction ease = null, EventHandler done = null)
        {
            var d = (DependencyObject)target;
            double from = (double)d.GetValue(property);
            d.SetValue(property, to);
            if (ms <= 0)
            {
                target.BeginAnimation(property, null);
                if (done != null) done(target, EventArgs.Empty);
                return;
            }
            var a = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(ms))
            {
                EasingFunction = ease,
                FillBehavior = FillBehavior.Stop
            };
            if (done != null) a.Completed += done;
            target.BeginAnimation(property, a);
        }
    }
}
