using System;
using System.Drawing;

namespace ZenraRex.CloudAPINet.Data
{
	/// <summary>
	/// Cached folder listing with an absolute expiry, given as seconds from construction.
	/// </summary>
	class RemoteFileCacheItem
	{
		RemoteObject file;
		DateTime expirationTime;
		RemoteObject[] filesContained;

		public RemoteObject File
		{
			get
			{
				return file;
			}
		}

		public DateTime ExpirationTime
		{
			get
			{
				return expirationTime;
			}
		}

		public RemoteObject[] FilesContained
		{
			get
			{
				return filesContained;
			}
		}

		public Boolean Expired
		{
			get
			{
				return expirationTime < DateTime.Now;
			}
		}

		internal RemoteFileCacheItem(RemoteObject file, RemoteObject[] contents, long expiration)
		{
			this.file = file;
			expirationTime = DateTime.Now.AddSeconds(expiration);
			filesContained = contents;
		}

		/// <summary>
		/// Only ever moves the expiry earlier, never later. After this call Expired becomes true
		/// once the clock passes this moment.
		/// </summary>
		internal void Expire()
		{
			if (expirationTime > DateTime.Now)
			{
				expirationTime = DateTime.Now;
			}
		}
	}

	/// <summary>
	/// Represents a remote file or folder
	/// </summary>
	public abstract class RemoteObject
	{
		RemotePath path;
		RemoteObject[] contents;

		/// <summary>
		/// Gets the identifier of this file
		/// </summary>
		public abstract String Id { get; }

		/// <summary>
		/// Gets the name of this file
		/// </summary>
		public abstract String Name { get; }

		/// <summary>
		/// Gets the icon associated with this file
		/// 
		/// can be expensive to compute
		/// </summary>
		public abstract Icon Icon { get; }

		/// <summary>
		/// Gets the creation time of this file
		/// </summary>
		public abstract DateTime CreatedTime { get; }

		/// <summary>
		/// Gets the last updated time of this file
		/// </summary>
		public abstract DateTime UpdatedTime { get; }

		/// <summary>
		/// Gets the last accessed time ot this file
		/// </summary>
		public abstract DateTime LastAccessedTime { get; }

		/// <summary>
		/// Fixed default timestamp for subclasses: file time 0 converted to local time.
		/// </summary>
		protected static DateTime DefaultDate { get { return DateTime.FromFileTime(0); } }

		/// <summary>
		/// Gets the file size of this file
		/// </summary>
		public abstract UInt64 Size { get; }

		/// <summary>
		/// Gets a boolean indicating if this RemoteObject is a folder
		/// </summary>
		public abstract Boolean IsFolder { get; }

		/// <summary>
		/// Gets a boolean indicating if this RemoteObject is a file
		/// </summary>
		public abstract Boolean IsFile { get; }

		/// <summary>
		/// Gets the path of this file
		/// </summary>
		public RemotePath Path
		{
			get
			{
				return path;
			}
			// Only the library assigns Path; outside callers can only read it.
			internal set
			{
				path = value;
			}
		}

		/// <summary>
		/// Gets the contents of this file if it is a folder
		/// </summary>
		internal RemoteObject[] Contents
		{
			get
			{
				return contents;
			}
			set
			{
				contents = value;
			}
		}
	}
}
