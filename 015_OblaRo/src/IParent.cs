using OblaRo.Collections;

namespace OblaRo;

/// <summary>
/// A hierarchic object with strongly typed children.
/// </summary>
/// <typeparam name="TChild">Child type.</typeparam>
public interface IParent<out TChild> : IParent, IHasChildren, IHierarchic
   where TChild : IChild
{
   /// <summary>
   /// The children of this object.
   /// </summary>
   IReadOnlyArray<TChild> Children { get; }
}

/// <summary>
/// A hierarchic object with children, whatever their type.
/// </summary>
public interface IParent : IHasChildren
{
}
