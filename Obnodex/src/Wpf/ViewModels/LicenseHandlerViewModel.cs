using Jaldevan.Core.License;
using Jaldevan.Core.License.Models;
using Jaldevan.Core.Wpf.Services;
using Obnodex.Core.DataClasses;
using Obnodex.Core.Logging;
using Obnodex.Wpf.Commands;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using License = Jaldevan.Core.License.License;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Windows;
using System.Windows.Input;

namespace Obnodex.Wpf.ViewModels
{

    public class LicenseHandlerViewModel : ViewModelBase, INotifyDataErrorInfo
    {
        private bool _fromStartUp;
        private string _licenseRequestEmailAddress = "software.licensing@jaldevan.example";

        private bool _isRequestNewLicenseFile;
        private bool _licenseCheckSuccess;

        private string _licenseStatus;
        private string _userFileLicenseLocation;
        private string _userEmail;
        private string _salesOrderNumber;
        private string _obnodexLicenseType;




        #region Binding - Properties/Commands

        public ICommand SaveFileCommand { get; private set; }
        public ICommand InstallLicenseFileCommand { get; private set; }
        public ICommand RequestNewLicenseFileCommand { get; private set; }
        public ICommand RequestEvaulationExtensionCommand { get; private set; }

        public ICommand RequestEvaulationExtensionAttachToEmailCommand { get; private set; }
        public ICommand SaveNewLicenseFileCommand { get; private set; }
        public ICommand HomeScreenCommand { get; private set; }
        public ICommand LaunchLinkCommand { get; private set; }
        public ICommand SaveNewLicenseAttachToEmailCommand { get; private set; }





        public bool IsRequestNewLicenseFile
        {
            get => _isRequestNewLicenseFile;
            set
            {
                if (_isRequestNewLicenseFile != value)
                {
                    _isRequestNewLicenseFile = value;
                    NotifyOnPropertyChanged(nameof(IsRequestNewLicenseFile));
                }
            }
        }

        
       

        private bool _isRequestHomeScreen = true;
        public bool IsRequestHomeScreen
        {
            get => _isRequestHomeScreen;
            set
            {
                if (_isRequestHomeScreen != value)
                {
                    _isRequestHomeScreen = value;
                    NotifyOnPropertyChanged(nameof(IsRequestHomeScreen));
                }
            }
        }

        public bool LicenseCheckSuccess
        {
            get => _licenseCheckSuccess;
            set
            {
                if (_licenseCheckSuccess != value)
                {
                    _licenseCheckSuccess = value;
                    NotLicenseCheckSuccess = !_licenseCheckSuccess;
                    NotifyOnPropertyChanged(nameof(LicenseCheckSuccess));
                    NotifyOnPropertyChanged(nameof(NotLicenseCheckSuccess));
                }
            }
        }

        public bool NotLicenseCheckSuccess { get; set; } = true;

        private bool _isEvalulatonLicense = true;
        public bool IsEvaluationLicense
        {
            get => _isEvalulatonLicense;
            set
            {
                if (_isEvalulatonLicense != value)
                {
                    _isEvalulatonLicense = value;
                    NotifyOnPropertyChanged(nameof(IsEvaluationLicense));
                }
            }
        }

        public string LicenseStatus
        {
            get => _licenseStatus;
            set
            {
                if (_licenseStatus != value)
                {
                    _licenseStatus = value;
                    NotifyOnPropertyChanged(nameof(LicenseStatus));
                }
            }
        }

        public string UserFileLicenseLocation
        {
            get => _userFileLicenseLocation;
            set
            {
                if (_userFileLicenseLocation != value)
                {
                    _userFileLicenseLocation = value;
                    NotifyOnPropertyChanged(nameof(UserFileLicenseLocation));
                }
            }
        }

        public string UserEmail
        {
            get => _userEmail;
            set
            {
                if (_userEmail != value)
                {
                    _userEmail = value;
                    ValidateEmail(_userEmail);
                    NotifyOnPropertyChanged(nameof(UserEmail));
                }
            }
        }

        public string SalesOrderNumber
        {
            get => _salesOrderNumber;
            set
            {
                if (_salesOrderNumber != value)
                {
                    _salesOrderNumber = value;
                    ValidatePurchaseOrder(_salesOrderNumber);
                    NotifyOnPropertyChanged(nameof(SalesOrderNumber));
                }
            }
        }

