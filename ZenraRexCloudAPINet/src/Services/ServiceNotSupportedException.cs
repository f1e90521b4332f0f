/*
 * Declares an internal exception type with only a parameterless constructor.
 */
using System;

namespace ZenraRex.CloudAPINet.Services
{
	class ServiceNotSupportedException : Exception
	{
		public ServiceNotSupportedException() :
			base()
		{
		}
	}
}
