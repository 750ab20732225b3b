namespace ElneNor.Communication
{
	using Newtonsoft.Json;

	/// <summary>
	/// One add-on found in one browser; the JSON names are what the status endpoint of the server URL receives.
	/// </summary>
	public class Extension
	{
		[JsonProperty("browser")]
		public string Browser
		{
			get; set;
		}

		[JsonProperty("extensionId")]
		public string ExtensionId
		{
			get; set;
		}

		[JsonProperty("version")]
		public string Version
		{
			get; set;
		}

		public override string ToString()
		{
			// Used for logging only; the report itself is built with JsonConvert.
			return "Browser: " + this.Browser + ", ExtensionId: " + this.ExtensionId + ", Version: " + this.Version;
		}
	}
}
