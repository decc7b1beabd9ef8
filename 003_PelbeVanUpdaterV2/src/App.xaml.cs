using System.Windows;

namespace PelbeVan_UpdaterV2
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
