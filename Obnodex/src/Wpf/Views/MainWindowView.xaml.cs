using System;
using System.ComponentModel;
using System.Windows;
using Obnodex.Wpf.ViewModels;

namespace Obnodex.Wpf.Views
{
    public partial class MainWindowView : Window
    {
        #region Constructors
        /// <summary>
        /// Initializes a new instance of the MainWindowView class
        /// </summary>
        public MainWindowView()
        {
            // Builds the named elements declared in the XAML before the window is used.
            this.InitializeComponent();
        }

        #endregion Constructors

        #region Closing
        private bool _closeConfirmed;

        /// <summary>
        /// The first close is held back and handed to the view model's ClosingCommand, which may
        /// ask about unsaved runs; the window closes when the view model's WindowClosing says so.
        /// </summary>
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            if (_closeConfirmed || !(DataContext is MainWindowViewModel viewModel))
                return;

            e.Cancel = true;
            viewModel.ClosingCommand.Execute(null);
        }

        private void MainWindow_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is MainWindowViewModel oldViewModel)
                oldViewModel.WindowClosing -= ViewModel_WindowClosing;
            if (e.NewValue is MainWindowViewModel newViewModel)
                newViewModel.WindowClosing += ViewModel_WindowClosing;
        }

        private void ViewModel_WindowClosing(object sender, CancelEventArgs e)
        {
            if (!e.Cancel)
            {
                _closeConfirmed = true;
                Dispatcher.BeginInvoke(new Action(Close));
            }
        }
        #endregion Closing
    }
}
