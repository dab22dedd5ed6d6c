/*
 * Selectable background for one timeline entry, showing outlines when hovered or selected. Both
 * indicators share one rectangle inflated 5 points around the entry's shape bounds. They are shown
 * by adding them as children, and IsHovered and IsSelected just check whether each has a parent.
 * SetSelected and SetHovered go through the first TimelineDrawing ancestor, which sweeps every
 * scene drawing by SceneId. If there is no such ancestor, they do nothing.
 */
using OblaRo.Drawing.Shapes;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Spatial;

namespace OblaRo.Drawing;

public class TimelineSceneDrawing : CanvasDrawing
{
   public TimelineSceneDrawing(FilledStyle style, Shape shape, ITimelineSceneInfo info)
      : base(style, shape)
   {
      CanUserSelect = true;

      var hoverShape = new Rectangle(shape.Bounds.Inflate(5))
      {
         CornerRadius = new Size(6)
      };
      HoverIndicator = new(HoveredStyle, hoverShape);
      SelectIndicator = new(SelectedStyle, hoverShape);
      Info = info;
   }

   public void SetSelected()
   {
      this.FindAncestors<TimelineDrawing>().FirstOrDefault()?.SetSceneSelected(Info.SceneId);
   }

   public void SetHovered()
   {
      this.FindAncestors<TimelineDrawing>().FirstOrDefault()?.SetSceneHovered(Info.SceneId);
   }

   public void SetHoverIndicatorVisible(bool visible = true)
   {
      if(!visible)
      {
         Children.Remove(HoverIndicator);
      }
      else if(!IsHovered && !IsSelected)
      {
         Children.Add(HoverIndicator);
      }
   }

   public void SetSelectIndicatorVisible(bool visible = true)
   {
      if(!visible)
      {
         Children.Remove(SelectIndicator);
      }
      else if(!IsSelected)
      {
         // SetItems replaces all children with the select indicator, which also drops any hover
         // indicator.
         Children.SetItems(SelectIndicator);
      }
   }

   private CanvasDrawing HoverIndicator { get; }

   private CanvasDrawing SelectIndicator { get; }

   public bool IsHovered
   {
      get => HoverIndicator.HasParent;
   }

   public bool IsSelected
   {
      get => SelectIndicator.HasParent;
   }

   public ITimelineSceneInfo Info { get; }

   private static StrokedStyle HoveredStyle { get; } = new()
   {
      Stroke = new() { Brush = new SolidColorBrush("#66FFFFFF"), Thickness = 2 }
   };

   private static StrokedStyle SelectedStyle { get; } = new()
   {
      Stroke = new() { Brush = new SolidColorBrush("#FFFFFFFF"), Thickness = 2 }
   };
}
