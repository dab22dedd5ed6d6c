/*
 * Declares an empty class with no fields, members or behavior.
 */
#region Using Directives

using OblaRo.Graphics;
using OblaRo.Threading;
using SkiaSharp;

#endregion // Using Directives
namespace OblaRo.Graphics.Rendering;

public class SkiaResourceCache
{
}
