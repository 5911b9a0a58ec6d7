/*
 * Holds an unhandled exception's details as display strings for a crash window, and offers three
 * commands: restart, copy the details, or exit. All strings are taken once in the constructor.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using Obnodex.Core.DataClasses;
using Obnodex.Wpf.Commands;

namespace Obnodex.Wpf.ViewModels
{
    class CrashHandlerViewModel : ViewModelBase
    {
        public ICommand RestartApplicationCommand { get; private set; }
        public ICommand GenerateErrorFileCommand { get; private set; }
        public ICommand ExitApplicationCommand { get; private set; }

        public Exception Exception { get; }

        public string ExceptionMessage { get; }

        public string ExceptionType { get; set; }

        public string Callstack { get; set; }

        /// <summary>
        /// Stays "N/A" when the exception has no inner exception.
        /// </summary>
        public string InnerException { get; set; } = "N/A";

       public CrashHandlerViewModel(Exception exc)
        {
            this.RestartApplicationCommand = new RelayCommand(RestartApplication);
            this.GenerateErrorFileCommand = new RelayCommand(GenerateErrorFile);
            this.ExitApplicationCommand = new RelayCommand(ExitApplication);

            this.Exception = exc;
            ExceptionType = exc.GetType().FullName;
            ExceptionMessage = exc.Message;
            Callstack = exc.StackTrace;
            if (exc.InnerException != null)
            {
                InnerException = exc.InnerException.ToString();
            }
        }

        public void RestartApplication(object obj)
        {
            // Starts a new process from the current executable's path before shutting this one
            // down.
            Process.Start(Process.GetCurrentProcess().MainModule.FileName);
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Places the details on the clipboard rather than writing a file; a null Callstack, as for
        /// an exception never thrown, concatenates as empty.
        /// </summary>
        public void GenerateErrorFile(object obj)
        {
            Clipboard.Clear();
            Clipboard.SetText(ExceptionType + "\r\n" + ExceptionMessage + "\r\n" + Callstack + "\r\n" + InnerException);
        }

        public void ExitApplication(object obj)
        {
            Application.Current.Shutdown();
        }
    }
}
