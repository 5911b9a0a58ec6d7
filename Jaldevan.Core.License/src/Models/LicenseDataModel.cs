using System;

namespace Jaldevan.Core.License.Models
{
	/// <summary>
	/// License Data: the outer, unsigned part of a licence file with the signed key and its
	/// signature.
	/// </summary>
	public class LicenseDataModel
	{
		public string LicenseId { get; set; }

		public LicenseType LicenseType { get; set; }

		public ProductName ProductName { get; set; }

		public DateTime CreatedDate { get; set; }

		public string SoftwareVersion { get; set; }

		public byte[] LicenseKey { get; set; }

		public byte[] Signature { get; set; }
	}
}
