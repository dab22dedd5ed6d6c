/*
 * Generic shape base that creates blank instances of its concrete TSelf type and exposes a typed
 * Clone by casting the untyped clone.
 */
using Autofac;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Spatial;

namespace OblaRo.Drawing.Shapes;

public abstract class Shape<TSelf> : Shape, ICanClone<TSelf>
    where TSelf : Shape<TSelf>, new()
{
    protected Shape()
    {
    }

    protected Shape(IReadOnlyArray<Point> points) : base(points)
    {
    }

    public override Shape CloneEmpty()
    {
        return new TSelf();
    }

    TSelf ICanClone<TSelf>.Clone(bool deepCopy)
    {
        return (TSelf)Clone(deepCopy);
    }
}
