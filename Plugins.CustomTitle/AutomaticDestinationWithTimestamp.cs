/*
 * Pairs an AutomaticDestination with a DateTime. Both are set once in the constructor and exposed
 * through read-only properties, with no checks on the values passed.
 */
using System;
using JumpList.Automatic;
 
namespace Plugins.CustomTitle
{
	public class AutomaticDestinationWithTimestamp
	{
		private readonly AutomaticDestination _automaticDestination;
		private readonly DateTime _timestamp;

		public AutomaticDestination AutomaticDestination
		{
			get { return _automaticDestination; }
		}

		public DateTime Timestamp
		{
			get { return _timestamp; }
		}

		public AutomaticDestinationWithTimestamp(AutomaticDestination automaticDestination, DateTime timestamp)
		{
			_automaticDestination = automaticDestination;
			_timestamp = timestamp;
		}
	}
}
