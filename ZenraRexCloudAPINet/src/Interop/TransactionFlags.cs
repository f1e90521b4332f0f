/*
 * Converts a list of TransactionFlag values into four boolean switches that callers read through
 * TransactionInfo.TransactionFlags. Repeated flags have no further effect, values outside the four
 * cases are ignored, and an empty list leaves all four false.
 */
using ZenraRex.CloudAPINet.Data;
using ZenraRex.CloudAPINet.Services;
using ZenraRex.CloudAPINet.Interop;

namespace ZenraRex.CloudAPINet.Interop
{
	public class TransactionFlags
	{
		public bool Overwrite { get; set; }
		public bool Recursive { get; set; }
		public bool Resume { get; set; }
		public bool Force { get; set; }

		public TransactionFlags(params TransactionFlag[] flags)
		{
			foreach (TransactionFlag flag in flags)
			{
				switch (flag)
				{
					case TransactionFlag.Overwrite:
						Overwrite = true;
						break;
					case TransactionFlag.Recursive:
						Recursive = true;
						break;
					case TransactionFlag.Resume:
						Resume = true;
						break;
					case TransactionFlag.Force:
						Force = true;
						break;
				}
			}
		}
	}
}
