// Part of the stand-in for the health-check assembly (see stubs/ in the README).
using System;

namespace PingCastle
{
	public class PingCastleException : Exception
	{
		public PingCastleException(string message)
			: base(message)
		{
		}

		public PingCastleException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
