using System;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace OblaRo.Graphics.Rendering;

/// <summary>
/// Groups same-colour fills so that one member draws for all of them; it is built the same way as
/// BackdropGroups, but keyed on the full KeyOf string instead of the group name alone.
/// </summary>
public sealed class FillGroups
{
   public static FillGroups None { get; } = new(null, null);

   readonly Dictionary<Id<Visual>, ImmutableArray<Visual>>? _painters;
   readonly HashSet<Id<Visual>>? _members;

   /// <summary>
   /// A node that can join a fill group: a named solid-color fill with no
   /// stroke, underlay or reveal, an inherited layout and no children.
   /// </summary>
   public static bool IsGroupable(Visual visual)
   {
      // Anything beyond a bare solid fill, such as a stroke, underlay, reveal, own layout or
      // children, would draw pixels the painter cannot reproduce.
      return visual.Style.Fill is Brush.SolidColor {Group: not null}
         && !visual.Style.HasStroke
         && visual.Style.Underlay is null
         && visual.Style.Reveal is null
         && visual.Layout is Layout.Inherited
         && visual.Children.Length == 0;
   }

   /// <summary>
   /// Two members of a fill group with the same key draw the same pixels:
   /// same group, color, blend mode and opacity.
   /// </summary>
   public static string KeyOf(Visual visual)
   {
      var fill = (Brush.SolidColor)visual.Style.Fill;

      // Same group but a different colour, blend mode or opacity gives a different key, so one
      // group name can split into several painters.
      return $"{fill.Group}|{fill.Color}|{visual.Style.BlendMode}|{visual.Style.Opacity}";
   }

   /// <summary>
   /// Finds each fill group's painter (its last drawn member, in form order)
   /// and the members subordinate to it.
   /// </summary>
   public static FillGroups Resolve(
      ImmutableArray<Visual> children,
      Func<Visual, bool> isDrawn)
   {
      Dictionary<string, List<Visual>>? groups = null;

      foreach (Visual child in children)
      {
         // Only visible, non-transparent children that will actually be drawn take part, so the
         // painter is always one that really draws.
         if (!IsGroupable(child) || !child.IsVisible || child.Opacity <= 0f || !isDrawn(child))
         {
            continue;
         }

         string key = KeyOf(child);

         groups ??= new Dictionary<string, List<Visual>>(StringComparer.Ordinal);

         if (!groups.TryGetValue(key, out List<Visual>? members))
         {
            groups.Add(key, members = []);
         }

         members.Add(child);
      }

      if (groups is null)
      {
         return None;
      }

      var painters = new Dictionary<Id<Visual>, ImmutableArray<Visual>>();
      var membership = new HashSet<Id<Visual>>();

      foreach (List<Visual> members in groups.Values)
      {
         if (members.Count < 2)
         {
            continue;
         }

         // The painter is the last member in child order, and its array also contains itself.
         painters.Add(members[^1].Id, [.. members]);

         // Members before the painter are recorded as subordinate; a single-member group adds
         // nothing here.
         for (int index = 0; index < members.Count - 1; index++)
         {
            membership.Add(members[index].Id);
         }
      }

      return new FillGroups(painters, membership);
   }

   /// <summary>
   /// A node's role in the groups: the painter, subordinate to a painter, or
   /// standalone (no group, or a group of one).
   /// </summary>
   public FillGroupRole GetRole(Id<Visual> id, out ImmutableArray<Visual> members)
   {
      if (_painters is not null
         && _painters.TryGetValue(id, out ImmutableArray<Visual> painted))
      {
         members = painted;

         return FillGroupRole.Painter;
      }

      members = default;

      // Ids not present in either collection, including every id when this is None, come back as
      // Standalone.
      return _members is not null && _members.Contains(id)
         ? FillGroupRole.Member
         : FillGroupRole.Standalone;
   }

   FillGroups(
      Dictionary<Id<Visual>, ImmutableArray<Visual>>? painters,
      HashSet<Id<Visual>>? members)
   {
      _painters = painters;
      _members = members;
   }
}
