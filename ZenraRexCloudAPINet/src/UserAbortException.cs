/*
 * Exception carrying the TransactionInfo of the aborted transaction, with the message defaulting
 * to empty.
 */
using System;

namespace ZenraRex.CloudAPINet
{
	using Interop;
	public class UserAbortException : Exception
	{
		public TransactionInfo Info { get; private set; }
		public UserAbortException(TransactionInfo info, String message = "", Exception innerException = null)
			: base(message, innerException)
		{
			this.Info = info;
		}
	}
}
