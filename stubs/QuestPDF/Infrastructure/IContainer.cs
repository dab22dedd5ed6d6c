// Stand-in for QuestPDF (not served here): a slot of a page that holds one piece of content.
namespace QuestPDF.Infrastructure;

public interface IContainer
{
}
