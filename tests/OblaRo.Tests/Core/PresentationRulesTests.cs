/*
 * Checks the geometry, transform and undo rules that annotation and presentation work depends on.
 * The checks cover shape editing through corner and end-point drags, transforms of shapes,
 * drawings and their effects, mask clipping, z-order, interaction hand-over, the on-air transition
 * decision, split-pane layout and transform change flags, plus script element clearing and
 * timeline seeking. The undo tests each build a CoreApp, take its IUndoService and set MaxItems to
 * 10 before adding anything, so every test starts from an empty, unshared stack. Each test builds
 * its own objects, so none depends on another's state or order.
 */
using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Drawing.Annotations;
using OblaRo.Drawing.Shapes;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;

namespace OblaRo.Tests.Core;

/// <summary>The rules the presentation and annotation jobs rest on: annotation geometry, its transforms, and undo.</summary>
public class PresentationRulesTests
{
    [Fact]
    public void ARectangleCornerDraggedKeepsItsRatioWithTheConstraintAndFlipsPastTheOppositeCorner()
    {
        // The rectangle starts at 100 by 50, a ratio of 2 to 1. Corner 2 is dragged to (150, 60)
        // with the constraint on, and the asserted bounds of 120 by 60 keep that ratio.
        var shape = new RectangleAnnotation(new Extent(0, 0, 100, 50)).Shape;
        // The corner index is passed by reference because SetPoint can change which corner is
        // being dragged, as the flip case below shows.
        int corner = 2;
        shape.SetPoint(ref corner, new Point(150, 60), isAngleConstraintPreferred: true);
        Assert.Equal(new Extent(0, 0, 120, 60), shape.Bounds);

        var flipped = new RectangleAnnotation(new Extent(0, 0, 100, 50)).Shape;
        corner = 0;
        // Corner 0 is dragged to x 130, past the opposite edge at x 100. The index comes back as
        // 1, and the bounds now run from x 100 to 130 and from y 10 to 50.
        flipped.SetPoint(ref corner, new Point(130, 10));
        Assert.Equal(1, corner);
        Assert.Equal(new Extent(100, 10, 30, 40), flipped.Bounds);
    }

    [Fact]
    public void ALineEndDraggedWithTheConstraintSnapsVerticalHorizontalOrDiagonal()
    {
        var line = new LineAnnotation(new Point(0, 0), new Point(10, 0)).Shape;
        int tail = 1;

        // Each constrained drag of the tail from the origin snaps to one axis or the diagonal. (1,
        // 10) becomes (0, 10), (10, 2) becomes (10, 0), and (3, 4) becomes (3, 3).
        line.Contrain(ref tail, new Point(1, 10), true);
        Assert.Equal(new Point(0, 10), line.Points[1]);
        line.Contrain(ref tail, new Point(10, 2), true);
        Assert.Equal(new Point(10, 0), line.Points[1]);
        line.Contrain(ref tail, new Point(3, 4), true);
        Assert.Equal(new Point(3, 3), line.Points[1]);
    }

    [Fact]
    public void ScalingARoundedRectangleScalesItsCornersAndTheInverseTakesItBack()
    {
        var rounded = new Rectangle(10, 20, 100, 50) { CornerRadius = new Size(5) };
        // The matrix scales by 2, then translates by (30, 40). So (10, 20) maps to (50, 80), the
        // size 100 by 50 to 200 by 100, and the corner radius 5 to 10.
        var toScreen = new ScaleTranslateMatrix(new Vector(2), new Vector(30, 40));

        var onScreen = (Rectangle)rounded.Transform(toScreen);

        Assert.Equal(new Extent(50, 80, 200, 100), onScreen.Bounds);
        Assert.Equal(new Size(10), onScreen.CornerRadius);
        // Transforming back by the inverse gives the original rectangle within the default
        // tolerance, and a matrix applied with its own inverse is the identity.
        Assert.True(onScreen.Transform(toScreen.Inverse).IsEquivalent(rounded, Tolerance.DefaultOffset));
        Assert.True(toScreen.Apply(toScreen.Inverse).IsIdentity);
    }

