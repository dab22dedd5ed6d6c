/*
 * Picks the WorkspaceItemTemplate resource for toolbar items that are Option<Workspace>, otherwise
 * defers to the default selection.
 */
using System.Windows;
using System.Windows.Controls;
using OblaRo.Models;

namespace OblaRo.Views;

public class ToolbarItemTemplateSelector : DataTemplateSelector
{
  public override DataTemplate SelectTemplate( object item, DependencyObject container )
  {
    // アイテムが Workspace であるかチェック
    if ( item is Option<Models.Workspace> )
    {
      // 親リソースから WorkspaceItemTemplate を探す
      if ( container is FrameworkElement element && element.TryFindResource( "WorkspaceItemTemplate" ) is DataTemplate template )
      {
        return template;
      }
    }

    // 条件に一致しない場合はデフォルトのテンプレートを使用
    return base.SelectTemplate( item, container );
  }
}
