/*
 * License activation dialog shown modally by App during startup. Each of the two view-model events
 * sets DialogResult true and closes the window; App then reads IsActivated and ContinuedAsTrial to
 * decide whether launch may continue. Closing the window any other way leaves DialogResult unset,
 * so a required activation refuses the launch.
 */
using Lantanix.Prompter.UI.ViewModels;
using System.Windows;

namespace Lantanix.Prompter.UI.Views
{
    /// <summary>
    /// Окно активации лицензии
    /// </summary>
    public partial class ActivationWindow : Window
    {
        /// <summary>
        /// Kept so the handlers attached in the constructor can be detached in OnClosing.
        /// </summary>
        private readonly ActivationViewModel _viewModel;
        
        /// <summary>
        /// Результат активации (true если активирована успешно)
        /// </summary>
        public bool IsActivated => _viewModel?.IsActivated == true;
        
        /// <summary>
        /// Результат продолжения пробного использования
        /// </summary>
        public bool ContinuedAsTrial { get; private set; }
        
        public ActivationWindow(ActivationViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = viewModel;
            
            // Подписываемся на события ViewModel
            _viewModel.ActivationSuccessful += OnActivationSuccessful;
            _viewModel.CloseRequested += OnCloseRequested;
            
            // Устанавливаем фокус на поле ввода ключа
            CodeTextBox.Focus();
        }
        
        private void OnActivationSuccessful(object? sender, System.EventArgs e)
        {
            DialogResult = true;
            Close();
        }
        
        private void OnCloseRequested(object? sender, System.EventArgs e)
        {
            // CloseRequested is treated as choosing to continue as a trial user, which App accepts
            // as permission to launch.
            ContinuedAsTrial = true;
            DialogResult = true;
            Close();
        }
        
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Отписываемся при закрытии
            _viewModel.ActivationSuccessful -= OnActivationSuccessful;
            _viewModel.CloseRequested -= OnCloseRequested;
            
            base.OnClosing(e);
        }

        private void CopyMachineId_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Forwards to the view model's command; if the view model or the command is null, the
            // click does nothing.
            _viewModel?.CopyMachineIdCommand?.Execute(null);
        }
    }
}
