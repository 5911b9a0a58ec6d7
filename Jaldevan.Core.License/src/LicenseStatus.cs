/*
 * The outcomes of the license checks, shown through GetDescription. The date, fingerprint, product
 * and generic failures all share the same "Invalid License" label, so the label alone does not
 * tell them apart.
 */
using System.ComponentModel;

namespace Jaldevan.Core.License
{
	/// <summary>
	/// Enum of valid license status;
	/// </summary>
	public enum LicenseStatus
	{
		[Description("No License")] None,

		[Description("License Not Found")] FileNotFound,

		[Description("License Not Activated")] FileWithoutActivation,

		[Description("License Not Registered")] FileWithInvalidKey,

		[Description("Invalid License")] SystemDateInvalid,

		[Description("Evaluation Period Over")] FileWithExpiredDuration,

		[Description("Invalid License")] FingerprintMismatch,

		[Description("Invalid License")] ProductMismatch,

		[Description("Invalid License")] InvalidLicense,

		/// <summary>
		/// Only this value means every check passed.
		/// </summary>
		[Description("Valid License")] ValidLicense
	}
}
