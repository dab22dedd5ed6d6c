/*
 * Code-behind for a timecode prompt dialog whose value field selects all its text when it gains
 * focus.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using Humanizer;
using OblaRo.ViewModels;

namespace OblaRo.Views
{
  /// <summary>
  /// TimecodePromptDialogView.xaml の相互作用ロジック
  /// </summary>
  [ServiceRegistration]
  public partial class TimecodePromptDialogView : TimecodePromptDialogViewBase
  {
    #region Constructor

    public TimecodePromptDialogView()
    {
      InitializeComponent();
    }

    #endregion


    #region Event Handlers

    // 稀に GotFocus でなくて Text の Binding でフォーカスイベントが呼ばれる
    private async void ValueField_GotFocus(object sender, RoutedEventArgs e)
    {
      // Selecting after a 100 ms delay rather than at once lets whatever moved focus, including
      // the Text binding case noted above, finish first so the selection survives.
      await System.Threading.Tasks.Task.Delay(100);
      ValueField.SelectAll();
    }

    #endregion

  }

  /// <summary>
  /// TimecodePromptDialogViewBase
  /// </summary>
  public abstract class TimecodePromptDialogViewBase : DialogViewBase<ITimecodePromptDialogViewModel>
  {
    protected TimecodePromptDialogViewBase()
    {
    }
  }
}
