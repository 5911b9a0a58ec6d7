/*
 * Holds a license file's three parts, customer, license and machine data, stored as JSON. Loading
 * a file deserializes a complete temporary model and copies its three parts onto this one, and
 * SaveLicense writes the whole model back out. EncodeLicenseKey builds the signed key payload from
 * the license and machine data, and DecodeLicenseKey reads it back.
 */
using Jaldevan.Core.Data;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Text;

namespace Jaldevan.Core.License.Models
{
	public class LicenseModel : JData
	{
		#region JDataSchemaStuff
		protected override int VersionNumberDefault => 1;
		protected override void UpgradeToCurrentVersion(int prevFormatVersionNumber, byte[] prevFormatData)
		{
			base.UpgradeToCurrentVersion(prevFormatVersionNumber, prevFormatData);
		}
		#endregion

		#region Public Properties

		/// <summary>
		/// Customer Data
		/// </summary>
		public CustomerDataModel CustomerData { get; set; } = new CustomerDataModel();

		/// <summary>
		/// License Data
		/// </summary>
		public LicenseDataModel LicenseData { get; set; } = new LicenseDataModel();

		/// <summary>
		/// Machine Data
		/// </summary>
		public MachineDataModel MachineData { get; set; } = new MachineDataModel();

		#endregion Public Properties

		#region Public Constructors

		public LicenseModel() { }

		public LicenseModel(string serializedJson)
		{
			FromJson(serializedJson);
		}

		#endregion Public Constructors

		#region Public Methods

		public string AsJson()
		{
			return JsonConvert.SerializeObject(this);
		}

		public LicenseKeyDecodedModel DecodeLicenseKey()
		{
			// Throws when the key text deserializes to null. A null LicenseKey already throws
			// inside GetString.
			LicenseKeyDecodedModel licenseKeyDecodedModel = JsonConvert.DeserializeObject<LicenseKeyDecodedModel>(Encoding.Unicode.GetString(LicenseData.LicenseKey))
				?? throw new JsonSerializationException($"Failed to decode license data for license {LicenseData.LicenseId}.");

			return licenseKeyDecodedModel;
		}

		/// <summary>
		/// Evaluation keys need a real expirationDate, or the checker rejects them as
		/// InvalidLicense. The fingerprint is taken from MachineData, so that must be filled first.
		/// </summary>
		public byte[] EncodeLicenseKey(DateTime expirationDate = new DateTime())
		{
			//Encoding only encodes the license key.
			LicenseKeyDecodedModel licenseKeyDecodedModel = new LicenseKeyDecodedModel()
			{
				LicenseId = LicenseData.LicenseId,
				LicenseType = LicenseData.LicenseType,
				Fingerprint = MachineData.Fingerprint,
				ExpirationDate = expirationDate, // used only for evaluation license type
				CreatedDate = LicenseData.CreatedDate,
				ProductName = LicenseData.ProductName
			};

			return System.Text.Encoding.Unicode.GetBytes(JsonConvert.SerializeObject(licenseKeyDecodedModel));
		}

		/// <summary>
		/// Replaces all three parts of this model. A missing file or bad JSON throws.
		/// </summary>
		public LicenseDataModel RecallLicenseData(string filePath)
		{
			using (StreamReader reader = new StreamReader(filePath))
			{
				string licenseJson = reader.ReadToEnd();
				FromJson(licenseJson);
				return LicenseData;
			}
		}

		public void SaveLicense(string filePath)
		{
			using (var writer = new StreamWriter(filePath))
			{
				writer.Write(AsJson());
				writer.Close();
			}
		}

		#endregion Public Methods

		#region Private Methods

		/// <summary>
		/// Parts that are absent from the JSON take the temporary model's fresh defaults, so this
		/// model's earlier values are not kept.
		/// </summary>
		private void FromJson(string serializedJson)
		{
			LicenseModel licenseModel = JsonConvert.DeserializeObject<LicenseModel>(serializedJson)
				?? throw new JsonSerializationException("Failed to read license data.");
			CustomerData = licenseModel.CustomerData;
			LicenseData = licenseModel.LicenseData;
			MachineData = licenseModel.MachineData;
		}
		#endregion Private Methods
	}
}
