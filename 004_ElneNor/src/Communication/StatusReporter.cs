namespace ElneNor.Communication
{
	using System;
	using GarleVik.Log;
	using GarleVik.Network;

	public class StatusReporter
	{
		/// <summary>
		/// Appended directly to the admin URL, so a trailing slash on that URL gives a double
		/// slash.
		/// </summary>
		private const string Endpoint = "/api/agent/status";

		private readonly string _endpoint;

		public StatusReporter(string adminUrl)
		{
			this._endpoint = adminUrl + Endpoint;
		}

		/// <summary>
		/// Errors are logged and not rethrown, so the caller cannot tell if delivery failed.
		/// </summary>
		public void SendStatus(string content, ILogger logger)
		{
			try
			{
				RestCaller.Post(this._endpoint, content, logger);
			}
			catch (Exception e)
			{
				logger.Error(e.Message);
			}
		}
	}
}
