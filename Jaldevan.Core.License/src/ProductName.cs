/*
 * Products a license can name. Both JSON libraries write it as the member name, for example
 * "Obnodex", rather than a number, and the Display names label it for users.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json.Converters;

namespace Jaldevan.Core.License
{
	[Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
	[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
	public enum ProductName
	{
		[Display(Name = "Select Product")]
		None,

		[Display(Name = "Obnodex")]
		Obnodex,

		[Display(Name = "CyPlex Explorer")]
		CyPlexExplorer,

		[Display(Name = "CyPlex Runner")]
		CyPlexRunner
	}
}
