using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace AlriMex.Launcher;

/// <summary>
/// Enter/exit motion for the top-layer views (modal, server admin). While the
/// bound property is false the target stays collapsed (no hit-test, no focus
/// steal). Open → it appears in the same frame and slides+fades in; close →
/// fade out, then collapse at completion. A stale fade-out never collapses a
/// view that was re-opened mid-flight.
/// </summary>
public static class Motion
{
    public static readonly DependencyProperty OpenProperty =
        DependencyProperty.RegisterAttached("Open", typeof(bool), typeof(Motion),
            new PropertyMetadata(false, OnOpenChanged));

    public static readonly DependencyProperty FromProperty =
        DependencyProperty.RegisterAttached("From", typeof(string), typeof(Motion),
            new PropertyMetadata("Up")); // "Up" (modal) | "Right" (server panel)

    private static readonly IEasingFunction EaseOut =
        new CubicEase { EasingMode = EasingMode.EaseOut };

    public static bool GetOpen(DependencyObject d) => (bool)d.GetValue(OpenProperty);
    public static void SetOpen(DependencyObject d, bool value) => d.SetValue(OpenProperty, value);
    public static string GetFrom(DependencyObject d) => (string)d.GetValue(FromProperty);
    public static void SetFrom(DependencyObject d, string value) => d.SetValue(FromProperty, value);

    private static void OnOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement el) return;

        bool open = (bool)e.NewValue;
        // A frozen transform cannot be animated, so it is replaced with a fresh one.
        if (el.RenderTransform is not TranslateTransform tt || tt.IsFrozen)
            el.RenderTransform = tt = new TranslateTransform();

        bool loaded = el.IsLoaded; // window startup: snap instead of animating from nothing

        // Cancel any in-flight opacity animation before a new one writes the property.
        el.BeginAnimation(UIElement.OpacityProperty, null);

        if (open)
        {
            // Becomes visible before the fade starts, so it is laid out and hit-testable in the
            // same frame.
            el.Visibility = Visibility.Visible;
            if (!loaded)
            {
                // Before load, clear any slide offset. The opacity animation was already removed
                // above, which restores the base value.
                tt.X = tt.Y = 0;
                return;
            }
            bool right = GetFrom(el) == "Right";
            el.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0, 1, Ms(180)) { EasingFunction = EaseOut });
            // The slide starts 48 px to the right for "Right", otherwise 14 px down. Both settle
            // at 0.
            tt.BeginAnimation(right ? TranslateTransform.XProperty : TranslateTransform.YProperty,
                new DoubleAnimation(right ? 48 : 14, 0, Ms(180)) { EasingFunction = EaseOut });
            return;
        }

        // If the element is not loaded yet or is already hidden, it collapses at once with no
        // fade.
        if (!loaded || el.Visibility != Visibility.Visible)
        {
            el.Visibility = Visibility.Collapsed;
            return;
        }
        var fade = new DoubleAnimation(1, 0, Ms(140)) { EasingFunction = EaseOut };
        // HoldEnd keeps opacity at 0 until Completed collapses the element, so it doesn't flash
        // back to full opacity.
        fade.FillBehavior = FillBehavior.HoldEnd;
        fade.Completed += (_, _) =>
        {
            // toggled back open mid-flight? then this fade is stale — don't collapse
            if (GetOpen(el)) return;
            // Drop the held fade so opacity returns to its base value while collapsed.
            el.BeginAnimation(UIElement.OpacityProperty, null);
            el.Visibility = Visibility.Collapsed;
        };
        el.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    private static Duration Ms(int ms) => new(TimeSpan.FromMilliseconds(ms));
}
