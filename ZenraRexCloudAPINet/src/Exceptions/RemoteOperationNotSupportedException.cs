/*
 * Plain exception whose message and inner exception both default to null.
 */
using System;

namespace ZenraRex.CloudAPINet.Exceptions
{
	public class RemoteOperationNotSupportedException : Exception
	{
		public RemoteOperationNotSupportedException(String message = null, Exception exception = null)
			:base(message, exception)
		{
		}
	}
}
