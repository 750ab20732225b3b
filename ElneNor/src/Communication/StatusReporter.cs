namespace ElneNor.Communication
{
	using System;
	using GarleVik.Log;
	using GarleVik.Network;

	public class StatusReporter
	{
		/// <summary>
		/// Appended directly to the server URL, so a trailing slash on that URL gives a double
		/// slash.
		/// </summary>
		private const string Endpoint = "/api/agent/status";

		private readonly string _endpoint;

		public StatusReporter(string serverUrl)
		{
			this._endpoint = serverUrl + Endpoint;
		}

		/// <summary>
		/// Errors are logged and not rethrown; returns whether the server accepted the status.
		/// </summary>
		public bool SendStatus(string content, ILogger logger)
		{
			try
			{
				return RestCaller.Post(this._endpoint, content, logger);
			}
			catch (Exception e)
			{
				logger.Error(e.Message);
				return false;
			}
		}
	}
}
