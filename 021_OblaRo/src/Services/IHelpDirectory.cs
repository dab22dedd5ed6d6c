/*
 * Declares help-topic lookups, by URI and by presence, over topics supplied through SetHelpTopics.
 */
using System.Collections.Generic;
using OblaRo.Models;

namespace OblaRo.Services
{
    public interface IHelpDirectory
    {
        string GetTopicUri(HelpTopic topic);
        bool HasTopic(HelpTopic topic);
        void SetHelpTopics(ICollection<HelpTopicUri> topics);
    }
}
