using System.Windows;

namespace ArterialBleedoutModifierTool
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }

}
