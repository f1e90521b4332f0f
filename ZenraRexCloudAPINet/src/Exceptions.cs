using System;

namespace ZenraRex.CloudAPINet
{
	using Data;
    /// <summary>
    /// Exception when a local file has not been found
    /// </summary>
	public class LocalFileNotFoundException : Exception
	{
		public LocalFileNotFoundException(String message = null, Exception innerException = null)
			: base(message, innerException)
		{ }
	}

    /// <summary>
    /// Exception when a local folder has not been found
    /// </summary>
	public class LocalFolderNotFoundException : Exception
	{
		public LocalFolderNotFoundException(String message = null, Exception innerException = null)
			: base(message, innerException)
		{ }
	}

	/// <summary>
	/// Base Exception when a remote object was not found
	/// </summary>
	public class RemoteObjectNotFoundException : Exception
	{
		/// <summary>
		/// Base of the file and folder not-found exceptions, so one catch handles both.
		/// </summary>
		public RemoteObjectNotFoundException(String message = null, Exception innerException = null)
			: base(message, innerException)
		{ }
	}

	/// <summary>
	/// Exception when a remote file was not found
	/// </summary>
	public class RemoteFileNotFoundException : RemoteObjectNotFoundException
	{
		public RemoteFileNotFoundException(String message = null, Exception innerException = null)
			: base(message, innerException)
		{ }
	}

	/// <summary>
	/// Carries the folder path that was not empty.
	/// </summary>
	public class RemoteFolderNotEmptyException : Exception
	{
		RemotePath path;
		public RemotePath Path { get { return path; } }
		/// <summary>
		/// The message is built from path.NormalizedPath, so path must not be null.
		/// </summary>
		public RemoteFolderNotEmptyException(RemotePath path, Exception innerException = null) :
			base("The remote folder at path " + path.NormalizedPath + " is not empty", innerException)
		{
			this.path = path;
		}
	}

	/// <summary>
	/// Exception when a remote folder has not been found
	/// </summary>
	public class RemoteFolderNotFoundException : RemoteObjectNotFoundException
	{
		public RemoteFolderNotFoundException(String message = null, Exception innerException = null)
			: base(message, innerException)
		{ }
	}

	/// <summary>
	/// Exception when the remote object already exists
	/// </summary>
	public class RemoteObjectExistsException : Exception
	{
		public RemoteObjectExistsException(String message = null, Exception innerException = null)
			: base(message, innerException)
		{ }
	}
}