    [Fact]
    public void ScalingADrawingScalesTheRadiusOfItsBlur()
    {
        var drawing = new CanvasDrawing { Shape = new Rectangle(10, 20, 100, 50) };
        drawing.Effects.Add(new OblaRo.Drawing.Effects.BlurEffect(4));

        var onScreen = drawing.Transform(new ScaleTranslateMatrix(new Vector(2), new Vector(30, 40)));

        // The blur radius scales with the drawing, so a radius of 4 under a scale of 2 becomes 8.
        Assert.Equal(8, Assert.IsType<OblaRo.Drawing.Effects.BlurEffect>(Assert.Single(onScreen.Effects.ReadOnly)).BlurRadius);
    }

    [Fact]
    public void ADrawingWhollyOutsideItsMaskHasNoForeground()
    {
        // The mask at 300,300 to 340,340 does not meet the rectangle's 10 to 110 by 20 to 70, so
        // nothing of the drawing is left in front.
        var drawing = new CanvasDrawing { Shape = new Rectangle(10, 20, 100, 50), Mask = new Rectangle(300, 300, 40, 40) };

        Assert.True(drawing.GetForegroundBounds().IsEmpty);
    }

    [Fact]
    public void AnInteractionBegunWhileAMoveRunsCancelsTheMoveAndPutsTheDrawingBack()
    {
        var rectangle = new RectangleAnnotation(new Extent(0, 0, 100, 50));
        // This test passes null as BeginInteraction's argument to both interactions.
        var move = rectangle.BeginInteraction<MoveInteraction>(null!);
        var offset = new Vector(30, 20);
        // The move's offset of (30, 20) is passed by reference, as Translate takes it.
        move.Translate(ref offset);

        // Beginning a second interaction while the move is active ends the move. The move goes
        // inactive, the rectangle returns to its original bounds despite the translate, and the
        // new interaction becomes current.
        var next = rectangle.BeginInteraction<DrawingInteraction>(null!);

        Assert.False(move.IsActive);
        Assert.Equal(new Extent(0, 0, 100, 50), rectangle.Shape.Bounds);
        Assert.Same(next, rectangle.CurrentInteraction);
        Assert.True(next.IsActive);
    }

    [Fact]
    public void GoingOnAirMovesTheSceneWithATransitionAsTheSceneTransitionsSettingSaysWhateverTheMediaTransitionsSay()
    {
        // The defaults: scene transitions on, media transitions off, on-air transitions on.
        var settings = new PresentationSettings();
        Assert.True(Presentation.Composition.TransitionPolicies.Decide(settings, Presentation.Composition.TransitionOccasion.OnAirBoundary).Runs);

        (settings.UseSceneTransitions, settings.UseMediaTransitions) = (false, true);
        // With scene transitions off, turning media transitions on does not bring the on-air
        // transition back.
        Assert.False(Presentation.Composition.TransitionPolicies.Decide(settings, Presentation.Composition.TransitionOccasion.OnAirBoundary).Runs);
    }

    [Fact]
    public void PanesSideBySideShareTheWidthLessTheGapBetweenThem()
    {
        // 800 x 400 split in two with a 20 point gap: each pane is 390 wide, the second starting at 410.
        var second = SplitLayout.Create(StackOrientation.Horizontal, splitIndex: 1, gapSize: 20);
        // Two panes. Split index 1 is the second one, whose range is checked.
        second.Count = 2;
        // The fake parent answers only LayoutSize, as 800 by 400.
        var parent = OblaRo.Tests.Integrations.SkiaIntegrationTests.Fake.Of<ILayoutTransforms>(("LayoutSize", _ => new Size(800, 400)));

        second.UpdateTransforms(parent, new LayoutTransforms(new CanvasDrawing()));

        // The second pane starts at 410 of 800, which is 0.5125 as a normalized range, and ends at
        // 1.
        Assert.Equal(410f / 800, second.NormalizedRange.Begin, 0.0001f);
        Assert.Equal(1f, second.NormalizedRange.End, 0.0001f);
    }

