/*
 * Implements TransactionInfo as a no-op: logging and progress reports are accepted and discarded.
 */
using System;


namespace ZenraRex.CloudAPINet.Interop
{
    public class EmptyTransactionInfo : TransactionInfo
    {
        public EmptyTransactionInfo(TransactionFlags flags) : base(flags)
        {
        }

        public override void Log(LogLevel logLevel, params string[] messages)
        {
        }

        public override void Progress(int progress)
        {
        }
    }

    
}
