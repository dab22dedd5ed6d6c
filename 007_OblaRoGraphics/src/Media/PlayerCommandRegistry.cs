using System.Runtime.CompilerServices;

namespace OblaRo.Graphics.Media;

/// <summary>
/// Exclusive command ownership of players: the first commander to ask owns a player until it
/// releases it, and no other commander may pause or play it meanwhile.
/// </summary>
public static class PlayerCommandRegistry
{
    private static readonly ConditionalWeakTable<IAudiovisualSessionPlayer, object> Owners = new();
    private static readonly object Gate = new();

    /// <summary>
    /// Whether <paramref name="token"/> may command the player; an unowned player becomes owned
    /// by the token.
    /// </summary>
    public static bool CanCommand(IAudiovisualSessionPlayer player, object token)
    {
        lock (Gate)
        {
            if (Owners.TryGetValue(player, out var owner))
                return ReferenceEquals(owner, token);
            Owners.Add(player, token);
            return true;
        }
    }

    /// <summary>Whether some commander owns the player.</summary>
    public static bool IsCommanded(IAudiovisualSessionPlayer player)
    {
        lock (Gate)
            return Owners.TryGetValue(player, out _);
    }

    /// <summary>
    /// Gives up the token's ownership; a player owned by another token is left alone.
    /// </summary>
    public static void Release(IAudiovisualSessionPlayer player, object token)
    {
        lock (Gate)
        {
            if (Owners.TryGetValue(player, out var owner) && ReferenceEquals(owner, token))
                Owners.Remove(player);
        }
    }
}