    [Fact]
    public void OfTwoSiblingsTheOneWithTheLowerZIndexIsBehindTheOther()
    {
        var parent = new CanvasDrawing();
        var back = new CanvasDrawing { ZIndex = 0 };
        var front = new CanvasDrawing { ZIndex = 1 };
        parent.Children.Add(back);
        parent.Children.Add(front);

        // Both siblings sit under the same parent, so only their z-indices 0 and 1 decide the
        // order.
        Assert.True(back.IsBehindOther(front));
        Assert.False(front.IsBehindOther(back));
    }

    [Fact]
    public void ADrawingInAScaledParentAndAScaledCanvasReportTheirTransformsChangedOnlyUntilTheyAreRead()
    {
        var twice = new ScaleTranslateMatrix(new Vector(2));
        var parent = new CanvasDrawing();
        var child = new CanvasDrawing();
        parent.Children.Add(child);
        ((LayoutTransforms)parent.Transforms).Update(new Size(800, 400), twice);
        var canvas = new Canvas(OblaRo.Tests.Integrations.SkiaIntegrationTests.Fake.Of<ICanvasContext>());

        // The child is checked under the identity to its scaled parent, and the canvas under the
        // doubling matrix directly. Both must behave alike.
        foreach (var (transforms, toParent) in new[] { ((LayoutTransforms)child.Transforms, ScaleTranslateMatrix.Identity), ((LayoutTransforms)canvas.Transforms, twice) })
        {
            // The first update with a new size reports that the transform to the canvas changed.
            Assert.True(transforms.Update(new Size(100, 50), toParent).DidTransformToCanvasChange);
            // After ToResolution is read, the same update repeated reports neither transform as
            // changed.
            _ = transforms.ToResolution;
            var again = transforms.Update(new Size(100, 50), toParent);
            Assert.False(again.DidTransformToCanvasChange);
            Assert.False(again.DidTransformToResolutionChange);
        }
        // The child's identity to its parent, composed with the parent's doubling, gives a canvas
        // transform equal to that doubling.
        Assert.True(child.Transforms.ToCanvas.IsEquivalent(twice));
    }

    [Fact]
    public async Task ClearingAScriptsElementsTakesTheActiveContentOffItsContainer()
    {
        // The first constructor argument is null here, and the canvas context is a fake.
        var canvas = new ScriptCanvas(null!, OblaRo.Tests.Integrations.SkiaIntegrationTests.Fake.Of<ICanvasContext>(), new DesignationSettings());
        var content = new CanvasDrawing();
        await canvas.Elements.Add(canvas.TimelineElementContainer, new ScriptElement(TimeSpan.Zero, content, null!));
        // Until polls for the container's children rather than checking them straight after the
        // awaited add.
        await ViewActionJobsTests.Until(() => canvas.TimelineElementContainer.Children.Contains(content));

        await canvas.Elements.Clear();
        await ViewActionJobsTests.Until(() => !canvas.TimelineElementContainer.Children.Contains(content));
    }

    [Fact]
    public async Task FastForwardingASceneTimelineMovesItsPositionOn()
    {
        // A timeline with its own clock, as a scene's animation makes one.
        var timeline = new Timeline(true, new TimeRange(TimeSpan.Zero, TimeSpan.FromSeconds(10)));

        // Seeking continuously at a rate of 4 makes the timeline's own clock move the position on
        // over time.
        Assert.True(await timeline.ContinuouslySeek(4));

        await ViewActionJobsTests.Until(() => timeline.Position > TimeSpan.FromSeconds(1));
        // Pausing leaves the timeline stopped when the test ends.
        await timeline.Pause();
    }

