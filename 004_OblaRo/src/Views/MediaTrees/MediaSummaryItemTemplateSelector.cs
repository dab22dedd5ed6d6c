using System.Windows;
using System.Windows.Controls;

using OblaRo.ViewModels.MediaTrees;

namespace OblaRo.Views.MediaTrees
{
	/// <summary>
	/// Provides a data template selector for media summary items.
	/// </summary>
	public class MediaSummaryItemTemplateSelector
		:DataTemplateSelector
	{
  	// MARK: - Functions

    public override DataTemplate SelectTemplate(object obj, DependencyObject container)
    {
      // Items of any other type fall through to the base selector.
      var item = obj as IMediaSummaryItemViewModel;

      if (item != null)
      {
        var host = container as FrameworkElement;

        if (host != null)
        {
          // Each Category value needs a DataTemplate resource keyed by it in the container's
          // scope. Otherwise the base selector decides.
          var template = host.TryFindResource(item.Category) as DataTemplate;
          
          if (template != null) return template;
        }
      }

      return base.SelectTemplate(obj, container);
    } // SelectTemplate
	} // class MediaSummaryItemTemplateSelector
} // namespace OblaRo.Views.MediaTrees
