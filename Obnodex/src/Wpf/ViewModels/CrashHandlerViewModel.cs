using System;
using System.Windows;
using System.Diagnostics;
using Obnodex.Wpf.Commands;
using System.Windows.Input;
using Obnodex.Core.DataClasses;

namespace Obnodex.Wpf.ViewModels
{
    /// <summary>
    /// Captures the exception details once, as strings for the crash screen to bind to.
    /// </summary>
    class CrashHandlerViewModel : ViewModelBase
    {
        #region Properties
        /// <summary>
        /// Stays "N/A" when there is no inner exception.
        /// </summary>
        public string InnerException { get; set; } = "N/A";
        #endregion

        #region Constructor
        public CrashHandlerViewModel (Exception exc)
        {
            this.RestartApplicationCommand = new RelayCommand(this.RestartApplication);
            this.GenerateErrorFileCommand = new RelayCommand(this.GenerateErrorFile);
            this.ExitApplicationCommand = new RelayCommand(this.ExitApplication);

            this.Exception = exc;
            this.ExceptionType = exc.GetType().FullName;
            this.ExceptionMessage = exc.Message;
            // StackTrace is null for an exception that was never thrown; the copied text then has
            // an empty line there.
            this.Callstack = exc.StackTrace;

            if(exc.InnerException != null)
            {
                // ToString includes the inner exception's type, message, stack and any deeper
                // inner exceptions.
                this.InnerException = exc.InnerException.ToString();
            }
        }
        #endregion

        #region Commands
        /// <summary>
        /// The command used to restart the application (start a new process).
        /// </summary>
        public ICommand RestartApplicationCommand { get; private set; }
        public ICommand GenerateErrorFileCommand { get; private set; }
        public ICommand ExitApplicationCommand { get; private set; }
        #endregion

        #region Public properties
        /// <summary>
        /// The exception that caused the unhandled exception.
        /// </summary>
        public Exception Exception { get; }

        /// <summary>
        /// The message of the exception that caused the unhandled exception.
        /// </summary>
        public string ExceptionMessage { get; }

        /// <summary>
        /// Gets or sets the type of the exception that caused the unhandled exception.
        /// </summary>
        /// <value>
        /// The type of the exception that caused the unhandled exception.
        /// </value>
        public string ExceptionType { get; set; }

        /// <summary>
        /// Gets or sets the call stack for the exception that caused the unhandled exception.
        /// </summary>
        /// <value>
        /// The call stack for the exception that caused the unhandled exception.
        /// </value>
        public String Callstack { get; set; }
        #endregion

        #region Methods
        /// <summary>
        /// Restarts the application (starts a new process).
        /// </summary>
        /// <param name="obj"></param>
        public void RestartApplication(object obj)
        {
            // Starts the same executable again without the original command-line arguments, then
            // asks this instance to shut down.
            Process.Start(Process.GetCurrentProcess().MainModule.FileName);
            Application.Current.Shutdown();
        }
        public void GenerateErrorFile(object obj)
        {
            // Nothing is written to disk; the four parts go to the clipboard on separate CRLF
            // lines, type first.
            Clipboard.Clear();
            Clipboard.SetText($"{this.ExceptionType}\r\n{this.ExceptionMessage}\r\n{ this.Callstack}\r\n{this.InnerException}");
        }

        public void ExitApplication(object obj)
        {
            // Ends this instance only; no new process is started.
            Application.Current.Shutdown();
        }
        #endregion
    }
}
