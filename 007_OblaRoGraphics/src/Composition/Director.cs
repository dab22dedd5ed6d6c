/*
 * Declares Director, an empty class with a parameterless constructor that does nothing.
 */
namespace OblaRo.Graphics.Composition;

public class Director
{
    public Director()
    {
    }
}
