/*
 * Per-user status payload whose JSON names are userName and extensions; ToString shows the list
 * object itself, not its items.
 */
namespace ElneNor.Communication
{
	using System.Collections.Generic;
	using Newtonsoft.Json;

	public class Status
	{
		[JsonProperty("userName")]
		public string UserName
		{
			get; set;
		}

		[JsonProperty("extensions")]
		public List<Extension> Extensions
		{
			get; set;
		}

		public override string ToString()
		{
			return string.Format("{0}: {1}, {2}: {3}", "UserName", this.UserName, "Extensions", this.Extensions);
		}
	}
}
