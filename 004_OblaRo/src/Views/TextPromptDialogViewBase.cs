/*
 * Abstract base that types text prompt dialog views to ITextPromptDialogViewModel via
 * DialogViewBase, adding no members.
 */
using OblaRo.ViewModels;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Markup;
using OblaRo.Models;



namespace OblaRo.Views
{
  public abstract class TextPromptDialogViewBase : DialogViewBase<ITextPromptDialogViewModel>
  {
    protected TextPromptDialogViewBase()
    {
    }
  }

}