        public string UserFirstName { get; set; }

        public string UserLastName { get; set; }

        public string UserContactNumber { get; set; }

        public string UserOrganizationName { get; set; }
        public string RequestNewLicenseHelpText { get; private set; } = "Obnodex™️ License Request Form";

        public string ObnodexLicenseType
        {
            get => _obnodexLicenseType;
            set
            {
                if (_obnodexLicenseType != value)
                {
                    _obnodexLicenseType = value;
                    NotifyOnPropertyChanged(nameof(ObnodexLicenseType));
                }
            }
        }

        private bool _isEvaluationRequest = true;
        public bool IsEvaluationRequest
        {
            get => _isEvaluationRequest;
            set
            {
                if (_isEvaluationRequest != value)
                {
                    _isEvaluationRequest = value;
                    NotEvaluationRequest = !value;
                    ClearErrors("SalesOrderNumber");
                    NotifyOnPropertyChanged(nameof(IsEvaluationRequest));
                    NotifyOnPropertyChanged(nameof(NotEvaluationRequest));

                }
            }
        }

        public bool NotEvaluationRequest { get; set; }



        #endregion


        #region Validation

        readonly Dictionary<string, List<string>> _errorsByPropertyName = new Dictionary<string, List<string>>();
        public bool HasErrors => _errorsByPropertyName.Any();

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        public IEnumerable GetErrors(string propertyName)
        {
            if (!_errorsByPropertyName.ContainsKey(propertyName))
            {
                return null;
            }

            return _errorsByPropertyName[propertyName];
        }
        private void OnErrorsChanged(string propertyName)
        {
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        }
        private void AddError(string propertyName, string error)
        {
            if (!_errorsByPropertyName.ContainsKey(propertyName))
            {
                _errorsByPropertyName[propertyName] = new List<string>();
            }

            if (!_errorsByPropertyName[propertyName].Contains(error))
            {
                _errorsByPropertyName[propertyName].Add(error);
                OnErrorsChanged(propertyName);
            }
        }
        private void ClearErrors(string propertyName)
        {
            if (_errorsByPropertyName.ContainsKey(propertyName))
            {
                _errorsByPropertyName.Remove(propertyName);
                OnErrorsChanged(propertyName);
            }
        }

        private void ValidateEmail(string userEmail)
        {
            ClearErrors(nameof(UserEmail));

            try
            {
                if (!String.IsNullOrEmpty(userEmail))
                {
                    MailAddress m = new MailAddress(userEmail);
                }
                else
                {
                    AddError(nameof(UserEmail), "Invalid Email Address");
                }
            }
            catch (FormatException)
            {
                AddError(nameof(UserEmail), "Invalid Email Address");
            }

        }
        private void ValidatePurchaseOrder(string purchaseOrder)
        {
            ClearErrors(nameof(SalesOrderNumber));
            if (!IsEvaluationRequest)
            {
                if (String.IsNullOrEmpty(purchaseOrder))
                {
                    AddError(nameof(SalesOrderNumber), "Purchase Order Required");
                }
            }
        }


        #endregion
        public LicenseHandlerViewModel()
        {
            InstallLicenseFileCommand = new RelayCommand(InstallLicenseFile);
            RequestEvaulationExtensionCommand = new RelayCommand(RequestEvaulationExtension, LicenseTypeIsEvaluation);
            RequestEvaulationExtensionAttachToEmailCommand = new RelayCommand(RequestEvaulationExtensionAttachToEmail, LicenseTypeIsEvaluation);


            RequestNewLicenseFileCommand = new RelayCommand(RequestNewLicenseFile);
            HomeScreenCommand = new RelayCommand(HomeScreen);
            SaveNewLicenseFileCommand = new RelayCommand(SaveNewLicenseFile, NoValidationErrors);
            SaveNewLicenseAttachToEmailCommand = new RelayCommand(SaveNewLicenseAttachToEmail, NoValidationErrors);
            LaunchLinkCommand = new RelayCommand(LaunchLink);

            LicenseStatusUpdate();
        }
        public LicenseHandlerViewModel(bool fromStartup)
        {
            _fromStartUp = fromStartup;
            InstallLicenseFileCommand = new RelayCommand(InstallLicenseFile, LicenseNotFullAndValid);
            RequestEvaulationExtensionCommand = new RelayCommand(RequestEvaulationExtension, LicenseTypeIsEvaluation);
            RequestEvaulationExtensionAttachToEmailCommand = new RelayCommand(RequestEvaulationExtensionAttachToEmail, LicenseTypeIsEvaluation);


            RequestNewLicenseFileCommand = new RelayCommand(RequestNewLicenseFile);
            HomeScreenCommand = new RelayCommand(HomeScreen);
            SaveNewLicenseFileCommand = new RelayCommand(SaveNewLicenseFile, NoValidationErrors);
            SaveNewLicenseAttachToEmailCommand = new RelayCommand(SaveNewLicenseAttachToEmail, NoValidationErrors);
            LaunchLinkCommand = new RelayCommand(LaunchLink);

            LicenseStatusUpdate();
        }

