/*
 * Singleton that checks and creates license files for one configured product. ConfigureInstance
 * must run first, because the check methods read AppDataDirectory, Product and PublicKeyResource.
 * CheckAppFile and CheckUserFile send each file through CheckFile and ValidateLicenseFile. That
 * path loads the JSON into the shared _licenseModel, verifies the RSA signature over the key
 * bytes, and decodes the key. It then compares the decoded key's fingerprint, product and trial
 * dates with this machine and configuration, and stores the outcome in LicenseStatus and
 * LicenseType. The creation methods build an unsigned LicenseModel from the current machine data
 * and either return it or write it to disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Jaldevan.Core.License.Models;
using Jaldevan.Core.License.Properties;
using Newtonsoft.Json;

namespace Jaldevan.Core.License
{
	public class License
	{
		// static instance stuff
		private static readonly License _instance = new License();

		public string LicenseFilePath { get; private set; }

		public LicenseStatus LicenseStatus { get; private set; }

		public LicenseType LicenseType { get; private set; }

		public DateTime TrialLicenseExpirationDate { get; private set; }

		public string AppDataDirectory { get; private set; }

		public ProductName Product { get; private set; }

		private string PublicKeyResource { get; set; }

		private string _softwareVersion = "";
		public string  SoftwareVersion
		{
			get { return _softwareVersion; }
			set
			{
				if (_softwareVersion != value)
				{
					_softwareVersion = value;
				}
			}
		}

		private readonly LicenseModel _licenseModel = new LicenseModel();

		/// <summary>
		/// _instance is set by the static initializer, so every caller gets the same object.
		/// </summary>
		public static License Instance => _instance ?? new License();

		#region License Construction

		private License() { }

		/// <summary>
		/// This writes through Instance rather than this. The constructor is private, so both refer
		/// to the same object. A null publicKey falls back to the embedded resource key.
		/// </summary>
		public void ConfigureInstance(string appDataDir, ProductName product, string softwareVersion, string publicKey = null)
		{
			Instance.AppDataDirectory = appDataDir;
			Instance.Product = product;
			Instance.SoftwareVersion = softwareVersion;
			Instance.PublicKeyResource = publicKey ?? Resources.obnodexPublicKey;
		}

		#endregion License Construction
		#region License Decryption

		/// <summary>
		/// Reads _licenseModel.LicenseData, so RecallLicenseData must have loaded a file first. The
		/// signature covers the raw LicenseKey bytes, using SHA-256 with PKCS#1 v1.5 padding. Any
		/// exception, such as a malformed key XML or a null array, counts as not verified.
		/// </summary>
		private bool VerifySignature()
		{
			// Verify license Signature + Data
			bool verified = false;
			LicenseDataModel licenseData = _licenseModel.LicenseData;
			// The key size passed here is replaced when FromXmlString imports the public key.
			using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048))
			{
				try
				{
					rsa.FromXmlString(PublicKeyResource);
					verified = rsa.VerifyData(licenseData.LicenseKey, licenseData.Signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				}
				catch (Exception)
				{
					verified = false;
				}
			}
			return verified;
		}

		private LicenseKeyDecodedModel DecodeLicenseKey(LicenseDataModel licenseData)
		{
			var settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, MissingMemberHandling = MissingMemberHandling.Ignore };
			// The key bytes are UTF-16 JSON, the same form LicenseModel.EncodeLicenseKey writes.
			// Unknown members and null values are ignored.
			return JsonConvert.DeserializeObject<LicenseKeyDecodedModel>(System.Text.Encoding.Unicode.GetString(licenseData.LicenseKey), settings);
		}

		private bool VerifyFingerprintMatch(LicenseKeyDecodedModel licenseKeyDecoded)
		{
			// The fingerprint is recomputed from the current hardware on every check, and
			// SetMachineData throws InvalidOperationException when no disk serial or network
			// adapter is found. A null decoded key compares unequal and so yields
			// FingerprintMismatch.
			MachineDataModel machineData = new MachineDataModel();
			machineData.SetMachineData();

			return machineData.Fingerprint == licenseKeyDecoded?.Fingerprint;
		}

		/// <summary>
		/// Full licenses skip all date checks. Other types need both dates set in the signed key.
		/// Example: with the key created on day 0 and expiring on day 30, a clock at day 15 is
		/// valid, a clock before day 0 gives SystemDateInvalid, and a clock at day 31 gives
		/// FileWithExpiredDuration.
		/// </summary>
		private LicenseStatus CheckAndValidateLicenseTypeAndTrialStatus(LicenseKeyDecodedModel licenseKeyDecoded)
		{
			// compare this license status with license type and trial status
			if (licenseKeyDecoded.LicenseType == LicenseType.Full)
				return LicenseStatus.ValidLicense;

			if (licenseKeyDecoded.CreatedDate == DateTime.MinValue || licenseKeyDecoded.ExpirationDate == DateTime.MinValue)
				return LicenseStatus.InvalidLicense;

			DateTime today = DateTime.UtcNow;
			if (today < licenseKeyDecoded.CreatedDate)
				return LicenseStatus.SystemDateInvalid;
			if (today > licenseKeyDecoded.ExpirationDate)
				return LicenseStatus.FileWithExpiredDuration;

			return LicenseStatus.ValidLicense;
		}
		#endregion License Decryption

		#region License Check and Create
		/// <summary>
		/// The checks run in order and the first failure is returned. LicenseType is set from the
		/// file's LicenseData before the signature is checked. A missing file or unreadable JSON
		/// throws from RecallLicenseData. InvalidLicense is returned here only when the file holds
		/// a null LicenseData.
		/// </summary>
		private LicenseStatus ValidateLicenseFile(string filename)
		{
			// load the license data as model
			LicenseDataModel licenseData = _licenseModel.RecallLicenseData(filename);
			if (licenseData != null)
			{
				// get the license type in case full or evaluation
				LicenseType = licenseData.LicenseType;

				// check the license file for key, exists or not
				if (licenseData.Signature == null || licenseData.Signature.Length == 0)
					return LicenseStatus.FileWithoutActivation;


				// license file was found
				// attempt decoding the license key
				if (!VerifySignature())
					return LicenseStatus.FileWithInvalidKey;

				// license key = license signature verified


				// check the fingerprint matched
				LicenseKeyDecodedModel licenseKeyDecoded = DecodeLicenseKey(licenseData);
				if (!VerifyFingerprintMatch(licenseKeyDecoded))
					return LicenseStatus.FingerprintMismatch;

				// check product type
				if (licenseKeyDecoded?.ProductName != Product)
					return LicenseStatus.ProductMismatch;

				// check if evaluation license and expiration
				if (LicenseType == LicenseType.Evaluation)
				{
					// The branch uses the LicenseType from the file data, not the one in the
					// decoded key. Non-evaluation licenses get the default DateTime.
					TrialLicenseExpirationDate = licenseKeyDecoded.ExpirationDate;
				}
				else
				{
					TrialLicenseExpirationDate = new DateTime();
				}

				// recheck and learn about license type and trial status
				LicenseStatus tempLicenseCheckStatus = CheckAndValidateLicenseTypeAndTrialStatus(licenseKeyDecoded);
				if (tempLicenseCheckStatus != LicenseStatus.ValidLicense)
					return tempLicenseCheckStatus;

				// until now everything has to be true
				return LicenseStatus.ValidLicense;
			}

			return LicenseStatus.InvalidLicense;
		}

		private LicenseStatus CheckFile(string filepath, ProductName productName)
		{
			// Only Obnodex licence files are checked; every other product is reported as a
			// mismatch without reading the file.
			if (productName == ProductName.Obnodex)
			{
				if (String.IsNullOrEmpty(filepath))
				{
					// No license found in that file path -> FILE NOT FOUND.
					LicenseType = LicenseType.None;
					return LicenseStatus.FileNotFound;
				}

				return ValidateLicenseFile(filepath);
			}
			// ReSharper disable once RedundantIfElseBlock
			else
			{
				//license type of any other product
				LicenseType = LicenseType.None;
				return LicenseStatus.ProductMismatch;
			}
		}

		/// <summary>
		/// The file written has no LicenseKey or Signature, so checking it gives
		/// FileWithoutActivation. Enum.IsDefined rejects cast integers such as (LicenseType)7.
		/// </summary>
		public void CreateNewLicenseAndSave(string filepath, string customerEmail, LicenseType licenseType, ProductName productName, CustomerDataModel customerData = null)
		{
			if (String.IsNullOrEmpty(filepath))
				throw new ArgumentNullException(nameof(filepath), "filePath must not be null or empty");

			if (String.IsNullOrEmpty(customerEmail))
				throw new ArgumentNullException(nameof(customerEmail), $"{nameof(customerEmail)} must not be null or empty");

			// check input productName
			if (productName != ProductName.Obnodex)
				throw new ArgumentException("Invalid ProductType", nameof(productName));

			// check input licensetype
			if (licenseType == LicenseType.None || !Enum.IsDefined(licenseType.GetType(), licenseType))
				throw new ArgumentException("Invalid LicenseType", nameof(licenseType));

			LicenseModel newLicense = new LicenseModel()
			{
				CustomerData = customerData,
				LicenseData = new LicenseDataModel()
				{
					CreatedDate = DateTime.UtcNow,
					ProductName = productName,
					LicenseType = licenseType,
					SoftwareVersion = SoftwareVersion
				},
				MachineData = new MachineDataModel()
			};

			// set machine values
			newLicense.MachineData.SetMachineData();

			try
			{
				newLicense.SaveLicense(filepath);
			}
			catch (Exception)
			{
				throw new Exception("Error creating and saving new License file");
			}
		}

		/// <summary>
		/// The same rules as CreateNewLicenseAndSave apply, but the model is only returned, not
		/// written to disk.
		/// </summary>
		public LicenseModel CreateLicense(string customerEmail, LicenseType licenseType, ProductName productName, CustomerDataModel customerData = null)
		{
			// check input productName
			if (productName != ProductName.Obnodex)
				throw new ArgumentException("Invalid ProductType", nameof(productName));

			if (String.IsNullOrEmpty(customerEmail))
				throw new ArgumentNullException(nameof(customerEmail), $"{nameof(customerEmail)} must not be null or empty");

			// check input licensetype
			if (licenseType != LicenseType.Evaluation && licenseType != LicenseType.Full)
				throw new ArgumentException("Invalid LicenseType", nameof(licenseType));

			// create and save new license
			LicenseModel newLicense = new LicenseModel() { CustomerData = customerData };
			newLicense.LicenseData = new LicenseDataModel()
			{
				CreatedDate = DateTime.UtcNow,
				ProductName = productName,
				LicenseType = licenseType,
				SoftwareVersion = SoftwareVersion
			};
			newLicense.MachineData = new MachineDataModel();
			newLicense.MachineData.SetMachineData();
			return newLicense;
		}

		/// <summary>
		/// Any read or parse failure is swallowed, and an empty default model is returned instead.
		/// </summary>
		public LicenseModel CreateLicense(string licensePath)
		{
			LicenseModel newLicense = new LicenseModel();
			try
			{
				newLicense = new LicenseModel(File.ReadAllText(licensePath));
			}
			catch (Exception)
			{
			}

			return newLicense;
		}

		/// <summary>
		/// The pattern has no wildcards, so only the file bt-{Product}.lic, for example
		/// bt-Obnodex.lic, can match. When that file is absent, the method returns None and leaves
		/// the LicenseStatus property unchanged. A missing AppDataDirectory throws.
		/// </summary>
		public LicenseStatus CheckAppFile()
		{
			// check for the license data file in the app data directory
			string licenseFileName = $"bt-{Product}.lic";
			LicenseStatus licenseStatus = LicenseStatus.None;

			string[] licFiles = Directory.GetFiles(AppDataDirectory, licenseFileName);
			if (licFiles.Any())
			{
				foreach (string licFilePath in licFiles)
				{
					licenseStatus = CheckFile(licFilePath, Product);
					LicenseStatus = licenseStatus;

					if (licenseStatus == LicenseStatus.ValidLicense)
						break;
				}
			}

			return licenseStatus;
		}

		/// <summary>
		/// The file is checked as Obnodex whatever Product is configured. LicenseType keeps the
		/// file's type only when the file is valid and is copied. Otherwise, including a valid file
		/// with the flag false, LicenseType is reset to None.
		/// </summary>
		public LicenseStatus CheckUserFile(string userFilePath, bool ifValidSaveAsAppFile = false)
		{
			LicenseStatus licenseStatus = CheckFile(userFilePath, ProductName.Obnodex);

			if (licenseStatus == LicenseStatus.ValidLicense && ifValidSaveAsAppFile != false)
			{
				SaveUserFileAsAppFile(userFilePath);
			}
			else
			{
				LicenseType = LicenseType.None;
			}

			LicenseStatus = licenseStatus;

			return licenseStatus;
		}

		public void SaveUserFileAsAppFile(string userFilePath)
		{
			// The path is joined with a backslash, and any existing app file is overwritten.
			string appFilePath = $@"{AppDataDirectory}\bt-{Product}.lic";

			File.Copy(userFilePath, appFilePath, overwrite: true);
		}

		/// <summary>
		/// This creates a new unsigned license at userFilePath rather than copying the app file.
		/// With the default empty email or None type it throws, so callers must pass both.
		/// </summary>
		public void SaveAppFileAsUserFile(string userFilePath, string emailAddress = "", LicenseType licenseType = LicenseType.None, CustomerDataModel customerData = null)
		{
			CreateNewLicenseAndSave(userFilePath, emailAddress, licenseType, Product, customerData);
		}

		/// <summary>
		/// Copies the app file out to the user's path. It returns false for a null path, a missing
		/// app file, or any copy failure.
		/// </summary>
		public bool CreateEvaluationAndSaveExtensionRequest(string userFilePath)
		{
			if (userFilePath != null)
			{
				string appFilePath = $@"{AppDataDirectory}\bt-{Product}.lic";

				try
				{
					if (File.Exists(appFilePath))
					{
						File.Copy(appFilePath, userFilePath, overwrite: true);
						return true;
					}
				}
				catch (Exception)
				{
				}
			}

			return false;
		}

		#endregion License Check and Create
	}
}
