namespace Jaldevan.Core.License.Models
{
	/// <summary>
	/// Customer Data entered with a licence request.
	/// </summary>
	public class CustomerDataModel
	{
		public string FirstName { get; set; }

		public string LastName { get; set; }

		public string Email { get; set; }

		public string ContactNumber { get; set; }

		public string OrganizationName { get; set; }

		public string PurchaseOrderNumber { get; set; }
	}
}
