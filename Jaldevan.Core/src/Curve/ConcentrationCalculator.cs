/*
 * Defines the selectable CV limits, with each enum value equal to its percentage. An extension
 * method turns a choice into a numeric limit, and the DynamicEnumValue attributes carry the
 * display text.
 */
using Jaldevan.Core.Utilities;

namespace Jaldevan.Core.Curve
{
    /// <summary>Concentration CV limit options (standard or %).</summary>
    public enum ConcentrationCvLimitEnum
	{																	   
		[DynamicEnumValue(DisplayName = "No limit")]
		none = 0,

		[DynamicEnumValue(DisplayName = "5", LimitPercent = 5)]
		CV5 = 5,

		[DynamicEnumValue(DisplayName = "10", LimitPercent = 10)]
		CV10 = 10,

		[DynamicEnumValue(DisplayName = "15", LimitPercent = 15)]
		CV15 = 15,

		[DynamicEnumValue(DisplayName = "20", LimitPercent = 20)]
		CV20 = 20,

        [DynamicEnumValue(DisplayName = "25", LimitPercent = 25)]
		CV25 = 25,

		[DynamicEnumValue(DisplayName = "30", LimitPercent = 30)]
		CV30 = 30,

		[DynamicEnumValue(DisplayName = "35", LimitPercent = 35)]
		CV35 = 35,

		[DynamicEnumValue(DisplayName = "40", LimitPercent = 40)]
		CV40 = 40,
	}

	
	public static class ConcentrationCvLimitEnumExtensions
	{
		/// <summary>
		/// Returns the enum's integer value as the percent, e.g. CV15 gives 15.0. For none it
		/// returns positive infinity, so any finite CV compares below the limit.
		/// </summary>
		public static double ToLimitPercent(this ConcentrationCvLimitEnum ccl)
		{
			if (ccl == ConcentrationCvLimitEnum.none)
				return double.PositiveInfinity;

			return (int)(ccl);
		}
	}
}
