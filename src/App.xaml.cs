using System.Windows;

namespace VelnoNix;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
}
