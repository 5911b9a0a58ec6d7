/*
 * Turns license state into two display strings for an about screen, and lets the user open a
 * license dialog from it. Setting LicenseStatus, LicenseType or LicenseExpirationDate to a new
 * value reruns RefreshLicenseStrings. That method reads all three fields and writes
 * LicenseStatusString and TrialiLicenseExpirationDateString, and only those two strings raise
 * change notifications. ChangeLicenseCommand runs ChangeLicense, which shows the dialog modally.
 * Afterwards it copies the license values from License.Instance back through the same setters, so
 * the strings follow whatever the dialog changed.
 */
using System;
using System.Linq;
using System.Windows.Input;
using Jaldevan.Core;
using Jaldevan.Core.License;
using Obnodex.Core.DataClasses;
using Obnodex.Core.Messenger;
using Obnodex.Wpf.ViewModels;
using Obnodex.Wpf.Views;

namespace Obnodex.Wpf.ViewModels
{
    public class AboutViewModel : ViewModelBase
    {
        private DateTime _licenseExpirationDate;
        private LicenseType _licenseType;
        private LicenseStatus _licenseStatus;
        private ICommand _changeLicenseCommand;
        private string _licenseStatusString;
        private string _trialiLicenseExpirationDateString;
        #region Constructors
        /// <summary>
        /// Initializes a new instance of the AboutViewModel class
        /// </summary>
        public AboutViewModel()            
        {
            // The command is built once here; ChangeLicenseCommand has no setter, so bindings
            // always see this instance.
            _changeLicenseCommand = new RelayCommand(ChangeLicense);
        }
        #endregion Constructors

        #region Properties

        public string SoftwareVersion { get; set; }
        public LicenseStatus LicenseStatus
        {
            get { return _licenseStatus; }
            set
            {
                if (_licenseStatus != value)
                {
                    _licenseStatus = value;
                    RefreshLicenseStrings();
                }
            }
        }

        public LicenseType LicenseType
        {
            get { return _licenseType; }
            set
            {
                if (_licenseType != value)
                {
                    _licenseType = value;
                    RefreshLicenseStrings();
                }
            }
        }

        public DateTime LicenseExpirationDate
        {
            get { return _licenseExpirationDate; }
            set
            {
                if (_licenseExpirationDate != value)
                {
                    _licenseExpirationDate = value;
                    RefreshLicenseStrings();
                }
            }
        }

        public ICommand ChangeLicenseCommand
        {
            get { return _changeLicenseCommand; }
        }
        
        public string LicenseStatusString
        {
            get { return _licenseStatusString; }
            set
            {
                if (_licenseStatusString != value)
                {
                    _licenseStatusString = value;
                    this.NotifyOnPropertyChanged("LicenseStatusString");
                }
            }
        }

        public string TrialiLicenseExpirationDateString
        {
            get { return _trialiLicenseExpirationDateString; }
            set
            {
                if (_trialiLicenseExpirationDateString != value)
                {
                    _trialiLicenseExpirationDateString = value;
                    this.NotifyOnPropertyChanged("TrialiLicenseExpirationDateString");
                }
            }
        }
        #endregion Properties

        #region Methods
        /// <summary>
        /// Uses the fields rather than a setter's argument, so whichever property changed, the
        /// strings reflect the current status, type and date together. Status outranks type: any
        /// status other than ValidLicense gives "Unlicensed", whatever the type.
        /// </summary>
        private void RefreshLicenseStrings()
        {
            if (_licenseStatus == LicenseStatus.ValidLicense)
            {
                if (_licenseType == LicenseType.Full)
                {
                    LicenseStatusString = "Licensed";
                    TrialiLicenseExpirationDateString = "";
                }
                else if (_licenseType == LicenseType.Evaluation)
                {
                    //Show trial expiration date
                    LicenseStatusString = "Trial";
                    // The custom format gives a two-digit month and day and a four-digit year; "/"
                    // is replaced by the current culture's date separator.
                    TrialiLicenseExpirationDateString = String.Format("Expiration Date:  {0}", _licenseExpirationDate.ToString("MM/dd/yyyy"));
                }
                else
                {
                    // Reached by a valid license whose type is neither Full nor Evaluation.
                    LicenseStatusString = "Unknown";
                    TrialiLicenseExpirationDateString = "";
                }
            }
            else
            {
                LicenseStatusString = "Unlicensed";
                TrialiLicenseExpirationDateString = "";
            }
        }

        private void ChangeLicense(object parameter)
        {
            // The status passed to the dialog comes from this check, shown as the enum's
            // description text.
            LicenseStatus licenseStatus = License.Instance.CheckAppFile();
            LicenseHandlerViewModel licView = new LicenseHandlerViewModel();
            licView.LicenseStatus = EnumHelpers.GetDescription(licenseStatus);
            LicenseHandlerView newWindow = new LicenseHandlerView();
            newWindow.DataContext = licView;
            // The main window is the fallback owner. The loop replaces it with the first open
            // window whose type name contains "AboutView", so the dialog sits over the about
            // window when one is open.
            newWindow.Owner = System.Windows.Application.Current.MainWindow;
            foreach (System.Windows.Window win in System.Windows.Application.Current.Windows)
            {
                if (win.GetType().ToString().Contains("AboutView"))
                {
                    newWindow.Owner = win;
                    break;
                }
            }
            // ShowDialog blocks until the dialog closes, so the refresh below runs only
            // afterwards.
            newWindow.ShowDialog();

            // The returned status is discarded; the next lines read status, type and expiration
            // date from License.Instance's properties.
            License.Instance.CheckAppFile();
            // Each assignment goes through its setter, so the strings are recomputed once per
            // value that actually changed, up to three times.
            this.LicenseStatus = License.Instance.LicenseStatus;
            this.LicenseType = License.Instance.LicenseType;
            this.LicenseExpirationDate = License.Instance.TrialLicenseExpirationDate;

        }
        #endregion Methods
    }
}
