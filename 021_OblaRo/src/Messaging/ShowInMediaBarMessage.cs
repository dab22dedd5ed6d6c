/*
 * Asks the media bar to show a case record, optionally through a tree ancestor; every flag
 * defaults to false. Some properties have different names from their parameters: treeAncestor
 * fills Ancestor, and doNotChangeMediaBarTab fills DoNotChangeTab.
 */
namespace OblaRo.Messaging;

public class ShowInMediaBarMessage : MediaBarMessage
{
    public ShowInMediaBarMessage(ICaseRecord record, ICaseRecord? treeAncestor = null, bool bringToTop = false, bool doNotChangeMediaBarTab = false,
        bool doNotExpand = false, bool ignoreFocus = false, bool showInViewer = false)
    {
        Record           = record;
        Ancestor         = treeAncestor;
        BringToTop       = bringToTop;
        DoNotChangeTab   = doNotChangeMediaBarTab;
        DoNotExpand      = doNotExpand;
        IgnoreFocus      = ignoreFocus;
        ShowInViewer     = showInViewer;
    }

    public bool DoNotExpand { get; }
    public bool DoNotChangeTab { get; }
    public bool BringToTop { get; }
    public bool IgnoreFocus { get; }
    public bool ShowInViewer { get; }
    public ICaseRecord? Ancestor { get; }
    public ICaseRecord Record { get; }
}