        public bool NoValidationErrors(object obj)
        {
            return !HasErrors;
        }
        public bool LicenseNotFullAndValid(object obj)
        {
                if (License.Instance.LicenseStatus == Jaldevan.Core.License.LicenseStatus.ValidLicense &&
                    License.Instance.LicenseType == LicenseType.Full)
                {
                    return false;
                }

            return true;
        }
        public bool LicenseTypeIsEvaluation(object obj)
        {
            if(License.Instance.LicenseType == LicenseType.Evaluation)
            {
                return true;
            }
            return false;
        }

        private void ValidateAll()
        {
            ValidateEmail(UserEmail);
            ValidatePurchaseOrder(SalesOrderNumber);
        }

        private void LicenseStatusUpdate()
        {
            if (License.Instance.LicenseStatus == Jaldevan.Core.License.LicenseStatus.ValidLicense)
            {
                LicenseCheckSuccess = true;
            }
            else
            {
                LicenseCheckSuccess = false;
            }
                 

            var licType = License.Instance.LicenseType;
            ObnodexLicenseType = licType.ToString();
            
            if (licType == LicenseType.Evaluation)
            {
                IsEvaluationLicense = true;
                return;
            }
            else
            {
                IsEvaluationLicense = false;
            }
        }

        private void LaunchLink(object obj)
        {
            var url = obj as string;
            var ps = new ProcessStartInfo
            {
                UseShellExecute = true,
                FileName = url
            };
            Process.Start(ps);
        }

        private void SaveNewLicenseAttachToEmail(object obj)
        {
            SaveTemporaryLicenseRequest();
        }
        public void InstallLicenseFile(object obj)
        {
            var filter = "License Files|*.lic; *.req";
            var openFile = OSService.Instance.OpenFileDialog(filter, false);

            if (openFile.Count() > 0)
            {
                try
                {
                    var licInstallStatus = License.Instance.CheckUserFile(openFile[0],true);

                    if (licInstallStatus == Jaldevan.Core.License.LicenseStatus.ValidLicense)
                    {
                        LicenseStatus = licInstallStatus.GetDescription();
                        LicenseStatusUpdate();
                        CloseWindow((Window)obj);
                    }
                    else
                    {
                        License.Instance.CheckAppFile(); //try default
                        MessageBox.Show($"{licInstallStatus.GetDescription()}", "Install License Error");
                    }

                }
                catch (Exception)
                {
                    MessageBox.Show(String.Format("Error Saving License File"),"Install License Error");
                }
            }
        }
        public void RequestEvaulationExtension(object obj)
        {
            var filter = "License Request Files|*.req";
            var fileName = "ObnodexEvaluationExtension_" + DateTime.UtcNow.ToString("yyyyMMdd_hhmmss");

            var saveFile = OSService.Instance.SaveFileDialog(filter, ".req", null, fileName); 

            //guard clause
            if (saveFile == null || saveFile == string.Empty)
            {
                return;
            }

            License.Instance.CreateEvaluationAndSaveExtensionRequest(saveFile);
        }

