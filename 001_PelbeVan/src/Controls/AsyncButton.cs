using System.Windows;
using System.Windows.Controls;
using ZendeRix.Models;

namespace PelbeVan.Controls
{
    /// <summary>
    /// A button that runs an async command on click. It is disabled while the command runs, so a
    /// second click cannot start it again before the first run has ended.
    /// </summary>
    public class AsyncButton : Button
    {
        public static readonly DependencyProperty AsyncCommandProperty =
            DependencyProperty.Register(nameof(AsyncCommand), typeof(IAsyncCommand), typeof(AsyncButton));

        /// <summary>Run with CommandParameter after the Click handlers and the plain Command.</summary>
        public IAsyncCommand AsyncCommand
        {
            get => (IAsyncCommand)GetValue(AsyncCommandProperty);
            set => SetValue(AsyncCommandProperty, value);
        }

        bool _running;

        protected override bool IsEnabledCore => base.IsEnabledCore && !_running;

        protected override async void OnClick()
        {
            base.OnClick();
            var command = AsyncCommand;
            if (_running || command == null || !command.CanExecute(CommandParameter))
                return;
            _running = true;
            CoerceValue(IsEnabledProperty);
            try
            {
                await command.ExecuteAsync(CommandParameter);
            }
            finally
            {
                _running = false;
                CoerceValue(IsEnabledProperty);
            }
        }
    }
}
