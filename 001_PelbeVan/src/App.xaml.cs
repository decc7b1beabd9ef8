using System.Windows;

namespace PelbeVan
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Start(e);
        }

        /// <summary>The start itself, in Start/App.Start.cs.</summary>
        partial void Start(StartupEventArgs e);
    }
}
