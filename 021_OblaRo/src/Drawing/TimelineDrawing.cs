/*
 * Draws a horizontal, pannable time axis: a bordered background band, and a content layer that
 * holds tick lines, alternating date bars and one group of drawings per scene entry. VisibleRange
 * is spread linearly across the Bounds width, and DateAtContentOrigin is the date at content x 0
 * while the content offset is 0. Panning only moves ContentContainer.Layout.X. The layout's
 * Changed handler turns that offset back into a shifted VisibleRange. SetVisibleRange, a bounds
 * change or an Entries change each call UpdateChildren, which recomputes the scale and rebuilds
 * ticks and entries. Hover and selection are pushed down to every TimelineSceneDrawing by SceneId.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using OblaRo.Collections;
using OblaRo.Drawing.Shapes;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Spatial;

using Point = OblaRo.Spatial.Point;
using Rectangle = OblaRo.Drawing.Shapes.Rectangle;
using Size = OblaRo.Spatial.Size;

namespace OblaRo.Drawing;

public class TimelineDrawing : DrawingContainer
{
   /// <summary>
   /// Smallest on-screen gap between ticks, in points. GetTickInterval divides it by points per
   /// second to get the minimum tick interval in seconds.
   /// </summary>
   private const double MinimumTickIntervalPoints = 240;

   public TimelineDrawing(ICanvasContext canvasContext)
      : base(CreateDefaultStyle(), canvasContext)
   {
      CanUserPan = true;
      CanUserDrag = true;
      // The timeline itself can't be selected. Selection happens on the TimelineSceneDrawing
      // backgrounds of the entries.
      CanUserSelect = false;

      // MinValue marks the origin as unset. DateToX returns 0 until SetVisibleRange or the first
      // tick build assigns a real date.
      DateAtContentOrigin = DateTime.MinValue;

      var backgroundStyle = new FilledStyle()
      {
         Stroke = new() { Brush = new SolidColorBrush("#1E243C"), Thickness = 2 },
         Fill = new SolidColorBrush("#FFF")
      };
      var backgroundShape = new Rectangle(0, 0, 2000, 3);
      var background = new CanvasDrawing(backgroundStyle, backgroundShape)
      {
         Layout = new RangeLayout(new(0, 0, 1, 1)),
         ZIndex = 10
      };

      // The pannable layer: its Layout.X offset moves ticks and entries together, while the
      // background drawing stays in place.
      ContentContainer = new(canvasContext)
      {
         ZIndex = 1
      };
      TickContainer = new(canvasContext)
      {
         ZIndex = 1,
         AutoGenerateMask = false,
         Mask = null
      };
      ItemContainer = new(canvasContext)
      {
         ZIndex = 2,
         AutoGenerateMask = false,
         Mask = null
      };
      // Ticks and entries both sit inside ContentContainer, so one X offset pans both. The item
      // container has ZIndex 2, above the tick container's 1.
      ContentContainer.Children.Add(TickContainer);
      ContentContainer.Children.Add(ItemContainer);

      Children.Add(background);
      Children.Add(ContentContainer);

      // Any change to the content layout, such as a pan, becomes a new VisibleRange. Any change to
      // Entries rebuilds every drawing.
      ContentContainer.Layout.Changed += HandleContentLayoutChanged;
      Entries.ItemsChanged += HandleEntriesItemsChanged;
   }

   /// <summary>
   /// Scenes shown on the timeline. Every ItemsChanged event rebuilds all entry drawings through
   /// UpdateChildren.
   /// </summary>
   public ObservableList<ITimelineSceneInfo> Entries { get; } = new();

   /// <summary>
   /// Maps x linearly across the Bounds width onto VisibleRange. It returns MinValue when the range
   /// is invalid or the bounds are empty. With transformFromContent, x is first shifted by the
   /// content offset. Example: for a range of 10:00–11:00, a width of 600 and x 150, the ratio is
   /// 0.25, giving 10:15.
   /// </summary>
   public DateTime XToDate(float x, bool transformFromContent = false)
   {
      if(transformFromContent){
         x += ContentContainer.Layout.X;
      }

      var range = VisibleRange;
      var bounds = Bounds;

      if (!range.IsValid || bounds.IsEmpty)
      {
         return DateTime.MinValue;
      }

      double s = range.Duration.TotalSeconds;
      var ratio = x / bounds.Width;
      var tOffset = TimeSpan.FromSeconds(s * ratio);
      return range.Begin + tOffset;
   }

   /// <summary>
   /// Inverse of XToDate, offset by bounds.X. It returns 0 while the scale is 0, the origin is
   /// unset, the range is invalid or the bounds are empty. With transformToContent, the result is
   /// in content coordinates, so it stays correct after panning.
   /// </summary>
   public float DateToX(DateTime d, bool transformToContent = false)
   {
      float ptsPerSecond = VisiblePointsPerSecond;
      DateTime dOrigin = DateAtContentOrigin;
      if(ptsPerSecond == 0 || dOrigin == DateTime.MinValue)
      {
         return 0;
      }

      var range = VisibleRange;
      var bounds = Bounds;

      if (!range.IsValid || bounds.IsEmpty)
      {
         return 0;
      }

      // Example: for a range of 10:00–11:00, a width of 600 and bounds.X 0, 10:30 gives x 300.
      // With the content offset at 100, the content x is 200.
      var ratio = (float)((d - range.Begin).TotalSeconds / range.Duration.TotalSeconds);
      var x = bounds.X + ratio * bounds.Width;

      if(transformToContent ){
         x -= ContentContainer.Layout.X;
      }

      return x;
   }

   /// <summary>
   /// Moves the content opposite to relativeOffset.X. The offset is clamped so content X never
   /// exceeds half the content's layout width. VisibleRange is updated by
   /// HandleContentLayoutChanged, not here. This always returns true and leaves relativeOffset
   /// unchanged.
   /// </summary>
   public bool PanContent(ref Vector relativeOffset)
   {
      var contentX = ContentContainer.Layout.X;
      float cw = ContentContainer.Transforms.LayoutSize.Width;

      float x = contentX - relativeOffset.X;
      float cx = cw / 2;

      // Example: with a content width of 800, the limit is 400. X 390 with an offset of -20 gives
      // 410, which is clamped to 400.
      if(x > cx){
         x = cx;
      }

      ContentContainer.Layout.X = x;
      return true;
   }

   /// <summary>
   /// Clears hover on every scene first, then shows the select indicator only on drawings whose
   /// SceneId equals sceneId. The default argument clears all selection, unless some scene's id
   /// equals default.
   /// </summary>
   public void SetSceneSelected(DatabaseId sceneId = default)
   {
      SetSceneHovered();

      foreach (var draw in ItemContainer.Children.OfType<TimelineSceneDrawing>())
      {
         var matchingScene = draw.Info.SceneId == sceneId;
         draw.SetSelectIndicatorVisible(matchingScene);
      }
   }

   /// <summary>
   /// Shows the hover indicator on drawings whose SceneId equals sceneId and removes it from all
   /// others. The default argument clears hover, unless some scene's id equals default.
   /// </summary>
   public void SetSceneHovered(DatabaseId sceneId = default)
   {
      foreach (var draw in ItemContainer.Children.OfType<TimelineSceneDrawing>())
      {
         var matchingScene = draw.Info.SceneId == sceneId;
         draw.SetHoverIndicatorVisible(matchingScene);
      }
   }

   /// <summary>
   /// Moves DateAtContentOrigin to the Begin of the new range and returns the content offset to 0.
   /// </summary>
   public void SetVisibleRange(DateTimeRange range)
   {
      // The origin and the range are set before the offset is reset to 0. A layout change handled
      // in between therefore recomputes the same range from the new origin.
      DateAtContentOrigin = range.Begin;
      VisibleRange = range;
      ContentContainer.Layout.X = 0;
      UpdateChildren();
   }

   /// <summary>
   /// A new width changes points per second, so ticks and entries are laid out again.
   /// </summary>
   protected override void OnBoundsChanged()
   {
      base.OnBoundsChanged();
      UpdateChildren();
   }

   /// <summary>
   /// Does nothing until a valid range and non-empty bounds exist. Otherwise it refreshes the
   /// scale, the ticks and then the entries, in that order, because entry positions use DateToX,
   /// which needs the scale.
   /// </summary>
   private void UpdateChildren()
   {
      var range = VisibleRange;
      var bounds = Bounds;

      if (!range.IsValid || bounds.IsEmpty)
      {
         return;
      }

      // Example: a width of 600 over a 3600-second range gives about 0.167 points per second.
      VisiblePointsPerSecond = (float)(bounds.Width / range.Duration.TotalSeconds);
      UpdateTicks();

      // Unlike ticks, entry drawings aren't recycled. New ones are built for every entry and
      // replace all children of the item container.
      var itemDrawings = new List<CanvasDrawing>();
      foreach (var item in Entries)
      {
         itemDrawings.AddRange(CreateEntryDrawings(item));
      }

      ItemContainer.Children.SetItems(itemDrawings.AsReadOnlyArray());
   }

   /// <summary>
   /// Rebuilds only the tick layer for the current range and bounds, recycling existing tick
   /// drawings.
   /// </summary>
   public void UpdateTicks()
   {
      var range = VisibleRange;
      var bounds = Bounds;

      if (!range.IsValid || bounds.IsEmpty)
      {
         return;
      }

      var tickDrawings = CreateTickDrawings(range, bounds);
      TickContainer.Children.SetItems(tickDrawings.AsReadOnlyArray());
   }

   /// <summary>
   /// Builds one tick line, one date bar and one date label for each tick interval. It reuses
   /// drawings already in TickContainer, matched by shape type, and removes any left over.
   /// </summary>
   private List<CanvasDrawing> CreateTickDrawings(DateTimeRange range, Extent bounds)
   {
      var children = new List<CanvasDrawing>();

      var lineStyle = new StrokedStyle
      {
         Stroke = new() { Brush = new SolidColorBrush("#2E344C"), Thickness = 1 }
      };

      var barFillStyle = new FilledStyle{ Fill = new SolidColorBrush("#FFFFFF") };
      var barAltFillStyle = new FilledStyle{ Fill = new SolidColorBrush("#D2D3D8") };

      var dateTextStyle = new TextStyle()
      {
         Format =
         {
            FontFamily = FontFamily.SourceSans.PersistedName,
            FontSize = 16f,
            Weight = TextWeight.SemiBold
         },
         Fill = new SolidColorBrush("#000"),
      };

      var pointsPerSecond = bounds.Width / range.Duration.TotalSeconds;
      // Ticks are laid out from one full range before Begin to one full range after End, so they
      // cover panning of up to a range width in either direction.
      var beginTime = range.Begin - range.Duration;
      var d1 = range.End + range.Duration;

      // Chooses the tick interval and the label format, and snaps beginTime down to that
      // interval's calendar unit.
      var tickInterval = GetTickInterval(pointsPerSecond, ref beginTime, out var tickDateFormatDelegate);

      // Must run before the DateToX calls below, which return 0 while the origin is unset.
      if(DateAtContentOrigin == DateTime.MinValue){
         DateAtContentOrigin = range.Begin;
      }

      // Existing tick children are split by shape kind. Each Create* helper takes the first entry
      // of its list, and whatever remains afterwards is removed.
      var itemCache = TickContainer.Children.ReadOnly;
      var lineCache = itemCache.Where(c => c.Shape is Line).ToList();
      var barCache = itemCache.Where(c => c.Shape is Shapes.Rectangle).ToList();
      var textCache = itemCache.Where(c => c.Shape is TextBoundary).ToList();

      int tickBarCount = 0;

      // initialize d0 to begin with no previous date to compare to
      var d0 = DateTime.MinValue;

      // Each step covers [loDate, hiDate) and emits a line at loX, a bar spanning to hiX, and a
      // label. Positions are in content coordinates.
      for (var d = beginTime; d <= d1; d = NextTickDate(d, tickInterval))
      {
         ++tickBarCount;
         var loDate = d;
         var hiDate = NextTickDate(d, tickInterval);
         var loX = DateToX(loDate, true);
         var hiX = DateToX(hiDate, true);

         children.Add(CreateTickLine(loX, lineStyle, lineCache));

         // Bars are at least 20 points tall and grow to the label height. The bar's bottom edge
         // stays at y 225.
         var barY = 20f;
         const double margin = 0.4;

         // The previous tick date is passed so hour-level and finer formats can add the full date
         // on the first tick, where d0 is MinValue, or when the day changes.
         var dateText = tickDateFormatDelegate(d0, loDate);
         var dateTextMetrics = CanvasContext.MediaProvider.GetTextMetrics(dateText, dateTextStyle.Format);
         var dateTextSize = dateTextMetrics.Bounds.Size;

         if(dateTextSize.Height > barY){
            barY = dateTextSize.Height;
         }

         // Bars alternate between the white and the grey fill. Odd-numbered ticks, starting with
         // the first, get white.
         var barFillStyle2 = tickBarCount.IsEven() ? barAltFillStyle : barFillStyle;
         // The 0.4 margin leaves a 0.2-point gap on each side of a bar, so neighbouring bars stay
         // visually separate.
         var barExtent = new Extent
         (
            (float)(loX + margin / 2),
            225 - barY,
            (float)(hiX - loX - margin),
            barY
         );

         var barDrawing = CreateTickBar(barExtent, barFillStyle2, barCache);
         children.Add(barDrawing);

         // Centers the label in its bar, nudged up by 0.75 points.
         var datePosX = barExtent.Center.X - (dateTextSize.Width / 2);
         var datePosY = barExtent.Center.Y - (dateTextSize.Height / 2) - 0.75f;
         var datePosOffset = new Vector(datePosX, datePosY);
         var dateTextBounds = dateTextMetrics.Bounds.Translate(datePosOffset);

         var tickDrawingText = CreateTickDate(dateText, dateTextBounds, dateTextStyle, textCache);
         children.Add(tickDrawingText);

         // Only the last interval, the one that reaches past d1, gets a closing line at its right
         // edge.
         if(hiDate > d1)
         {
            children.Add(CreateTickLine(hiX, lineStyle, lineCache));
         }

         d0 = loDate;
      }

      // Tick drawings not reused in this pass are removed from the container.
      var unusedItems = Enumerable.Concat(lineCache, barCache).Concat(textCache).ToReadOnly();
      TickContainer.Children.RemoveRange(unusedItems);

      return children;
   }

   /// <summary>
   /// Picks the first threshold below the minimum seconds per tick, falling back to one hour when
   /// none is below. It then floors beginTime and selects a label format for that interval size.
   /// </summary>
   private TimeSpan GetTickInterval(double pointsPerSecond, ref DateTime beginTime, out Func<DateTime, DateTime, string> dateFormatDel)
   {
      double minimumSeconds = MinimumTickIntervalPoints / pointsPerSecond;
      var tickInterval = TimeSpan.FromHours(1);

      // Example: a width of 1200 over 3600 seconds gives about 0.333 points per second and a
      // minimum of 720 seconds. The first smaller threshold is 600, which falls into the
      // five-minute branch.
      foreach (var secondsThreshold in TickIntervalThresholds)
      {
         if(minimumSeconds > secondsThreshold)
         {
            tickInterval = TimeSpan.FromSeconds(secondsThreshold);
            break;
         }
      }

      // Larger intervals snap to the start of the year, month, day or hour. Smaller ones floor to
      // 5 minutes, whole minutes, 30 seconds, 10 seconds or whole seconds. A 900-second interval
      // still snaps only to a 5-minute boundary.
      if(tickInterval >= TimeSpan.FromDays(360))
      {
         beginTime = new DateTime(beginTime.Year, 1, 1, 0, 0, 0, 0, beginTime.Kind);
         dateFormatDel = (p, c) => c.ToString("yyyy");
      }

      else if(tickInterval >= TimeSpan.FromDays(30))
      {
         beginTime = new DateTime(beginTime.Year, beginTime.Month, 1, 0, 0, 0, 0, beginTime.Kind);
         dateFormatDel = (p, c) => c.ToString("M/yyyy");
      }

      else if(tickInterval >= TimeSpan.FromDays(1))
      {
         beginTime = new DateTime(beginTime.Year, beginTime.Month, beginTime.Day, 0, 0, 0, 0, beginTime.Kind);
         dateFormatDel = (p, c) => c.ToString("M/d/yy");
      }

      else if(tickInterval >= TimeSpan.FromHours(1))
      {
         beginTime = new DateTime(beginTime.Year, beginTime.Month, beginTime.Day, beginTime.Hour, 0, 0, 0, beginTime.Kind);
         // Time-only labels are used while a tick shares its calendar date with the previous tick.
         // Otherwise the date is included.
         dateFormatDel = (p, c) => ((p.Date == c.Date) ? c.ToString("h:mm tt") : c.ToString("M/d/yy h:mm tt"));
      }

      else if(tickInterval >= TimeSpan.FromMinutes(5))
      {
         int min = beginTime.Minute / 5 * 5;
         beginTime = new DateTime(beginTime.Year, beginTime.Month, beginTime.Day, beginTime.Hour, min, 0, 0, beginTime.Kind);
         dateFormatDel = (p, c) => ((p.Date == c.Date) ? c.ToString("h:mm tt") : c.ToString("M/d/yyyy h:mm tt"));
      }

      else if(tickInterval >= TimeSpan.FromMinutes(1))
      {
         beginTime = new DateTime(beginTime.Year, beginTime.Month, beginTime.Day, beginTime.Hour, beginTime.Minute, 0, 0, beginTime.Kind);
         dateFormatDel = (p, c) => ((p.Date == c.Date) ? c.ToString("h:mm tt") : c.ToString("M/d/yy h:mm tt"));
      }

      else if(tickInterval >= TimeSpan.FromSeconds(30))
      {
         int sec = beginTime.Second / 30 * 30;
         beginTime = new DateTime(beginTime.Year, beginTime.Month, beginTime.Day, beginTime.Hour, beginTime.Minute, sec, 0, beginTime.Kind);
         dateFormatDel = (p, c) => ((p.Date == c.Date) ? c.ToString("h:mm:ss tt") : c.ToString("M/d/yy h:mm tt"));
      }

      else if(tickInterval >= TimeSpan.FromSeconds(10))
      {
         int sec = beginTime.Second / 10 * 10;
         beginTime = new DateTime(beginTime.Year, beginTime.Month, beginTime.Day, beginTime.Hour, beginTime.Minute, sec, 0, beginTime.Kind);
         dateFormatDel = (p, c) => ((p.Date == c.Date) ? c.ToString("h:mm:ss tt") : c.ToString("M/d/yy h:mm tt"));
      }

      else if(tickInterval >= TimeSpan.FromSeconds(1))
      {
         beginTime = new DateTime(beginTime.Year, beginTime.Month, beginTime.Day, beginTime.Hour, beginTime.Minute, beginTime.Second, 0, beginTime.Kind);
         dateFormatDel = (p, c) => c.ToString(p.Date == c.Date ? "h:mm:ss tt" : "M/d/yy h:mm tt");
      }

      else
      {
         // Reached only for sub-second thresholds. beginTime isn't snapped here, and labels show
         // only hour and minute.
         dateFormatDel = (p, c) => c.ToString("h:mm tt");
      }

      return tickInterval;
   }

   /// <summary>
   /// Intervals of at least 360 days step by whole years, and those of at least 30 days by whole
   /// months. This keeps ticks on calendar boundaries despite varying month lengths. Example: a
   /// 60-day interval adds 2 months. Shorter intervals add the span directly.
   /// </summary>
   private static DateTime NextTickDate(DateTime d, TimeSpan tickInterval)
   {
      if(tickInterval >= TimeSpan.FromDays(360))
      {
         return d.AddYears((int)Math.Round(tickInterval.TotalDays / 365));
      }

      if(tickInterval >= TimeSpan.FromDays(30))
      {
         return d.AddMonths((int)Math.Round(tickInterval.TotalDays / 30));
      }

      return d + tickInterval;
   }

   /// <summary>
   /// When a cached drawing is taken, its text, bounds and style are overwritten and it's removed
   /// from the cache. Otherwise a new TextDrawing is made at ZIndex 11.
   /// </summary>
   private CanvasDrawing CreateTickDate(string dateText, Extent dateTextBounds, TextStyle dateTextStyle, List<CanvasDrawing> cache)
   {
      if(cache.Count > 0
         && cache[0] is CanvasDrawing draw
         && draw.Shape is TextBoundary shape)
      {
         cache.Remove(draw);
         shape.Text = dateText;
         shape.SetPoints(dateTextBounds.ToPoints());
         dateTextStyle.CopyTo(draw.Style, false);
         return draw;
      }

      var tickTextShape = new TextBoundary(dateTextBounds, dateText, dateTextStyle.Format);
      var tickDrawing = new TextDrawing(dateText)
      {
         ZIndex = 11,
         Shape = tickTextShape
      };
      dateTextStyle.CopyTo(tickDrawing.Style, false);

      return tickDrawing;
   }

   /// <summary>
   /// A reused bar keeps its existing corner radius and gets new points and style. A new one has a
   /// 2-point corner radius and ZIndex 9.
   /// </summary>
   private CanvasDrawing CreateTickBar(Extent barBounds, Style barStyle, List<CanvasDrawing> cache)
   {
      if(cache.Count > 0
         && cache[0] is CanvasDrawing draw
         && draw.Shape is Rectangle shape)
      {
         cache.Remove(draw);
         shape.SetPoints(barBounds.ToPoints());
         barStyle.CopyTo(draw.Style, false);
         return draw;
      }

      var rectShape = new Rectangle(barBounds)
      {
         CornerRadius = new Size(2f)
      };

      var drawing = new CanvasDrawing(barStyle, rectShape)
      {
         ZIndex = 9
      };

      return drawing;
   }

   /// <summary>
   /// A vertical tick line from y 3 to y 202 at offsetX.
   /// </summary>
   private CanvasDrawing CreateTickLine(float offsetX, Style tickStyle, List<CanvasDrawing> cache)
   {
      if(cache.Count > 0
         && cache[0] is CanvasDrawing draw
         && draw.Shape is Line shape)
      {
         cache.Remove(draw);
         shape.Head = new Point(offsetX, 3);
         shape.Tail = new Point(offsetX, 202);
         tickStyle.CopyTo(draw.Style, false);
         return draw;
      }

      var line = new Line(new(offsetX, 3), new(offsetX, 202));
      return new CanvasDrawing(tickStyle, line);
   }

   /// <summary>
   /// Builds the drawings for one scene. They are a marker at the scene's begin date, a title, an
   /// optional description, a background box and a time label, all in content coordinates. Only the
   /// background is a TimelineSceneDrawing, so hover and selection attach there.
   /// </summary>
   private List<CanvasDrawing> CreateEntryDrawings(ITimelineSceneInfo entry)
   {
      var d = new List<CanvasDrawing>();

      var time = entry.DateRange.Begin;
      var x = DateToX(time, true);

      // The title starts 12 points right of the marker for Rounded entries and 9 points for other
      // styles.
      var xOffset = 12;

      if(entry.Style != TimelineItemStyle.Rounded)
      {
         xOffset = 9;
      }

      // A 2-point-wide marker running from y 58 to y 200, in the scene's secondary color.
      var lineShape = new Rectangle(x, 58, 2, 142)
      {
         CornerRadius = new(0)
      };

      var lineStyle = new FilledStyle()
      {
         Fill = new SolidColorBrush(entry.GetSecondaryColor())
      };

      var lineDraw = new CanvasDrawing(lineStyle, lineShape);

      d.Add(lineDraw);

      var titleTextStyle = new TextStyle()
      {
         Format =
         {
           FontFamily = FontFamily.SourceSans.PersistedName,
           FontSize = 16f,
           Weight = TextWeight.Bold,
         },
         Fill = new SolidColorBrush(entry.GetTitleTextColor())
      };

      var title = entry.Title;
      var titleMetrics = CanvasContext.MediaProvider.GetTextMetrics(title, titleTextStyle.Format);

      // The title's top-left is at (marker x + xOffset, 59). The background box and the time label
      // are placed relative to it.
      var titleOffset = new Vector(x + xOffset, 59);
      var titleBounds = titleMetrics.Bounds.Translate(titleOffset);

      var titleBoundary = new TextBoundary(titleBounds, title, titleTextStyle.Format);

      var titleDraw = new CanvasDrawing(titleTextStyle, titleBoundary)
      {
         ZIndex = 11
      };

      d.Add(titleDraw);

      var desc = entry.Description;
      if(!string.IsNullOrWhiteSpace(desc))
      {
         var descTextStyle = new TextStyle()
         {
            Format =
            {
            FontFamily = FontFamily.SourceSans.PersistedName,
            FontSize = 16f,
            },
            Fill = new SolidColorBrush("#fff")
         };

         var descMetrics = CanvasContext.MediaProvider.GetTextMetrics(desc, descTextStyle.Format);

         // The description starts 6 points below the title's bottom-left corner. It isn't covered
         // by the background box, which wraps only the title.
         var descOffset = titleBounds.BottomLeft.Translate(0, 6).ToVector();
         var descBoundary = new TextBoundary(descMetrics.Bounds.Translate(descOffset), desc, descTextStyle.Format);

         var descDraw = new CanvasDrawing(descTextStyle, descBoundary)
         {
            ZIndex = 11
         };

         d.Add(descDraw);
      }

      // Added after the texts but drawn behind them, since its ZIndex of 9 is below their 11 and
      // the time label's 10.
      var background = CreateEntryBackground(entry, titleBounds);
      d.AddRange(background);

      var timeText = time.ToTranscriptDateTimeString(true);

      var timeTextStyle = new TextStyle()
      {
         Format =
         {
            FontFamily = FontFamily.SourceSans.PersistedName,
            FontSize = 16f,
            Weight = TextWeight.Bold,
         },
         Fill = new SolidColorBrush("#fff")
      };

      var timeMetrics = CanvasContext.MediaProvider.GetTextMetrics(timeText, timeTextStyle.Format);
      // The time label sits above the title, one natural line height plus 7 points higher.
      var timeOffset = titleOffset.Translate(0, -timeMetrics.NaturalLineHeight - 7);
      var timeBoundary = new TextBoundary(timeMetrics.Bounds.Translate(timeOffset), timeText, timeTextStyle.Format);

      var timeDraw = new CanvasDrawing(timeTextStyle, timeBoundary)
      {
         ZIndex = 10
      };

      d.Add(timeDraw);

      return d;
   }

   /// <summary>
   /// Squared gets a square-cornered box. Rounded and any other style get the rounded box.
   /// </summary>
   private IEnumerable<CanvasDrawing> CreateEntryBackground(ITimelineSceneInfo entry, Extent titleBounds)
   {
      switch (entry.Style)
      {
      case TimelineItemStyle.Rounded:
         return CreateEntryBackgroundRounded(entry, titleBounds);
      case TimelineItemStyle.Squared:
         return CreateEntryBackgroundSquared(entry, titleBounds);
      default:
         return CreateEntryBackgroundRounded(entry, titleBounds);
      }
   }

   /// <summary>
   /// A box around the title, padded 7.5 left, 8 right, 0.5 top and 1.5 bottom, filled with the
   /// scene color and outlined in its secondary color.
   /// </summary>
   private IEnumerable<CanvasDrawing> CreateEntryBackgroundSquared(ITimelineSceneInfo info, Extent titleBounds)
   {
      var d = new List<CanvasDrawing>();

      var rectShape = new Rectangle(titleBounds.Expand(new Thickness(left: 7.5f, right: 8, top: 0.5f, bottom: 1.5f)));

      var rectStyle = new FilledStyle
      {
         Fill = new SolidColorBrush(info.Color),
         Stroke = new Stroke { Brush = new SolidColorBrush(info.GetSecondaryColor()), Thickness = 1 }
      };

      var rectDraw = new TimelineSceneDrawing(rectStyle, rectShape, info)
      {
         ZIndex = 9
      };

      d.Add(rectDraw);

      return d;
   }

   /// <summary>
   /// A box around the title with 4-point corners, padded 6 left, 8 right, 1 top and 2 bottom.
   /// </summary>
   private IEnumerable<CanvasDrawing> CreateEntryBackgroundRounded(ITimelineSceneInfo info, Extent titleBounds)
   {
      var d = new List<CanvasDrawing>();

      var rectShape = new Rectangle(titleBounds.Expand(new Thickness(left: 6, right: 8, top: 1, bottom: 2)))
      {
         CornerRadius = new Size(4)
      };

      var rectStyle = new FilledStyle
      {
         Stroke = new Stroke { Brush = new SolidColorBrush(info.GetSecondaryColor()), Thickness = 1 },
         Fill = new SolidColorBrush(info.Color)
      };

      var rectDraw = new TimelineSceneDrawing(rectStyle, rectShape, info)
      {
         ZIndex = 9
      };

      d.Add(rectDraw);

      return d;
   }

   /// <summary>
   /// Turns the content X offset into a shift of the range's duration. It is measured from
   /// DateAtContentOrigin rather than the previous range, so repeated pans don't accumulate error.
   /// Ticks aren't rebuilt here, because they already span a range width beyond each side.
   /// </summary>
   private void HandleContentLayoutChanged(object sender, EventArgs e)
   {
      var range = VisibleRange;
      var bounds = Bounds;

      if (!range.IsValid || bounds.IsEmpty)
      {
         return;
      }

      var dOrigin = DateAtContentOrigin;

      VisiblePointsPerSecond = (float)(bounds.Width / range.Duration.TotalSeconds);

      float x = ContentContainer.Layout.X;
      var ptsPerSecond = VisiblePointsPerSecond;
      var ptDuration = VisibleRange.Duration;
      // Example: at 0.5 points per second, X 100 gives a 200-second offset, so the range starts
      // 200 seconds before the origin. Positive X shows earlier times.
      var tOffset = TimeSpan.FromSeconds(x / ptsPerSecond);

      VisibleRange = new(dOrigin - tOffset, dOrigin + ptDuration - tOffset);
   }

   /// <summary>
   /// Any add, remove or replace in Entries triggers a full rebuild.
   /// </summary>
   private void HandleEntriesItemsChanged(object sender, CollectionChangeEventArgs<ITimelineSceneInfo> e)
   {
      UpdateChildren();
   }

   private static FilledStyle CreateDefaultStyle()
   {
      return new FilledStyle
      {
         Fill = new SolidColorBrush("#1E243C")
      };
   }

   /// <summary>
   /// The date at content x 0. It only changes in SetVisibleRange or on the first tick build.
   /// </summary>
   private DateTime DateAtContentOrigin { get; set; }

   private DrawingContainer ItemContainer { get; }

   private DrawingContainer TickContainer { get; }

   /// <summary>
   /// Bounds width divided by the range duration in seconds. It is refreshed in UpdateChildren and
   /// on each content layout change.
   /// </summary>
   public float VisiblePointsPerSecond { get; private set; }

   /// <summary>
   /// Changed by SetVisibleRange and by panning through HandleContentLayoutChanged. Drawing is
   /// skipped while it isn't valid.
   /// </summary>
   public DateTimeRange VisibleRange { get; private set; }

   public TimelineContentContainer ContentContainer { get; }

   /// <summary>
   /// Candidate tick intervals in seconds, in descending order. GetTickInterval takes the first one
   /// below the minimum.
   /// </summary>
   private static IReadOnlyArray<float> TickIntervalThresholds { get; } = new float[]{
      31536000000,
      15768000000,
      6307200000,
      3153600000,
      1576800000,
      788400000,
      315360000,
      157680000,
      63072000,
      31536000,
      15552000,
      10368000,
      7776000,
      5184000,
      2592000,
      1728000,
      864000,
      432000,
      172800,
      86400,
      43200,
      21600,
      10800,
      7200,
      3600,
      1800,
      900,
      600,
      300,
      180,
      120,
      60,
      30,
      15,
      5,
      3,
      1,
      0.5f,
      0.25f,
      0.1f
   }.AsReadOnlyArray();
}
