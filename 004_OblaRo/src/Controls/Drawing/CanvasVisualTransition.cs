/*
 * Runs a visual change from one CanvasVisual to another inside a container, using a WPF Storyboard
 * that the constructor picks from the Transition's type. Begin starts that storyboard and waits on
 * a TaskCompletionSource that OnEnded completes, either from the storyboard's Completed event or
 * from an explicit End call. With no storyboard, Begin ends at once. Crossfades animate both
 * visuals' opacity one after the other, other timed transitions fade in only the incoming visual,
 * and immediate or null transitions build nothing.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using OblaRo.Drawing;
using OblaRo.Drawing.Effects;
using OblaRo.Extensions;
using OblaRo.Logging;

namespace OblaRo.Controls.Drawing;

public partial class CanvasVisualTransition
{
    /// <summary>
    /// Shared by all instances, and each constructor pre-increments it, so the first transition
    /// gets id 1.
    /// </summary>
    private static int _nextTransitionId;

    private readonly int _transitionId;
    /// <summary>
    /// Begin awaits this. Because OnEnded uses TrySetResult, a second completion, such as End after
    /// the storyboard has finished, does nothing.
    /// </summary>
    private readonly TaskCompletionSource<object?> _completed = new();

    public CanvasVisualTransition(Transition transition, CanvasVisual from, CanvasVisual to, CanvasVisual container)
    {
        _transitionId = ++_nextTransitionId;

        CanvasContext = container.CanvasContext;
        From = from;
        To = to;
        Container = container;
        Transition = transition;

        Storyboard = BuildStoryboard();
    }

    public async Task Begin()
    {
        try
        {
            // If we don't have a storyboard, just fire the Ended event
            if (Storyboard is null)
            {
                OnEnded();
                return;
            }

            Storyboard.Begin();

            // IVisual transition completed via Storyboard.Completed event handler or effect state change
            await _completed.Task;
        }
        catch (Exception e)
        {
            // Failures are handed to the log here rather than rethrown.
            Log.Handle(e, LogAspect.Rendering);
        }
    }

    public void End()
    {
        // Completes the awaited task first, so a pending Begin resumes when the transition is cut
        // short.
        OnEnded();
        Storyboard?.Stop();
    }

    public override string ToString() => this.ToDiagnostic(Transition);

    private Storyboard? BuildStoryboard()
    {
        return Transition switch
        {
            null or ImmediateTransition => BuildImmediateStoryboard(),
            CrossFadeTransition         => BuildCrossfadeStoryboard(),
            _                           => BuildShaderTransitionStoryboard()
        };
    }

    private Storyboard? BuildCrossfadeStoryboard()
    {
        var transition = Transition as CrossFadeTransition;
        Guard.IsNotNull(transition);

        // A fully opaque incoming visual restarts from 0, while a partly faded one continues from
        // its current opacity.
        var beginTo = To.Opacity < 1 ? To.Opacity : 0;
        var beginFrom = From.Opacity;

        // Scales the duration by how far the longer of the two fades has to go. With To at 0.7 and
        // From at 0.5, beginTo is 0.7 and speed is max(0.3, 0.5) = 0.5, so each fade takes half
        // the transition's duration.
        var speed = (float)System.Math.Max(1 - beginTo, beginFrom);
        var duration = new Duration(transition.Duration.Multiply(speed));

        var fadeIn = new DoubleAnimation { From = beginTo, To = 1, Duration = duration };
        // From starts fading out only when To has finished fading in, so the whole storyboard
        // lasts twice the scaled duration.
        var fadeOut = new DoubleAnimation { From = beginFrom, To = 0, BeginTime = duration.TimeSpan, Duration = duration };

        fadeIn.SetValue(Storyboard.TargetProperty, To);
        fadeIn.SetValue(Storyboard.TargetPropertyProperty, new PropertyPath(UIElement.OpacityProperty));

        fadeOut.SetValue(Storyboard.TargetProperty, From);
        fadeOut.SetValue(Storyboard.TargetPropertyProperty, new PropertyPath(UIElement.OpacityProperty));

        var storyboard = new Storyboard();

        storyboard.Children.Add(fadeIn);
        storyboard.Children.Add(fadeOut);
        // The handler is attached before Freeze because a frozen storyboard can no longer be
        // changed.
        storyboard.Completed += Storyboard_Completed;

        storyboard.Freeze();
        return storyboard;
    }

    /// <summary>
    /// The other timed transitions have no pixel shader here, so To fades in over the transition's
    /// duration while From stays until the end.
    /// </summary>
    private Storyboard? BuildShaderTransitionStoryboard()
    {
        var fadeIn = new DoubleAnimation { From = 0, To = 1, Duration = new Duration(Duration) };
        fadeIn.SetValue(Storyboard.TargetProperty, To);
        fadeIn.SetValue(Storyboard.TargetPropertyProperty, new PropertyPath(UIElement.OpacityProperty));

        var storyboard = new Storyboard();
        storyboard.Children.Add(fadeIn);
        storyboard.Completed += Storyboard_Completed;

        storyboard.Freeze();
        return storyboard;
    }

    private Storyboard? BuildImmediateStoryboard()
    {
        // Immediate transitions require no operation
        return null;
    }

    private void OnEnded()
    {
        To.Effect = null;
        _completed.TrySetResult(null);
    }

    private void Storyboard_Completed(object? sender, EventArgs e) => OnEnded();

    private ICanvasContext CanvasContext { get; }
    protected Storyboard? Storyboard { get; }

    public bool IsImmediate => Duration == System.TimeSpan.Zero;
    /// <summary>
    /// Non-timed transitions report zero, which makes IsImmediate true for them.
    /// </summary>
    public TimeSpan Duration => (Transition as TimedTransition)?.Duration ?? System.TimeSpan.Zero;
    /// <summary>
    /// True exactly for the transitions that BuildShaderTransitionStoryboard handles.
    /// </summary>
    public bool IsUsingBrush => Transition is not null and not (CrossFadeTransition or ImmediateTransition);
    public CanvasVisual Container { get; }
    public Transition Transition { get; }
    public CanvasVisual From { get; }
    public CanvasVisual To { get; }
}
