using ZenraRex.CloudAPINet.Interop;

/// <summary>
/// An operation of the host: log lines go to its log, progress to its progress callback, whose
/// nonzero answer means the user asked to abort.
/// </summary>
internal class TCTransactionInfo : TransactionInfo
{
    internal TCTransactionInfo(TransactionFlags flags)
        : base(flags)
    {
    }

    public override void Log(LogLevel level, params string[] messages)
    {
        Module1.Log(level, messages);
    }

    public override unsafe void Progress(int percentComplete)
    {
        Report(null, null, percentComplete);
    }

    protected unsafe void Report(char* source, char* target, int percentComplete)
    {
        if (Module1.ProgressProc(Module1.PluginNumber, source, target, percentComplete) != 0)
        {
            Abort();
        }
    }
}

/// <summary>
/// An operation on one file: progress names its source and target.
/// </summary>
internal unsafe class TCFileTransactionInfo : TCTransactionInfo
{
    private char* source;
    private char* target;

    internal TCFileTransactionInfo(char* source, char* target, TransactionFlags flags)
        : base(flags)
    {
        this.source = source;
        this.target = target;
    }

    public override void Progress(int percentComplete)
    {
        Report(source, target, percentComplete);
    }
}
