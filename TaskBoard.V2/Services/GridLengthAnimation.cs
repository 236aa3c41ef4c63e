/*
 * Animates a GridLength, such as a row or column size, by linear interpolation from From to To.
 * WPF's built-in animation classes do not cover this type.
 */
using System.Windows;
using System.Windows.Media.Animation;

namespace TaskBoard.Services;

public class GridLengthAnimation : AnimationTimeline
{
    public static readonly DependencyProperty FromProperty =
        DependencyProperty.Register(
            nameof(From),
            typeof(GridLength?),
            typeof(GridLengthAnimation));

    public static readonly DependencyProperty ToProperty =
        DependencyProperty.Register(
            nameof(To),
            typeof(GridLength?),
            typeof(GridLengthAnimation));

    public GridLength? From
    {
        get => (GridLength?)GetValue(FromProperty);
        set => SetValue(FromProperty, value);
    }

    public GridLength? To
    {
        get => (GridLength?)GetValue(ToProperty);
        set => SetValue(ToProperty, value);
    }

    public override Type TargetPropertyType => typeof(GridLength);

    public override object GetCurrentValue(
        object? defaultOriginValue,
        object? defaultDestinationValue,
        AnimationClock animationClock)
    {
        // Without both endpoints it yields the destination value supplied by the animation system.
        if (From is null || To is null)
            return defaultDestinationValue!;

        // Only the numeric parts are interpolated, and the result takes To's unit. With From 0, To
        // 200 and progress 0.25 the value is 50. Missing progress counts as finished.
        var from = From.Value.Value;
        var to = To.Value.Value;
        var progress = animationClock.CurrentProgress ?? 1;

        return new GridLength(from + (to - from) * progress, To.Value.GridUnitType);
    }

    /// <summary>
    /// Freezable needs this to clone or freeze the timeline.
    /// </summary>
    protected override Freezable CreateInstanceCore()
        => new GridLengthAnimation();
}
