namespace OblaRo;

/// <summary>
/// Which relatives in a hierarchy to include.
/// </summary>
[Flags]
public enum RelationScope
{
   /// <summary>
   /// The root of the hierarchy.
   /// </summary>
   Root = 1,

   /// <summary>
   /// All ancestors, including the root and the parent.
   /// </summary>
   Ancestors = 7,

   /// <summary>
   /// The parent.
   /// </summary>
   Parent = 4,

   /// <summary>
   /// The current item.
   /// </summary>
   Current = 8,

   /// <summary>
   /// The children.
   /// </summary>
   Children = 16,

   /// <summary>
   /// All descendants, including the children.
   /// </summary>
   Descendants = 48,

   /// <summary>
   /// The current item and its ancestors.
   /// </summary>
   CurrentAndAncestors = Current | Ancestors,

   /// <summary>
   /// The current item and its descendants.
   /// </summary>
   CurrentAndDescendants = Current | Descendants,

   /// <summary>
   /// Extended relatives.
   /// </summary>
   Extended = 64,

   /// <summary>
   /// Everything.
   /// </summary>
   All = 127,

   /// <summary>
   /// The parent's other children.
   /// </summary>
   Siblings = 128,
}
