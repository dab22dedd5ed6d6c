/*
 * Adds sidebar display of case records to a media tab view model whose sidebar type is TSidebar.
 * ShowInSidebar gets records from GetRecordsForSidebar and falls back to all records when the
 * selection gives none. It then reloads the last open TSidebar, or opens a new sidebar through the
 * command that derived classes supply.
 */
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Models;

namespace OblaRo.ViewModels.MediaTrees
{
    /**
<summary>Provides an abstract base class for a media tab view model.</summary>
<typeparam name="TRoot">The type of the root view model.</typeparam>
<typeparam name="TSidebar">The type of the sidebar view model.</typeparam>
*/
    public abstract class MediaTabViewModelBase<TRoot, TSidebar>
        : MediaTabViewModelBase<TRoot>
        where TRoot : class, ICaseRecord
        where TSidebar : class, IMediaSidebarViewModel
    {


        /// <summary>
        /// Supplies the command that opens a new sidebar when none can be reused.
        /// </summary>
        protected abstract ICommand<IShowMediaSidebarViewCommandParameter> GetSidebarCommand();


        protected MediaTabViewModelBase(IMediaTreeContext<TRoot> mediaTreeContext) : base(mediaTreeContext)
        {
        }


        public virtual async Task ShowInSidebar(MediaSidebarOptions option)
        {
            var showAllRecords = (option.HasFlag(MediaSidebarOptions.SelectedRecordFlag) == false);
            var records = GetRecordsForSidebar(option);
            
            // An empty selection result switches to all records and clears the flag, so the
            // records and showAllRecords agree.
            if (records.Count == 0 && showAllRecords == false)
            {
                showAllRecords = true;
                option &= ~MediaSidebarOptions.SelectedRecordFlag;
                records = GetRecordsForSidebar(option);
            }

            if (option.HasFlag(MediaSidebarOptions.NewSidebarFlag) == false)
            {
                // Unless NewSidebarFlag is set, the most recently added TSidebar is reloaded and
                // the method returns without running the command.
                var sidebar = NavigationService.MediaBar.Sidebars.OfType<TSidebar>().LastOrDefault();
                if (sidebar is not null)
                {
                    await sidebar.Reload(records, showAllRecords, false);

                    return;
                }
            }

            var command = GetSidebarCommand();
            // The new sidebar receives a deep clone of the settings, not the tab's own instance.
            var parameter = new ShowMediaSidebarViewCommandParameter()
            {
                Settings = ViewModelContext.Settings.Clone(deepCopy: true),
                Records = records,
                ShowAllRecords = showAllRecords
            };

            await command.Execute(parameter);
        }


        protected virtual IReadOnlyArray<ICaseRecord> GetRecordsForSidebar(MediaSidebarOptions options)
        {
            if (options.HasFlag(MediaSidebarOptions.SelectedRecordFlag))
            {
                IReadOnlyArray<ITreeRecordViewModel> items = TreeItems.SelectedDescendants;

                // Climbs from the first selected item through its parents until every item wraps a
                // TRoot, or the set is empty.
                while ((items.Count > 0) &&
                       items.All
                                (s => s.Item.GetAttachmentOrSelf(false) is TRoot) == false)
                {
                    items = items[0].Parent.AsReadOnlyArrayOfWhereNotNull();
                }

                // Returns the item's own Item, not the attachment used in the test above.
                var root = items.FirstOrDefault()?.Item;

                if (root is not null)
                {
                    return ReadOnlyArray.AsReadOnlyArrayOf<ICaseRecord>(root);
                }
            }

            // Used with no selection flag or no root: every tree item's record, skipping nulls.
            return TreeItems
                        .ReadOnly
                        .SelectToReadOnlyWhereNotNull(i => i.Item);
        }
    }
}
