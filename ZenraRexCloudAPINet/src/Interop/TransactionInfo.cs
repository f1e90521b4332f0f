using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenraRex.CloudAPINet.Interop
{
    /// <summary>
    /// Contains shared information about a current transaction
    /// such as log output, progress, abort status and flags
    /// </summary>
	public abstract class TransactionInfo
	{
        /// <summary>
        /// Gets any transaction flags set for this transaction
        /// </summary>
		public TransactionFlags TransactionFlags { get; private set; }

        /// <summary>
        /// Gets a boolean indicating if the transaction has been aborted
        /// </summary>
        public Boolean Aborted { get; protected set; }

        /// <summary>
        /// Gets/sets any aditional data for the current transaction.
        /// this data is used internally and will be overwritten by any
        /// more interal data fitting for the current operation
        /// </summary>
		public Object TransactionStatus { get; set; }

        /// <summary>
        /// Initializes a TransactionInfo with the given flags
        /// </summary>
		public TransactionInfo(TransactionFlags flags)
		{
			this.TransactionFlags = flags;
		}

        /// <summary>
        /// Logs sent from the web service implementing this call
        /// will be transmited using this method.
        /// </summary>
		public abstract void Log(LogLevel level, params String[] messages);

        /// <summary>
        /// Progress made by the web service implementing this call
        /// will be updated using this method.
        /// </summary>
		public abstract void Progress(Int32 percentComplete);

		public event EventHandler UserAbort;
		protected void OnUserAbort()
		{
			if (UserAbort != null) { UserAbort(this, new System.EventArgs()); }
		}
		/// <summary>
		/// Aborted is set before the event fires, so handlers already see it as true. A second call
		/// raises the event again.
		/// </summary>
		public void Abort()
		{
			Aborted = true;
			OnUserAbort();
		}

		/// <summary>
		/// Logs a standard message from the web service implementing this call
		/// </summary>
		public void Log(params String[] messages)
		{
			this.Log(LogLevel.Log, messages);
		}
	}

	/// <summary>
	/// Maps a sub-operation's 0–100 progress into a slice of the parent's range and forwards logs
	/// unchanged. Aborting the parent aborts this child through the UserAbort subscription, but
	/// aborting the child does not reach the parent.
	/// </summary>
	internal class PartialTransactionInfo : TransactionInfo
	{
		TransactionInfo Parent{get;set;}
		Int32 ProgressStart{get;set;}
		Int32 ProgressEnd{get;set;}
		Int32 ProgressDelta{get;set;}
		public PartialTransactionInfo(TransactionInfo parent, TransactionFlags flags, Int32 progressStart, Int32 progressEnd)
			: base(flags)
		{
			this.Parent = parent;
			this.ProgressStart = progressStart;
			this.ProgressEnd = progressEnd;
			this.ProgressDelta = this.ProgressEnd - this.ProgressStart;
			parent.UserAbort += parent_UserAbort;
		}

		~PartialTransactionInfo()
		{
			Parent.UserAbort -= parent_UserAbort;
		}

		void parent_UserAbort(object sender, EventArgs e)
		{
			Abort();
		}

		/// <summary>
		/// Flags start empty unless copyFlags is true.
		/// </summary>
		public PartialTransactionInfo(TransactionInfo parent, Int32 progressStart, Int32 progressEnd, Boolean copyFlags = false)
			: this(parent, copyFlags ? parent.TransactionFlags : new TransactionFlags(), progressStart, progressEnd)
		{}

		public override void Log(LogLevel level, params String[] messages)
		{
			this.Parent.Log(level, messages);
		}

		public override void Progress(Int32 percent)
		{
			// Example: a range of 20–60 at 50 percent gives 20 + 40 * 50 / 100 = 40.
			Int32 percentageInPart = (Int32)Math.Round(this.ProgressStart + this.ProgressDelta * percent / 100.0);
			this.Parent.Progress(percentageInPart);
		}

		/// <summary>
		/// Creates a divided progress reporter
		/// </summary>
		internal static TransactionInfo Create(TransactionInfo info, Int32 part, Int32 total)
		{
			// Integer division sets the slice width. With total 3, part 1 covers 33–66. total must
			// be non-zero.
			return new PartialTransactionInfo(info, (100 / total) * (part), (100 / total) * (part + 1), false);
		}
	}
}
