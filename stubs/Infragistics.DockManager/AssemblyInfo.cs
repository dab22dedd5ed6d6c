// Stand-in for Infragistics' WPF dock manager (not served here): the XAML namespace its callers use.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://infragistics.com/DockManager", "Infragistics.Windows.DockManager")]
[assembly: XmlnsDefinition("http://infragistics.com/DockManager", "Infragistics.Windows.DockManager.Events")]
[assembly: XmlnsPrefix("http://infragistics.com/DockManager", "igDock")]
