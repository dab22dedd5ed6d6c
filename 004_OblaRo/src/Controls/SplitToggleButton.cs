/*
 * A toggle button split in two. A templated inner part (PART_Button) runs MainButtonCommand, while
 * clicks on the control itself open or close a drop-down ContextMenu placed below it. Dependency
 * properties carry the menu, the commands and the flags, and OnPropertyChanged pushes command
 * changes into the inner part; the menu's Opened and Closed events keep IsMenuOpen in step. Wiring
 * of the inner part takes effect only once OnApplyTemplate has run. Check state is mirrored
 * between the control and its part, with a flag that stops the mirroring from recursing, and an
 * automation peer exposes the menu as expand/collapse.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace OblaRo.Controls;

/// <summary>
/// The code looks this part up as a ButtonBase for commands and as a ToggleButton for click and
/// check wiring, so a part that is not a ToggleButton gets only its command and parameter.
/// </summary>
[TemplatePart(Name="PART_Button", Type=typeof(ButtonBase))]
public class SplitToggleButton : ToggleButton
{
    #region '' DependencyProperty Fields ''

    /// <summary>
    /// When true, CanExecuteChanged on MainButtonCommand no longer changes IsEnabled (see
    /// HandleCommandCanExecuteChanged).
    /// </summary>
    public static readonly DependencyProperty ForceEnabledProperty = DependencyProperty.Register("ForceEnabled", typeof(bool), typeof(SplitToggleButton), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// Unless this is true, OnChecked forces the check state back to false, so the control never
    /// stays checked.
    /// </summary>
    public static readonly DependencyProperty IsCheckableProperty = DependencyProperty.Register("IsCheckable", typeof(bool), typeof(SplitToggleButton), new UIPropertyMetadata(false));
    /// <summary>
    /// Set by SetDropDownOpen, by the menu's Opened and Closed handlers, and again when the control
    /// becomes visible.
    /// </summary>
    public static readonly DependencyProperty IsMenuOpenProperty = DependencyProperty.Register("IsMenuOpen", typeof(bool), typeof(SplitToggleButton), new UIPropertyMetadata(false));
    /// <summary>
    /// When true, a click on the inner part opens the menu, the check state stays false, and
    /// automation reports a Menu instead of a SplitButton.
    /// </summary>
    public static readonly DependencyProperty IsMenuOnlyProperty = DependencyProperty.Register("IsMenuOnly", typeof(bool), typeof(SplitToggleButton), new UIPropertyMetadata(false));
    /// <summary>
    /// Its callback wires Opened and Closed on each newly assigned menu.
    /// </summary>
    public static readonly DependencyProperty DropDownContextMenuProperty = DependencyProperty.Register("DropDownContextMenu", typeof(ContextMenu), typeof(SplitToggleButton), new UIPropertyMetadata(null, OnDropDownMenuChanged));
    public static readonly DependencyProperty ImageProperty = DependencyProperty.Register("Image", typeof(FrameworkElement), typeof(SplitToggleButton));
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(SplitToggleButton));
    public static readonly DependencyProperty TargetProperty = DependencyProperty.Register("Target", typeof(UIElement), typeof(SplitToggleButton));
    public static readonly DependencyProperty MainButtonCommandParameterProperty = DependencyProperty.Register("MainButtonCommandParameter", typeof(object), typeof(SplitToggleButton), new FrameworkPropertyMetadata(null));
    public static readonly DependencyProperty MainButtonCommandProperty = DependencyProperty.Register("MainButtonCommand", typeof(ICommand), typeof(SplitToggleButton), new FrameworkPropertyMetadata(null));
    public static readonly DependencyProperty DropDownButtonCommandProperty = DependencyProperty.Register("DropDownButtonCommand", typeof(ICommand), typeof(SplitToggleButton), new FrameworkPropertyMetadata(null));
    public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(SplitToggleButton));
    public static readonly DependencyProperty MenuItemTemplateProperty = DependencyProperty.Register("MenuItemTemplate", typeof(DataTemplate), typeof(SplitToggleButton));
    /// <summary>
    /// Its callback copies any new non-null value into the control's own Template.
    /// </summary>
    public static readonly DependencyProperty ToggleButtonTemplateProperty = DependencyProperty.Register("ToggleButtonTemplate", typeof(ControlTemplate), typeof(SplitToggleButton), new UIPropertyMetadata(null, OnToggleButtonTemplateChanged));

    #endregion

    #region '' Private Members ''

    /// <summary>
    /// True while OnChecked writes IsChecked on the control and its part. The Checked and Unchecked
    /// events those writes raise come back into OnChecked and return at once instead of recursing.
    /// </summary>
    private bool _checking;

    #endregion

    #region '' Events ''

    public event EventHandler? DropDownOpened;

    /// <summary>
    /// The delegate is copied to a local, so it cannot become null between the check and the call.
    /// </summary>
    private void RaiseDropDownOpened()
    {
        var handler = DropDownOpened;
        if (handler != null)
            handler(this, EventArgs.Empty);
    }

    #endregion

    #region '' Public Properties ''

    public ContextMenu? DropDownContextMenu
    {
        get => GetValue(DropDownContextMenuProperty) as ContextMenu;
        set => SetValue(DropDownContextMenuProperty, value);
    }

    public FrameworkElement? Image
    {
        get => GetValue(ImageProperty) as FrameworkElement;
        set => SetValue(ImageProperty, value);
    }

    public string? Text
    {
        get => GetValue(TextProperty) as string;
        set => SetValue(TextProperty, value);
    }

    public UIElement? Target
    {
        get => GetValue(TargetProperty) as UIElement;
        set => SetValue(TargetProperty, value);
    }

    public ICommand? MainButtonCommand
    {
        get => GetValue(MainButtonCommandProperty) as ICommand;
        set => SetValue(MainButtonCommandProperty, value);
    }

    public object? MainButtonCommandParameter
    {
        get => GetValue(MainButtonCommandParameterProperty);
        set => SetValue(MainButtonCommandParameterProperty, value);
    }

    public ICommand? DropDownButtonCommand
    {
        get => GetValue(DropDownButtonCommandProperty) as ICommand;
        set => SetValue(DropDownButtonCommandProperty, value);
    }

    public IEnumerable? ItemsSource
    {
        get => GetValue(ItemsSourceProperty) as IEnumerable;
        set => SetValue(ItemsSourceProperty, value);
    }

    public DataTemplate? MenuItemTemplate
    {
        get => GetValue(MenuItemTemplateProperty) as DataTemplate;
        set => SetValue(MenuItemTemplateProperty, value);
    }

    /// <summary>
    /// The template of the toggle part; setting it makes it the button's own template.
    /// </summary>
    public ControlTemplate? ToggleButtonTemplate
    {
        get => GetValue(ToggleButtonTemplateProperty) as ControlTemplate;
        set => SetValue(ToggleButtonTemplateProperty, value);
    }

    /// <summary>
    /// The element whose context menu holds the menu items: the button itself.
    /// </summary>
    public FrameworkElement MenuItemContainer => this;

    public bool IsCheckable
    {
        get => ((bool)GetValue(IsCheckableProperty));
        set => SetValue(IsCheckableProperty, value);
    }

    public bool IsMenuOpen
    {
        get => ((bool)GetValue(IsMenuOpenProperty));
        set => SetValue(IsMenuOpenProperty, value);
    }

    public bool IsMenuOnly
    {
        get => ((bool)GetValue(IsMenuOnlyProperty));
        set => SetValue(IsMenuOnlyProperty, value);
    }

    public bool ForceEnabled
    {
        get => ((bool)GetValue(ForceEnabledProperty));
        set => SetValue(ForceEnabledProperty, value);
    }

    #endregion

    #region '' Private Methods ''

    /// <summary>
    /// A null new value leaves Template as it is, so clearing ToggleButtonTemplate does not clear
    /// the control's template.
    /// </summary>
    private static void OnToggleButtonTemplateChanged(DependencyObject sender, DependencyPropertyChangedEventArgs ev)
    {
        if (sender is SplitToggleButton self && ev.NewValue is ControlTemplate template)
            self.Template = template;
    }

    /// <summary>
    /// Handlers are added to each new menu so that IsMenuOpen follows the menu even when it closes
    /// on its own, such as on a click outside it.
    /// </summary>
    private static void OnDropDownMenuChanged(DependencyObject sender, DependencyPropertyChangedEventArgs ev)
    {
        if (sender is not SplitToggleButton self)
            return;

        if (ev.NewValue is not ContextMenu newMenu)
            return;

        newMenu.Opened += (s, e) =>
        {
            // DropDownOpened is raised before IsMenuOpen becomes true.
            self.RaiseDropDownOpened();
            self.IsMenuOpen = true;
        };
        newMenu.Closed += (s, e) => { self.IsMenuOpen = false; };
    }

    /// <summary>
    /// Commands can only reach the part once the template exists. SetMainButtonCommand therefore
    /// runs here first, and it runs even when the part turns out not to be a ToggleButton and the
    /// rest is skipped.
    /// </summary>
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        SetMainButtonCommand();

        var mainButton = Template?.FindName("PART_Button", this) as ToggleButton;
        if (mainButton == null)
            return;

        // A click on the part opens the menu only in IsMenuOnly mode. Check changes on the part
        // and on the control both go through OnChecked, which keeps the two in step.
        mainButton.Click += OnButtonClick;
        mainButton.Checked += OnChecked;
        mainButton.Unchecked += OnChecked;

        Checked += OnChecked;
        Unchecked += OnChecked;

        IsVisibleChanged += OnIsVisibleChanged;
    }

    private void OnButtonClick(object sender, RoutedEventArgs e)
    {
        if (IsMenuOnly)
            OnClick();
    }

    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The menu may have opened or closed while the control was hidden, so IsMenuOpen is read
        // again from it; with no menu it becomes false.
        if (IsVisible)
            IsMenuOpen = DropDownContextMenu?.IsOpen ?? false;
    }

    /// <summary>
    /// The sender is either the part or the control, and its check state is copied to both.
    /// Example: with IsCheckable true and IsMenuOnly false, checking the part gives true, so
    /// IsChecked becomes true. With IsCheckable false, the same click gives false, so both are
    /// unchecked at once.
    /// </summary>
    private void OnChecked(object sender, RoutedEventArgs e)
    {
        if (_checking)
            return;

        if (sender is not ToggleButton toggleButtonSender)
            return;

        var mainButton = Template?.FindName("PART_Button", this) as ToggleButton;

        // A null (indeterminate) IsChecked counts as false.
        var value = IsMenuOnly || !IsCheckable || !toggleButtonSender.IsChecked.HasValue ? false : toggleButtonSender.IsChecked.Value;
        // The flag must be set before the writes, because setting IsChecked raises Checked or
        // Unchecked, which calls back into this method.
        _checking = true;
        IsChecked = value;

        if (mainButton != null)
            mainButton.IsChecked = value;

        _checking = false;
    }

    /// <summary>
    /// The returned peer adds the expand/collapse pattern for the drop-down on top of the toggle
    /// button peer.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer()
    {
        return new SplitToggleButtonAutomationPeer(this);
    }

    /// <summary>
    /// Command changes made after the template is applied are pushed into the part here.
    /// DropDownButtonCommand is also copied into the inherited Command property.
    /// </summary>
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == MainButtonCommandProperty)
            SetMainButtonCommand();

        if (e.Property == MainButtonCommandParameterProperty)
            SetMainButtonCommandParameter();

        if (e.Property == DropDownButtonCommandProperty)
            Command = DropDownButtonCommand;
    }

    /// <summary>
    /// A click only flips the menu between open and closed. The base is not called, so the
    /// control's own check state is not toggled here.
    /// </summary>
    protected override void OnClick()
    {
        if (DropDownContextMenu is null)
            return;

        SetDropDownOpen(!DropDownContextMenu.IsOpen);
    }

    /// <summary>
    /// Opening runs DropDownButtonCommand first, with a null parameter. Placement is set to below
    /// this control on each call, and IsMenuOpen is set before the menu's IsOpen. With no menu,
    /// nothing happens.
    /// </summary>
    public void SetDropDownOpen(bool open)
    {
        if (DropDownContextMenu is null)
            return;

        if (open)
            DropDownButtonCommand?.Execute(null);

        DropDownContextMenu.PlacementTarget = this;
        DropDownContextMenu.Placement = PlacementMode.Bottom;
        IsMenuOpen = open;
        DropDownContextMenu.IsOpen = open;
    }

    private void SetMainButtonCommand()
    {
        var mainButton = Template?.FindName("PART_Button", this) as ButtonBase;
        if (mainButton == null)
            return;

        // The parameter is assigned before the command, so the part already holds the current
        // parameter when its Command changes.
        mainButton.CommandParameter = MainButtonCommandParameter;
        mainButton.Command = MainButtonCommand;

        if (MainButtonCommand is null)
            return;

        // Removing the handler before adding it keeps a single subscription when this runs again
        // for the same command, such as after a template is applied again.
        MainButtonCommand.CanExecuteChanged -= HandleCommandCanExecuteChanged;
        MainButtonCommand.CanExecuteChanged += HandleCommandCanExecuteChanged;
    }

    /// <summary>
    /// CanExecute for the current parameter is mirrored onto IsEnabled of the whole control, which
    /// includes its drop-down side. With ForceEnabled set, IsEnabled is left unchanged.
    /// </summary>
    private void HandleCommandCanExecuteChanged(object? sender, EventArgs e)
    {
        if (MainButtonCommand is null)
            return;

        var canExecute = MainButtonCommand.CanExecute(MainButtonCommandParameter);
        if (!ForceEnabled)
            IsEnabled = canExecute;
    }

    private void SetMainButtonCommandParameter()
    {
        // With no template, or a part that is not a ButtonBase, there is nothing to update.
        if (Template != null)
        {
            if (Template.FindName("PART_Button", this) is ButtonBase mainButton)
                mainButton.CommandParameter = MainButtonCommandParameter;
        }
    }

    #endregion

    #region '' SplitToggleButtonAutomationPeer ''

    /// <summary>
    /// The class name is taken from the owner's runtime type. Expand and Collapse map to
    /// SetDropDownOpen, and the expand state maps to IsMenuOpen.
    /// </summary>
    private class SplitToggleButtonAutomationPeer : ToggleButtonAutomationPeer, IExpandCollapseProvider
    {
        public SplitToggleButtonAutomationPeer(SplitToggleButton owner)
            : base(owner)
        {
        }

        protected override string GetClassNameCore()
        {
            return Owner.GetType().Name;
        }

        protected override AutomationControlType GetAutomationControlTypeCore()
        {
            if (Owner is not SplitToggleButton self)
                return base.GetAutomationControlTypeCore();

            // With IsMenuOnly true the control is reported as a Menu; otherwise it is a
            // SplitButton.
            return self.IsMenuOnly ? AutomationControlType.Menu : AutomationControlType.SplitButton;
        }

        private SplitToggleButton OwnerTyped
        {
            // The cast holds because the only constructor takes a SplitToggleButton.
            get { return (SplitToggleButton)Owner; }
        }

        public override object? GetPattern(PatternInterface patternInterface)
        {
            // The peer answers the ExpandCollapse pattern itself; every other pattern comes from
            // the base toggle button peer.
            if (patternInterface == PatternInterface.ExpandCollapse)
                return this;

            return base.GetPattern(patternInterface);
        }

        #region IExpandCollapseProvider Members

        ExpandCollapseState IExpandCollapseProvider.ExpandCollapseState
        {
            // Expanded and Collapsed follow IsMenuOpen, which the menu's Opened and Closed
            // handlers keep current.
            get { return OwnerTyped.IsMenuOpen ? ExpandCollapseState.Expanded : ExpandCollapseState.Collapsed; }
        }

        void IExpandCollapseProvider.Expand()
        {
            OwnerTyped.SetDropDownOpen(true);
        }

        void IExpandCollapseProvider.Collapse()
        {
            OwnerTyped.SetDropDownOpen(false);
        }

        #endregion
    }

    #endregion
}
