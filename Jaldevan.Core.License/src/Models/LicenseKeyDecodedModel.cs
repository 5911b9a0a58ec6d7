/*
 * The payload that is signed inside a license. EncodeLicenseKey writes it as UTF-16 JSON, and the
 * checker reads it back to compare the fingerprint, product and trial dates.
 */
using System;
using Newtonsoft.Json;

namespace Jaldevan.Core.License.Models
{
	public class LicenseKeyDecodedModel
	{
		[JsonProperty(Order = 1)]
		public string LicenseId { get; set; }

		[JsonProperty(Order = 2)]
		public LicenseType LicenseType { get; set; }

		[JsonProperty(Order = 3)]
		public string Fingerprint { get; set; }

		[JsonProperty(Order = 4)]
		public DateTime ExpirationDate { get; set; }

		[JsonProperty(Order = 5)]
		public DateTime CreatedDate { get; set; }

		[JsonProperty(Order = 6)]
		public ProductName ProductName { get; set; }
	}
}
