/*
 * Maps help topics to URIs under a lock. SetHelpTopics replaces the whole map and then invalidates
 * all commands. HasTopic reports false for every topic unless an online help-links feature is on,
 * and GetTopicUri relies on HasTopic, so it returns null in the same cases.
 */
namespace OblaRo.Services;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IHelpDirectory))]
public class HelpDirectory : ServiceBase, IHelpDirectory
{
    private Dictionary<HelpTopic, string> HelpTopics { get; } = [];

    public HelpDirectory(ICommandManager commandManager, Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext)
    {
        CommandManager = commandManager;
    }
    public string GetTopicUri(HelpTopic topic)
    {
        using (TimedLocker.Lock(SyncLock))
        {
            // Returns null for unknown topics and whenever both online help features are off,
            // instead of throwing.
            if(HasTopic(topic) == false)
            {
                return null;
            }
            return HelpTopics[topic];
        }
    }
    public bool HasTopic(HelpTopic topic)
    {
        // Checked before taking the lock. With neither feature on, the map's contents are ignored.
        if (Globals.HasFeature(Feature.HelpLinks_OnlineDynamic) == false && Globals.HasFeature(Feature.HelpLinks_OnlineStatic) == false)
        {
            return false;
        }
        using (TimedLocker.Lock(SyncLock))
        {
            return HelpTopics.ContainsKey(topic);
        }
    }
    public void SetHelpTopics(ICollection<HelpTopicUri> topics)
    {
        using (TimedLocker.Lock(SyncLock))
        {
            // Topic names are parsed ignoring case. Unknown names and blank URIs are skipped, and
            // for a repeated topic only the first valid entry is kept.
            HelpTopics.Clear();
            foreach (var helpUri in topics)
            {
                if (Enum.TryParse<HelpTopic>(helpUri.HelpTopic, true, out var key) && HelpTopics.ContainsKey(key) == false)
                {
                    if (string.IsNullOrWhiteSpace(helpUri.Uri) == false)
                    {
                        HelpTopics.Add(key, helpUri.Uri);
                    }
                }
            }
        }
        // Runs after the lock is released, once the new map is complete.
        CommandManager.InvalidateAll();
    }
    private ICommandManager CommandManager { get; }
}
