/*
 * Three choices: do nothing, scroll to added items, or scroll unless presenting.
 */
namespace OblaRo.Settings;

public enum MediaBarAddToTargetNotebookBehavior
{
    Nothing,
    ScrollToManuallyAddedItems,
    ScrollToManuallyAddedItemsIfNotPresenting
}
