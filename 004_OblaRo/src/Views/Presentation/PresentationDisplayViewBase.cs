/*
 * Abstract window base that ties presentation display windows to IPresentationDisplayViewModel.
 */
using System.Windows;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Views.Presentation;

public abstract class PresentationDisplayViewBase : WindowViewBase<IPresentationDisplayViewModel>
{

}
