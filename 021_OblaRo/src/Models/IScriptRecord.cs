namespace OblaRo.Models;

/// <summary>
/// A script: an L1 record whose children are scenes, each showing an attached record.
/// </summary>
public interface IScriptRecord : IL1Media
{
}