    [Fact]
    public async Task UndoAndRedoMoveAnActionBetweenTheStacksAndANewActionDropsTheRedos()
    {
        using var app = new CoreApp();
        var undo = app.Get<IUndoService>();
        undo.MaxItems = 10;
        var value = 0;
        // Each action's undo delegate sets the value back and its redo delegate sets it forward.
        // The value is set by hand afterwards, as if the action had just been done.
        undo.AddAction(() => value = 0, () => value = 1, new UserAction(UserActionType.AnnotationAdded, "Arrow"));
        value = 1;
        undo.AddAction(() => value = 1, () => value = 2, new UserAction(UserActionType.AnnotationMoved, "Arrow"));
        value = 2;

        await undo.Undo();
        Assert.Equal(1, value);
        // After one undo, the Added action is next to undo and the Moved action is next to redo.
        // Each caption joins the verb, the action's name and its type's verb.
        Assert.Equal("Undo Arrow Added", undo.UndoCaption);
        Assert.Equal("Redo Arrow Moved", undo.RedoCaption);
        await undo.Redo();
        Assert.Equal(2, value);
        Assert.False(undo.CanRedo);

        await undo.Undo();
        // Adding a new action after an undo empties the redo stack, and the redo caption falls
        // back to the bare word.
        undo.AddAction(() => value = 1, () => value = 3, new UserAction(UserActionType.AnnotationChanged, "Arrow"));
        Assert.False(undo.CanRedo);
        Assert.Equal("Redo", undo.RedoCaption);
    }

    [Fact]
    public async Task StepsAppendedToTheLastActionOfItsTypeAreUndoneInReverseAsOneEntry()
    {
        using var app = new CoreApp();
        var undo = app.Get<IUndoService>();
        undo.MaxItems = 10;
        var steps = new List<string>();
        undo.AddAction(() => steps.Add("undo move 1"), () => steps.Add("redo move 1"), new UserAction(UserActionType.AnnotationMoved));

        // Appending fails when the step's type differs from the last action's (Changed against
        // Moved) and succeeds when it matches.
        Assert.False(undo.TryAppendToLastAction(() => steps.Add("x"), () => steps.Add("x"), UserActionType.AnnotationChanged));
        Assert.True(undo.TryAppendToLastAction(() => steps.Add("undo move 2"), () => steps.Add("redo move 2"), UserActionType.AnnotationMoved));

        // The appended step makes one undo entry with the first, so a single undo empties the
        // stack.
        await undo.Undo();
        Assert.False(undo.CanUndo);
        await undo.Redo();
        // Undo runs the appended step before the original. Redo runs the original first, then the
        // appended step.
        Assert.Equal(["undo move 2", "undo move 1", "redo move 1", "redo move 2"], steps);
    }

    [Fact]
    public async Task LoweringMaxItemsDropsTheOldestActions()
    {
        using var app = new CoreApp();
        var undo = app.Get<IUndoService>();
        undo.MaxItems = 10;
        var undone = new List<int>();
        for (var i = 1; i <= 5; i++)
        {
            var n = i;
            undo.AddAction(() => undone.Add(n), () => { }, new UserAction(UserActionType.AnnotationAdded));
        }

        // Five actions under a new limit of 3 keep the newest three, so the undos run 5, 4, 3.
        undo.MaxItems = 3;
        while (undo.CanUndo)
            await undo.Undo();

        Assert.Equal([5, 4, 3], undone);
    }

    [Fact]
    public async Task LoweringMaxItemsWithRedosKeepsAsManyActionsAsItAllows()
    {
        using var app = new CoreApp();
        var undo = app.Get<IUndoService>();
        undo.MaxItems = 10;
        var undone = new List<int>();
        for (var i = 1; i <= 8; i++)
        {
            var n = i;
            undo.AddAction(() => undone.Add(n), () => { }, new UserAction(UserActionType.AnnotationAdded));
        }
        // Four undos leave actions 1 to 4 on the undo stack and 5 to 8 on the redo stack.
        for (var i = 0; i < 4; i++)
            await undo.Undo();
        undone.Clear();

        // Four undos and four redos over a limit of seven: one redo goes, every undo stays.
        undo.MaxItems = 7;
        while (undo.CanUndo)
            await undo.Undo();

        // Undoing everything runs the four kept undos, newest first.
        Assert.Equal([4, 3, 2, 1], undone);
    }
}
