/*
 * Plays a short entrance animation on WPF elements. Opacity goes from 0 to 1 while a translate
 * offset eases back to 0, and then the temporary transform and animation are removed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ELTARO.Services
{
    /// <summary>界面动画：切换页面与元素的淡入 + 位移（WPF）。</summary>
    public static class UiKit
    {
        /// <summary>把 page 放进 host，并以淡入加水平位移 slidePx 的方式出现。</summary>
        public static void Swap(ContentControl host, FrameworkElement page, double slidePx)
        {
            host.Content = page;
            // Uses 240 ms; FadeSlideIn(page, 40) starts the page 40 px to the right and brings it
            // to 0.
            FadeSlideIn(page, slidePx, 240);
        }

        /// <summary>淡入，同时从右侧 px 处水平滑回原位。</summary>
        public static void FadeSlideIn(FrameworkElement element, double px, double ms = 240)
        {
            Play(element, new TranslateTransform(px, 0), TranslateTransform.XProperty, px, ms);
        }

        /// <summary>淡入，同时从下方 slidePx 处竖直滑回原位。</summary>
        public static void FadeSlideInY(FrameworkElement element, double slidePx, double ms = 240)
        {
            Play(element, new TranslateTransform(0, slidePx), TranslateTransform.YProperty, slidePx, ms);
        }

        static void Play(FrameworkElement element, TranslateTransform tf, DependencyProperty axis, double from, double ms)
        {
            // A null element is ignored.
            if (element == null) return;
            var duration = TimeSpan.FromMilliseconds(ms);
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var fade = new DoubleAnimation(0, 1, duration) { EasingFunction = ease };
            var slide = new DoubleAnimation(from, 0, duration) { EasingFunction = ease };
            // 结束后移除临时变换与动画，元素回到原本的状态
            slide.Completed += delegate
            {
                // Removed only if it is still this transform, so a newer animation's transform is
                // left in place.
                if (element.RenderTransform == tf) element.RenderTransform = null;
                // Removing the animation drops back to the base opacity, so Opacity is then set to
                // 1 explicitly.
                element.BeginAnimation(UIElement.OpacityProperty, null);
                element.Opacity = 1;
            };
            // Assigned before the animations start so the first frame is already offset.
            element.RenderTransform = tf;
            element.BeginAnimation(UIElement.OpacityProperty, fade);
            tf.BeginAnimation(axis, slide);
        }
    }
}