        public void RequestEvaulationExtensionAttachToEmail(object obj)
        {
            var fileName = "ObnodexEvaluationExtension_" + DateTime.UtcNow.ToString("yyyyMMdd_hhmmss") + ".req";
            var fullPath = Path.GetTempPath() + fileName;
            License.Instance.CreateEvaluationAndSaveExtensionRequest(fullPath);
            LicenseModel license = License.Instance.CreateLicense(fullPath);

            var licAsString = license.ToString();
            var licenseForMail =
                Uri.EscapeDataString(
                    Environment.NewLine + "DO NOT EDIT - JALDEVAN USE" + Environment.NewLine +
                    "-----------------------------------------------------------" + Environment.NewLine +
                    licAsString +
                    Environment.NewLine + "-----------------------------------------------------------");

            //save back
            File.WriteAllText(fullPath, licAsString);
            
            var mailString = @"mailto:" + _licenseRequestEmailAddress + "?subject=Obnodex Evaluation Extension Request From " + license.CustomerData.Email + "&body=" + licenseForMail;
          
            LaunchLink((string)mailString);

            DeleteTempFiles("ObnodexEvaluationExtension*");
        }
        public void RequestNewLicenseFile(object obj)
        {
            IsRequestHomeScreen = false;
            IsRequestNewLicenseFile = true;
        }
        public void HomeScreen(object obj)
        {
            IsRequestNewLicenseFile = false;
            IsRequestHomeScreen = true;
        }
        private void SaveNewLicenseFile(object obj)
        {
            ValidateAll();
            if (!HasErrors)
            {
                var filter = "License Request Files|*.req";
                var fileName = "ObnodexLicenseRequest_" + DateTime.UtcNow.ToString("yyyyMMdd_hhmmss");

                var saveFile = OSService.Instance.SaveFileDialog(filter, ".req", null, fileName);

                //guard clause
                if (saveFile == null)
                {
                    return;
                }

                var po = SalesOrderNumber;
                if (IsEvaluationRequest)
                {
                    po = null;
                }

                
                var cusDataModel = new CustomerDataModel()
                {
                    FirstName = UserFirstName,
                    LastName = UserLastName,
                    Email = UserEmail,
                    ContactNumber = UserContactNumber,
                    OrganizationName = UserOrganizationName,
                    PurchaseOrderNumber = po
                };

                LicenseType licType = LicenseType.Full;
                if(IsEvaluationRequest)
                {
                    licType = LicenseType.Evaluation;
                }

                UserFileLicenseLocation = saveFile;
                License.Instance.SaveAppFileAsUserFile(UserFileLicenseLocation, UserEmail, licType, cusDataModel);

                HomeScreen(null);
            }
        }

        private void SaveTemporaryLicenseRequest()
        {
            ValidateAll();
            if (!HasErrors)
            {
                var po = SalesOrderNumber;
                if (IsEvaluationRequest)
                {
                    po = null;
                }
                var cusDataModel = new CustomerDataModel()
                {
                    FirstName = UserFirstName,
                    LastName = UserLastName,
                    Email = UserEmail,
                    ContactNumber = UserContactNumber,
                    OrganizationName = UserOrganizationName,
                    PurchaseOrderNumber = po
                };

                LicenseType licType = LicenseType.Full;
                if (IsEvaluationRequest)
                {
                    licType = LicenseType.Evaluation;
                }

                //setup temp
                var fileName = "ObnodexLicenseRequest_" + DateTime.UtcNow.ToString("yyyyMMdd_hhmmss") + ".req";
                var fullPath = Path.GetTempPath() + fileName;

                //create objects
                LicenseModel license = License.Instance.CreateLicense(
                    UserEmail,
                    licType,
                    ProductName.Obnodex,
                    cusDataModel);

                var licAsString = license.ToString();
                var licenseForMail =
                    Uri.EscapeDataString(
                        Environment.NewLine + "DO NOT EDIT - JALDEVAN USE" + Environment.NewLine +
                        "-----------------------------------------------------------" + Environment.NewLine +
                        licAsString +
                        Environment.NewLine + "-----------------------------------------------------------");

                //save back
                File.WriteAllText(fullPath, licAsString);


                //openmail
                var mailString = @"mailto:" + _licenseRequestEmailAddress + "?subject=Obnodex License Request From " + license.CustomerData.Email + "&body=" + licenseForMail;
                LaunchLink((string)mailString);

                //clear all temp files
                DeleteTempFiles("ObnodexLicenseRequest*");

                //back to home screen
                HomeScreen(null);
            }
        }

        private void DeleteTempFiles(string filePattern)
        {
            //clear all instances
            var tempFiles = Directory.GetFiles(Path.GetTempPath(), filePattern);
            foreach (var file in tempFiles)
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    Logger.LogError($"Failed to Delete TempFile: {file}", ex);
                }
            }
        }

        private void CloseWindow(Window window)
        {
            if (window != null)
            {
                if (_fromStartUp)
                {
                    window.Close();
                }
            }
        }
    }
}
