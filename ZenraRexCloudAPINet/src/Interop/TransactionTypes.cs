/*
 * Defines the log severity levels and the transaction flag values, plus an internal
 * TransactionInfo whose logging and progress calls do nothing and which can only be constructed
 * from inside the class.
 */
using ZenraRex.CloudAPINet.Data;
using System;

namespace ZenraRex.CloudAPINet.Interop
{
    public enum LogLevel
    {        
        Trace,
        Debug,
        Info,
        Log,
        Warning,
        Error,
        Severe,
        /// <summary>
        /// These aliases share values with the earlier members, so Details equals Trace, Verbose
        /// equals Debug and Normal equals Info.
        /// </summary>
        Details = Trace,
        Verbose = Debug,
        Normal = Info
    }

    public enum TransactionFlag
    {
        Overwrite,
        Recursive,
        Resume,
        Force
    }

    internal class DebugTransactionInfo : TransactionInfo
    {
       private DebugTransactionInfo(TransactionFlags flags)
            : base(flags)
        {
            
        }

        public override void Progress(int progress)
        {
         
        }

        public override void Log(LogLevel level, params String[] messages)
        {
         
        }
        
    }
}
