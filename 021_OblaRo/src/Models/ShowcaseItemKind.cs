/*
 * Kinds of showcase item: video, article, tip or link.
 */
namespace OblaRo.Models
{
    public enum ShowcaseItemKind
    {
        Video,

        Article,

        Tip,

        Link,
    }
}
