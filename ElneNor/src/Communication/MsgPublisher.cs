/*
 * Publisher configured from the utility settings; it keeps its own logger reference and adds no
 * behaviour to the base class.
 */
namespace ElneNor.Communication
{
	using ElneNor.Configuration;
	using GarleVik.Log;
	using GarleVik.zmq;

	public class MsgPublisher : Publisher
	{
		private readonly ILogger _logger;

		public MsgPublisher(UtilityConfiguration configuration, ILogger logger)
			: base(configuration, logger)
		{
			this._logger = logger;
		}
	}
}
