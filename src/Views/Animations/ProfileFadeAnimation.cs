/*
 * Plays a short fade-in on a visual, raising its opacity from 0.4 to fully opaque over 220 ms with
 * a cubic ease-out, and awaits the run so callers can sequence work after it.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Styling;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace EvriTro.Views.Animations;

internal static class ProfileFadeAnimation
{
    private static readonly TimeSpan FadeDuration = TimeSpan.FromMilliseconds(220.0);
    private const double DimOpacity = 0.4;

    public static async Task PlayAsync(Visual target, CancellationToken ct = default)
    {
        var animation = new Animation
        {
            Duration = FadeDuration,
            Easing = new CubicEaseOut(),
            FillMode = FillMode.Forward // keep the final state once the run completes
        };

        animation.Children.Add(new KeyFrame
        {
            Cue = new Cue(0.0),
            Setters = { new Setter(Visual.OpacityProperty, DimOpacity) }
        });
        animation.Children.Add(new KeyFrame
        {
            Cue = new Cue(1.0),
            Setters = { new Setter(Visual.OpacityProperty, 1.0) }
        });

        // Cancelling through ct ends the await with OperationCanceledException, which is swallowed
        // so callers see a normal completion, but the finally block then skips forcing opacity to
        // 1.0.
        try
        {
            await animation.RunAsync(target, ct);
        }
        catch (OperationCanceledException)
        {
            // Animation was cancelled.
        }
        finally
        {
            // Unless cancelled, leave the target fully opaque.
            if (!ct.IsCancellationRequested && target.Opacity != 1.0)
                target.Opacity = 1.0;
        }
    }
}
