/*
 * Declares a single method that receives one string line to append.
 */
namespace OblaRo;

public interface ILineSink
{
    void AppendLine(string line);
}
