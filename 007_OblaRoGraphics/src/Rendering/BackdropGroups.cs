using System;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace OblaRo.Graphics.Rendering;

public sealed class BackdropGroups
{
   /// <summary>
   /// Shared empty result that Resolve returns when no child qualifies, so a frame with no groups
   /// allocates nothing.
   /// </summary>
   public static BackdropGroups None { get; } = new(null, null);

   readonly Dictionary<Id<Visual>, ImmutableArray<Visual>>? _painters;
   readonly HashSet<Id<Visual>>? _members;

   /// <summary>
   /// A node that can join a backdrop group: an inverted backdrop fill with a
   /// named group and an inherited layout.
   /// </summary>
   public static bool IsGroupable(Visual visual)
   {
      return visual.Style.Fill is Brush.Backdrop {Invert: true, Group: not null}
         && visual.Layout is Layout.Inherited;
   }

   /// <summary>
   /// Finds each backdrop group's painter (its last drawn member, in form
   /// order) and the members subordinate to it.
   /// </summary>
   public static BackdropGroups Resolve(
      ImmutableArray<Visual> children,
      Func<Visual, bool> isDrawn)
   {
      Dictionary<string, List<Visual>>? groups = null;

      foreach (Visual child in children)
      {
         // Hidden, fully transparent and undrawn children are skipped so they can never become a
         // group's painter.
         if (!IsGroupable(child) || !child.IsVisible || child.Opacity <= 0f || !isDrawn(child))
         {
            continue;
         }

         // The cast holds because IsGroupable has just matched a Backdrop fill with a non-null
         // Group.
         string key = ((Brush.Backdrop)child.Style.Fill).Group!;

         // The dictionary is created only when the first qualifying child shows up, which keeps
         // the no-group path allocation-free.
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
         // The last member in child order paints for the whole group and gets every member, itself
         // included; a group of one gets no painter entry and stays standalone.
         if (members.Count > 1)
         {
            painters.Add(members[^1].Id, [.. members]);
         }

         // Every member except the last is marked subordinate, so its own draw can be skipped in
         // favour of the painter.
         for (int index = 0; index < members.Count - 1; index++)
         {
            membership.Add(members[index].Id);
         }
      }

      return new BackdropGroups(painters, membership);
   }

   /// <summary>
   /// A node's role in the groups: the painter, subordinate to a painter, or
   /// standalone (no group, or a group of one).
   /// </summary>
   public BackdropGroupRole GetRole(Id<Visual> id, out ImmutableArray<Visual> members)
   {
      if (_painters is not null
         && _painters.TryGetValue(id, out ImmutableArray<Visual> painted))
      {
         members = painted;

         return BackdropGroupRole.Painter;
      }

      members = default;

      return _members is not null && _members.Contains(id)
         ? BackdropGroupRole.Member
         : BackdropGroupRole.Standalone;
   }

   BackdropGroups(
      Dictionary<Id<Visual>, ImmutableArray<Visual>>? painters,
      HashSet<Id<Visual>>? members)
   {
      _painters = painters;
      _members = members;
   }
}
