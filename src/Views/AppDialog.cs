/*
 * Builds confirm and alert dialogs as an adorner over the target window's content, and returns a
 * task that completes with the user's choice. ShowAsync finds the window, attaches an
 * OverlayAdorner, plays its entrance animation and defers focus to the OK button. The adorner
 * handles buttons and keys, and Finish plays an exit animation before removing the overlay and
 * completing the task. An alert is the same dialog without a cancel button, and its result is
 * ignored.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace ELTARO.Views
{
    /// <summary>
    /// 应用内轻量对话框：替代系统 MessageBox，观感更统一。
    /// 实现为覆盖在主窗口内容之上的 AdornerLayer 层（半透明背景 + 卡片），
    /// 支持 Esc 取消 / Enter 确认，异步返回结果。
    /// </summary>
    public static class AppDialog
    {
        /// <summary>
        /// Completes true for the OK button or Enter, and false for cancel or Esc. Setting danger
        /// switches the OK button to the DangerButton style.
        /// </summary>
        public static Task<bool> ConfirmAsync(DependencyObject context, string title, string message,
            string okText = "确定", string cancelText = "取消", bool danger = false)
            => ShowAsync(context, title, message, okText, cancelText, danger, true);

        public static Task AlertAsync(DependencyObject context, string title, string message, string okText = "知道了")
            => ShowAsync(context, title, message, okText, null, false, false);

        private static Task<bool> ShowAsync(DependencyObject context, string title, string message,
            string okText, string cancelText, bool danger, bool canCancel)
        {
            var tcs = new TaskCompletionSource<bool>();
            // Falls back to the main window when context is not inside any window.
            var window = Window.GetWindow(context) ?? Application.Current.MainWindow;
            var content = window?.Content as UIElement;
            var layer = content != null ? AdornerLayer.GetAdornerLayer(content) : null;
            // With no window, window content or adorner layer, the call returns false at once and
            // nothing is shown, so a ConfirmAsync caller sees it as cancelled.
            if (layer == null) return Task.FromResult(false);

            var adorner = new OverlayAdorner(content, layer, tcs, title, message,
                okText, cancelText, danger, canCancel);
            layer.Add(adorner);
            adorner.PlayEnter();
            adorner.FocusDefault();
            return tcs.Task;
        }

        /// <summary>
        /// A missing key or a resource that is not a Style yields null, which leaves the button
        /// with its default style.
        /// </summary>
        private static Style? Res(string key) => Application.Current?.TryFindResource(key) as Style;

        private sealed class OverlayAdorner : Adorner
        {
            private readonly Grid _root;
            private readonly AdornerLayer _layer;
            /// <summary>
            /// Completed only from Finish, after the exit animation, so awaiting callers resume
            /// once the overlay is gone.
            /// </summary>
            private readonly TaskCompletionSource<bool> _tcs;
            private readonly Button _ok;
            private readonly Button? _cancel;
            private readonly bool _canCancel;
            /// <summary>
            /// Guards Finish so a second click or key press during the exit animation cannot
            /// restart it or remove the adorner twice.
            /// </summary>
            private bool _finished;
            private readonly ScaleTransform _scale = new ScaleTransform(1, 1);
            private readonly TranslateTransform _slide = new TranslateTransform();

            public OverlayAdorner(UIElement adorned, AdornerLayer layer, TaskCompletionSource<bool> tcs,
                string title, string message, string okText, string? cancelText, bool danger, bool canCancel)
                : base(adorned)
            {
                _layer = layer;
                _tcs = tcs;
                _canCancel = canCancel;

                _root = new Grid
                {
                    Background = new SolidColorBrush(Color.FromArgb(200, 5, 7, 11)),
                    Opacity = 0
                };
                // PreviewKeyDown on the root only sees keys while focus is inside the overlay,
                // which is why FocusDefault moves focus to the OK button.
                _root.PreviewKeyDown += OnKeyDown;

                Border panel = new Border
                {
                    Width = 430,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    CornerRadius = new CornerRadius(16),
                    BorderThickness = new Thickness(1),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(56, 255, 255, 255)),
                    Background = new LinearGradientBrush(Color.FromArgb(244, 27, 34, 49), Color.FromArgb(244, 17, 22, 33), 90),
                    Padding = new Thickness(26, 22, 26, 20)
                };
                var panelTransforms = new TransformGroup();
                panelTransforms.Children.Add(_scale);
                panelTransforms.Children.Add(_slide);
                panel.RenderTransform = panelTransforms;
                panel.RenderTransformOrigin = new Point(0.5, 0.5);

                var stack = new StackPanel();
                stack.Children.Add(new TextBlock
                {
                    Text = title,
                    FontSize = 15.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Brushes.White,
                    TextWrapping = TextWrapping.Wrap
                });
                stack.Children.Add(new TextBlock
                {
                    Text = message,
                    Margin = new Thickness(0, 10, 0, 0),
                    FontSize = 12.5,
                    LineHeight = 20,
                    Foreground = new SolidColorBrush(Color.FromRgb(182, 190, 206)),
                    TextWrapping = TextWrapping.Wrap
                });

                var buttons = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 22, 0, 0)
                };
                // An alert has no cancel button, and Esc does nothing there. Enter confirms in
                // both kinds of dialog, unless focus is on the cancel button.
                if (canCancel)
                {
                    var cancel = new Button
                    {
                        Content = cancelText,
                        Style = Res("GhostButton"),
                        Padding = new Thickness(16, 7, 16, 7),
                        MinWidth = 86,
                        Margin = new Thickness(0, 0, 10, 0)
                    };
                    cancel.Click += (s, e) => Finish(false);
                    buttons.Children.Add(cancel);
                    _cancel = cancel;
                }
                _ok = new Button
                {
                    Content = okText,
                    Style = Res(danger ? "DangerButton" : "PrimaryButton"),
                    Padding = new Thickness(18, 7, 18, 7),
                    MinWidth = 86
                };
                _ok.Click += (s, e) => Finish(true);
                buttons.Children.Add(_ok);
                stack.Children.Add(buttons);
                panel.Child = stack;

                _root.Children.Add(panel);
                // The grid must be registered as a visual child to be drawn and hit-tested. The
                // overrides at the end of the class expose it to layout.
                AddVisualChild(_root);
                AddLogicalChild(_root);
                IsHitTestVisible = true;
            }

            public void PlayEnter()
            {
                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                _root.BeginAnimation(OpacityProperty,
                    new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)) { EasingFunction = ease });
                _slide.Y = 18;
                // The panel rises from 18 pixels lower and grows from 96% scale over 240 ms, while
                // the backdrop fades in over 180 ms.
                _slide.BeginAnimation(TranslateTransform.YProperty,
                    new DoubleAnimation(18, 0, TimeSpan.FromMilliseconds(240)) { EasingFunction = ease });
                _scale.ScaleX = 0.96; _scale.ScaleY = 0.96;
                _scale.BeginAnimation(ScaleTransform.ScaleXProperty,
                    new DoubleAnimation(0.96, 1, TimeSpan.FromMilliseconds(240)) { EasingFunction = ease });
                _scale.BeginAnimation(ScaleTransform.ScaleYProperty,
                    new DoubleAnimation(0.96, 1, TimeSpan.FromMilliseconds(240)) { EasingFunction = ease });
            }

            public void FocusDefault()
            {
                // Deferred to Input priority so it runs after pending layout work and the new
                // button can accept focus; a focus failure is ignored.
                Dispatcher.BeginInvoke(new Action(() => { try { _ok.Focus(); } catch { } }), DispatcherPriority.Input);
            }

            private void OnKeyDown(object sender, KeyEventArgs e)
            {
                // Esc cancels only when the dialog has a cancel button. Enter confirms unless the
                // cancel button itself has focus; in an alert _cancel is null, so OriginalSource
                // never matches. Marking the key handled keeps the focused button from also
                // reacting to it.
                if (e.Key == Key.Escape && _canCancel) { Finish(false); e.Handled = true; }
                else if (e.Key == Key.Return) { Finish(e.OriginalSource != _cancel); e.Handled = true; }
            }

            private void Finish(bool ok)
            {
                if (_finished) return;
                _finished = true;
                var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
                _root.BeginAnimation(OpacityProperty,
                    new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(140)) { EasingFunction = ease });
                var shrink = new DoubleAnimation(1, 0.97, TimeSpan.FromMilliseconds(140)) { EasingFunction = ease };
                _scale.BeginAnimation(ScaleTransform.ScaleXProperty, shrink);
                _scale.BeginAnimation(ScaleTransform.ScaleYProperty, shrink);

                // The 150 ms timer outlasts the 140 ms exit animation, so the overlay is removed
                // and the task completed only after the overlay has faded.
                var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
                timer.Tick += (s, e) =>
                {
                    timer.Stop();
                    if (_layer != null) _layer.Remove(this);
                    _tcs.TrySetResult(ok);
                };
                timer.Start();
            }

            protected override int VisualChildrenCount => 1;
            /// <summary>
            /// There is exactly one visual child, so the index is not checked.
            /// </summary>
            protected override Visual GetVisualChild(int index) => _root;
            /// <summary>
            /// With an infinite constraint the root's own desired size is used. Otherwise the
            /// overlay claims the whole available size, so the dim background covers all of the
            /// adorned content.
            /// </summary>
            protected override Size MeasureOverride(Size constraint)
            {
                _root.Measure(constraint);
                return new Size(double.IsInfinity(constraint.Width) ? _root.DesiredSize.Width : constraint.Width,
                                double.IsInfinity(constraint.Height) ? _root.DesiredSize.Height : constraint.Height);
            }
            protected override Size ArrangeOverride(Size finalSize)
            {
                _root.Arrange(new Rect(finalSize));
                return finalSize;
            }
        }
    }
}
