// Stand-in for QuestPDF (not served here): the library-wide settings OblaRo sets.
namespace QuestPDF;

public static class Settings
{
    public static int DocumentLayoutExceptionThreshold { get; set; }

    public static bool EnableCaching { get; set; }

    public static bool EnableDebugging { get; set; }
}
