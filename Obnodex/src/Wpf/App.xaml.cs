using Jaldevan.Core.License;
using Serilog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using System.Threading.Tasks;
using Obnodex.Wpf.Services;
using Obnodex.Wpf.Views;
using Obnodex.Wpf.ViewModels;
using Obnodex.Core.Logging;
using Obnodex.Core.Services;

namespace Obnodex.Wpf
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnExit(ExitEventArgs e)
        {
            // Close Logger
            Log.CloseAndFlush();
            
            // The logger is flushed first so events written during shutdown are not lost.
            base.OnExit(e);
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            try
            {
                base.OnStartup(e);

                // Set Application Culture
                SetAppCulture("en-US");

                // Register Global Exception Handlers
                SetGlobalExceptionCatcher();

                // Read Assemblies for Control Builder
                var assemblyNameList = new List<string>()
                {
                    "Obnodex.Curve",
                    "Obnodex.Panel",
                    "Obnodex.Results",
                    "Obnodex.RunInfo",
                    // DevExpress Component Assemblies must be referenced for ModelToControl Library to locate controls
                    "DevExpress.Xpf.Charts.v21.2",
                    "DevExpress.Charts.v21.2.Core",
                    "Jaldevan.Core.Wpf"
                };
                // The assemblies are loaded before the bindings are created so that controls in
                // them can be found.
                StartUpService.Instance.LoadReferencedAssembly(assemblyNameList);

                // Create field and label control with datacontext binding
                StartUpService.Instance.CreateViewModelToViewBindings();

                // Main Window Decoration
                var assembly = Assembly.GetEntryAssembly();
                var mainWindowTitle = $"Obnodex™";
                var version = string.Format("{0}", Assembly.GetExecutingAssembly().GetName().Version);
                // The year comes from the local clock at startup.
                var copyRight = $"© Copyright {DateTime.Now.Year} JaldeVan. All Rights Reserved";
                var assemblyTitle = "Internal";
                if (assembly != null)
                {
                    var assemblyConfigurationAttributes = assembly
                    .GetCustomAttributes(typeof(AssemblyConfigurationAttribute), false);
                    if (assemblyConfigurationAttributes != null && assemblyConfigurationAttributes.Length > 0)
                    {
                        // Only the first configuration attribute is used. "Internal" remains when
                        // there is no entry assembly or no attribute.
                        assemblyTitle = ((AssemblyConfigurationAttribute)assemblyConfigurationAttributes[0]).Configuration;
                    }
                }

                // Create Window
                var mainWindow = new MainWindowView();

                // Validate Application Registration
                var applicationRegistered = AppRegistrationHandler();

                // Show App Window if registartion is successfull
                if (applicationRegistered)
                {
                    // Set DataContext
                    var mainWindowViewModel = new MainWindowViewModel()
                    {
                        MainWindowTitle = mainWindowTitle,
                        ProgramVersion = version,
                        CopyRight = copyRight,
                        AssemblyTitle = assemblyTitle,
                    };
                    mainWindow.DataContext = mainWindowViewModel;

                    // Add Run from Main
                    var commandLinArgsArray = Environment.GetCommandLineArgs();
                    // The first element is the executable path. The extension filter below drops
                    // it, so only run files reach the view model.
                    if (commandLinArgsArray.Length > 0)
                    {
                        var pathList = new List<string>();
                        foreach (var filePath in commandLinArgsArray)
                        {
                            // The match ignores case, so "RUN.OBNODEX" is accepted. Any other
                            // argument is silently ignored.
                            if (filePath.EndsWith(".obnodex", StringComparison.OrdinalIgnoreCase))
                            { 
                                pathList.Add(filePath);
                            }
                        }

                        // Add Run
                        if (pathList.Count > 0)
                        {
                            mainWindowViewModel.AddRunFromMain(pathList.ToArray());
                        }
                    }

                    // Show Window
                    mainWindow.Show();
                }
                else
                {
                    // Registration Failed. Close App.
                    Current.Shutdown(999999);
                }
            }
            catch(Exception ex)
            {
                LogUnhandledException(ex, "OnStartUp");
            }
        }
        private void LogUnhandledException(Exception exception, string source)
        {
            // Log Error
            Logger.LogError("Global Unhandled Exception - Error Source: " + source, exception);

            // Show Crash Window
            var crashHandlerVm = new CrashHandlerViewModel(exception);
            var crashHandlerView = new CrashHandlerView() { DataContext = crashHandlerVm };
            // This blocks the calling thread until the crash dialog is closed.
            crashHandlerView.ShowDialog();
        }
        /// <summary>
        /// This method perform following tasks
        /// 1. Creates and returns app data directory path
        /// 2. Checks and Creates License Instance in the App Startup. This will be performed at the start of the session once.
        /// 3. Checks License Status and opens Registration Page
        /// </summary>
        private bool AppRegistrationHandler()
        {
            //Get App Data Path
            var appDataPath = EnvironmentService.Instance.GetCurrentAppDataPath();

            //Get Software Version
            var versionInfo = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            //Validate Application Registration
            License.Instance.ConfigureInstance(appDataPath, ProductName.Obnodex, versionInfo);

            //License Check
            var licenseStatus = LicenseStatus.InvalidLicense;
            try
            {
                // Any exception leaves the status Invalid, so a failing check leads to the
                // registration dialog instead of aborting startup.
                licenseStatus = License.Instance.CheckAppFile();
            }
            catch (Exception ex)
            {
                Logger.LogError("License Check Error", ex);
            }

            //If application completed successfully return
            if (licenseStatus == LicenseStatus.ValidLicense)
                return true;

            //Check Failed. Show Registration UI. Application will close if registration failed. 
            var licenseVm = new LicenseHandlerViewModel(true);
            licenseVm.LicenseStatus = licenseStatus.GetDescription();
            var licenseView = new LicenseHandlerView() { DataContext = licenseVm };
            // The dialog is modal. Its outcome is read from LicenseCheckSuccess only after the
            // user closes it.
            licenseView.ShowDialog();

            //If check successfull return true. Otherwise return false for close of App in start up event. 
            if (licenseVm.LicenseCheckSuccess)
                return true;
            else
                return false;
        }

        private void SetAppCulture(string culture)
        {
            // Set Default App Culture
            CultureInfo applicationCulture = new CultureInfo(culture);
            Thread.CurrentThread.CurrentCulture = applicationCulture;
            Thread.CurrentThread.CurrentUICulture = applicationCulture;
            // The default cultures apply to threads and thread-pool work started later, which
            // would otherwise use the machine culture.
            CultureInfo.DefaultThreadCurrentCulture = applicationCulture;
            CultureInfo.DefaultThreadCurrentUICulture = applicationCulture;
            // Metadata for a dependency property can be overridden only once per type, so this
            // method must run once per process. WPF formats bound values with the element's
            // Language rather than the thread culture, so this keeps bindings in en-US too.
            FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag))
            );
        }

        private void SetGlobalExceptionCatcher()
        {
            AppDomain.CurrentDomain.UnhandledException += (s, e) => {
                // The process still terminates after this event, so the log entry and dialog are
                // the last record of the failure.
                LogUnhandledException((Exception)e.ExceptionObject, "AppDomain.CurrentDomain.UnhandledException");
            };

            DispatcherUnhandledException += (s, e) => {
                LogUnhandledException(e.Exception, "Application.Current.DispatcherUnhandledException");
                // Marking the exception handled keeps the dispatcher and the app running after the
                // crash dialog closes.
                e.Handled = true;
            };

            TaskScheduler.UnobservedTaskException += (s, e) => {
                // The exception is marked observed so it is not raised again, and it is logged on
                // the UI thread, which can show the crash window.
                e.SetObserved();
                var exception = e.Exception;
                Dispatcher.BeginInvoke(new Action(() => LogUnhandledException(exception, "TaskScheduler.UnobservedTaskException")));
            };
        }
    }
}
