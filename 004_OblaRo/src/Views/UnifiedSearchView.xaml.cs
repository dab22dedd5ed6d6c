/*
 * Base for the search view, shown as a non-modal window.
 */
using System.Windows;
using System.Windows.Controls;
using OblaRo.ViewModels;

namespace OblaRo.Views;

[WindowPresentation(Modal = false)]
public abstract class UnifiedSearchViewBase : DialogViewBase<IUnifiedSearchViewModel>;
