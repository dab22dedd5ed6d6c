/*
 * Extends the record command parameter with two settable publish flags, both false until set.
 */
using OblaRo.ViewModels.Presentation;
using OblaRo.Models;

namespace OblaRo.Commands.Presentation;

public class PublishCommandParameter : RecordCommandParameter, IPublishCommandParameter
{
    public bool PublishSinglePaneAsFull { get; set; }
    public bool FindRecordsIfNone { get; set; }
}
