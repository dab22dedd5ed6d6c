// Stand-in for MvvmCross' WPF platform (not served here): the window base of MvvmCross views.
using System.Windows;

namespace MvvmCross.Platforms.Wpf.Views;

public class MvxWindow : Window
{
}
