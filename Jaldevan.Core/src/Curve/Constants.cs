namespace Jaldevan.Core.Curve
{
	/// <summary>
	/// Const values are compiled into calling assemblies, so changing one requires rebuilding them.
	/// </summary>
	public class Constants
	{
		#region Tolerance

		/// <summary>
		/// typically used for iterative fitting to desired x intercept
		/// </summary>
		public const double lambda = 10d;

		#endregion
	}
}
