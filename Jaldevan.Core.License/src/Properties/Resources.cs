namespace Jaldevan.Core.License.Properties
{
	/// <summary>
	/// Embedded resources of the licence check. The maker's RSA public key is not part of this
	/// source and none is made in its place, so obnodexPublicKey holds no key: every signed
	/// licence file fails the signature check (FileWithInvalidKey).
	/// </summary>
	internal static class Resources
	{
		internal static string obnodexPublicKey => null;
	}
}
