/*
 * Records changes to a script canvas: the active media element, the media, text and video layouts,
 * text visibility, and, for SceneChange, the scene index and timeline position. Each step acts
 * only when the active canvas shows the same script, by Script.Id, as the canvas given at
 * construction, and does nothing otherwise. Before a direction is applied, the state about to be
 * left is re-read from the live canvas into the opposite snapshot, so applying the other direction
 * later returns exactly to it. SceneChange switches scene and seeks before calling the base, which
 * then swaps the media element and restores layouts. HasChanges is always true for both classes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using OblaRo.Data;
using OblaRo.Drawing.Animation;
using OblaRo.Drawing.Shapes;

namespace OblaRo.Drawing;

public class SceneChange : ScriptActiveMediaElementChange
{
  public SceneChange(ScriptCanvas canvas, int previousSceneIndex, TimeSpan previousScenePosition,
    ScriptElement addedMedia, ScriptElement removedMedia, bool initialTextVisibility,
    IDataObject? previousMediaLayout, IDataObject? previousVideoLayout, IDataObject? previousTextLayout)
    : base(canvas, addedMedia, removedMedia, initialTextVisibility, previousMediaLayout,
      previousVideoLayout, previousTextLayout)
  {
    // This is 0 when the canvas has no current scene; the same fallback is used wherever the index
    // is re-read.
    FinalSceneIndex = canvas.CurrentScene?.Index ?? 0;
    FinalScenePosition = canvas.SceneTimeline.Position;
    
    // The canvas's current scene is taken as the final one, so the earlier scene and position have
    // to be passed in.
    InitialSceneIndex = previousSceneIndex;
    InitialScenePosition = previousScenePosition;
    HasChanges = HasChanges || FinalSceneIndex != InitialSceneIndex;
  }

  public TimeSpan InitialScenePosition { get; set; }
  public TimeSpan FinalScenePosition { get; set; }
  public int InitialSceneIndex { get; set; }
  public int FinalSceneIndex { get; set; }
  
  protected override Task BeforeApplyInitial(ICanvasList content)
  {
    if (!TryGetScriptCanvas(content, out var canvas))
    {
      return Task.CompletedTask;
    }

    // The final scene and position are refreshed from the live canvas before reverting, so
    // OnApplyFinal returns to where playback actually was.
    FinalSceneIndex = canvas.CurrentScene?.Index ?? 0;
    FinalScenePosition = canvas.SceneTimeline.Position;
    return base.BeforeApplyInitial(content);
  }
  
  protected override async Task OnApplyInitial(ICanvasList content)
  {
    if (!TryGetScriptCanvas(content, out var canvas))
    {
      return;
    }

    var sceneIndex = InitialSceneIndex;
    // The scene is reshown only when the index differs, but the seek always happens. With initial
    // scene 2 at 5 s and final scene 3, OnApplyInitial shows scene 2 and then seeks to 5 s; when
    // both are scene 3, it only seeks.
    if (sceneIndex != FinalSceneIndex)
    {
      await canvas.ShowScene(sceneIndex, false);
    }

    await canvas.SceneTimeline.Seek(InitialScenePosition, TimelineSeekOrigin.Begin);
    
    // The base swaps the media element and layouts only after the scene switch and seek are done.
    await base.OnApplyInitial(content);
  }

  protected override Task BeforeApplyFinal(ICanvasList content)
  {
    if (!TryGetScriptCanvas(content, out var canvas))
    {
      return Task.CompletedTask;
    }

    InitialSceneIndex = canvas.CurrentScene?.Index ?? 0;
    InitialScenePosition = canvas.SceneTimeline.Position;
    return base.BeforeApplyFinal(content);
  }
  
  protected override async Task OnApplyFinal(ICanvasList content)
  {
    if (!TryGetScriptCanvas(content, out var canvas))
    {
      return;
    }

    var sceneIndex = FinalSceneIndex;
    if (sceneIndex != InitialSceneIndex)
    {
      await canvas.ShowScene(sceneIndex, false);
    }

    await canvas.SceneTimeline.Seek(FinalScenePosition, TimelineSeekOrigin.Begin);
    
    await base.OnApplyFinal(content);
  }
}

public class ScriptActiveMediaElementChange : CanvasChange
{
  public ScriptActiveMediaElementChange(ScriptCanvas canvas,
    ScriptElement addedMedia, ScriptElement removedMedia, 
    bool initialTextVisibility, IDataObject? previousMediaLayout,
    IDataObject? previousVideoLayout, IDataObject? previousTextLayout)
  {
    AddedMediaElement = addedMedia;
    RemovedMediaElement = removedMedia;
    
    FinalMediaLayout = canvas.MediaLayout.ToDataObject();
    FinalTextLayout = canvas.TextLayout.ToDataObject();
    FinalVideoLayout = canvas.VideoLayout.ToDataObject();

    InitialMediaLayout = previousMediaLayout ?? FinalMediaLayout;
    InitialTextLayout = previousTextLayout ?? FinalTextLayout;
    InitialVideoLayout = previousVideoLayout ?? FinalVideoLayout;
    FinalTextVisibility = canvas.TextElementContainer.IsVisible;
    InitialTextVisibility = initialTextVisibility;
    InitialScriptCanvas = canvas;
    // This is set to true even when nothing differs.
    HasChanges = true;
  }
  
  protected ScriptCanvas? InitialScriptCanvas { get; }
  public IDataObject? InitialMediaLayout { get; set; }
  public IDataObject? InitialTextLayout { get; set; }
  public IDataObject? InitialVideoLayout { get; set; }
  public IDataObject? FinalMediaLayout { get; set; }
  public IDataObject? FinalTextLayout { get; set; }
  public IDataObject? FinalVideoLayout { get; set; }
  public bool InitialTextVisibility { get; set; }
  public bool FinalTextVisibility { get; set; }

  public ScriptElement? AddedMediaElement { get; set; }
  public ScriptElement? RemovedMediaElement { get; set; }
  
  /// <summary>
  /// The out value is non-null only when true is returned. The match is by Script.Id, not by canvas
  /// instance, so a different canvas showing the same script still qualifies.
  /// </summary>
  protected bool TryGetScriptCanvas(ICanvasList content, out ScriptCanvas? scriptCanvas)
  {
    scriptCanvas = content.ActiveCanvas is ScriptCanvas sc ? sc : null;
    if (scriptCanvas?.Script.Id != InitialScriptCanvas?.Script.Id)
    {
      scriptCanvas = null;
      return false;
    }

    return true;
  }
  
  protected override Task BeforeApplyInitial(ICanvasList content)
  {
    if (!TryGetScriptCanvas(content, out var canvas))
    {
      return Task.CompletedTask;
    }

    // The final snapshots are refreshed from the live canvas, so OnApplyFinal restores what was on
    // screen before this revert.
    FinalMediaLayout = canvas.MediaLayout.ToDataObject();
    FinalTextLayout = canvas.TextLayout.ToDataObject();
    FinalVideoLayout = canvas.VideoLayout.ToDataObject();
    FinalTextVisibility = canvas.TextElementContainer.IsVisible;
    
    return base.BeforeApplyInitial(content);
  }
  
  protected override async Task OnApplyInitial(ICanvasList content)
  {
    if (!TryGetScriptCanvas(content, out var canvas))
    {
      return;
    }
    
    canvas.TextElementContainer.IsVisible = InitialTextVisibility;
    // Text visibility is restored regardless, but elements are swapped only when the added and
    // removed elements are different instances.
    if (!ReferenceEquals(AddedMediaElement, RemovedMediaElement))
    {
      var mediaElementContainer = canvas.MediaElementContainer;
      if (RemovedMediaElement is {} removed)
      {
        // When ReplaceActive returns a ScriptActiveMediaElementChange, its AddedMediaElement
        // replaces this change's, and OnApplyFinal later puts that element in.
        if (await canvas.Elements.ReplaceActive(mediaElementContainer, _ => removed) is ScriptActiveMediaElementChange change)
        {
          AddedMediaElement = change.AddedMediaElement;
        }

        // Initial layouts are written back only when a removed element was put in; OnApplyFinal
        // copies the final layouts in every case.
        InitialMediaLayout?.CopyTo(canvas.MediaElementContainer.Layout);
        InitialTextLayout?.CopyTo(canvas.TextElementContainer.Layout);
        InitialVideoLayout?.CopyTo(canvas.VideoElementContainer.Layout);
      }
    }
  }

  protected override Task BeforeApplyFinal(ICanvasList content)
  {
    if (!TryGetScriptCanvas(content, out var canvas))
    {
      return Task.CompletedTask;
    }

    // This mirrors BeforeApplyInitial: the state being left is saved as the initial snapshot for
    // the next OnApplyInitial.
    InitialMediaLayout = canvas.MediaLayout.ToDataObject();
    InitialTextLayout = canvas.TextLayout.ToDataObject();
    InitialVideoLayout = canvas.VideoLayout.ToDataObject();
    InitialTextVisibility = canvas.TextElementContainer.IsVisible;
    
    return base.BeforeApplyFinal(content);
  }
  
  protected override async Task OnApplyFinal(ICanvasList content)
  {
    if (!TryGetScriptCanvas(content, out var canvas))
    {
      return;
    }
    
    canvas.TextElementContainer.IsVisible = FinalTextVisibility;
    if (!ReferenceEquals(AddedMediaElement, RemovedMediaElement))
    {
      var mediaElementContainer = canvas.MediaElementContainer;
      if (AddedMediaElement is {} added
        && await canvas.Elements.ReplaceActive(mediaElementContainer, _ => added) is ScriptActiveMediaElementChange change)
      {
        // The returned change's RemovedMediaElement becomes this change's, and the next
        // OnApplyInitial reinstates it.
        RemovedMediaElement = change.RemovedMediaElement;
      }
    }

    FinalMediaLayout?.CopyTo(canvas.MediaElementContainer.Layout);
    FinalTextLayout?.CopyTo(canvas.TextElementContainer.Layout);
    FinalVideoLayout?.CopyTo(canvas.VideoElementContainer.Layout);
  }
}
