using System.Collections.Generic;
using ZenraRex.CloudAPINet.Interop;

namespace Tests
{
    /// <summary>
    /// Keeps the progress an operation reports, for the tests to read.
    /// </summary>
    public class Recorder : TransactionInfo
    {
        public List<int> Progresses = new List<int>();

        public Recorder(params TransactionFlag[] flags) : base(new TransactionFlags(flags)) { }

        public override void Log(LogLevel level, params string[] messages)
        {
        }

        public override void Progress(int percentComplete)
        {
            Progresses.Add(percentComplete);
        }
    }
}
