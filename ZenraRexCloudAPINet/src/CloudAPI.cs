using System;

namespace ZenraRex.CloudAPINet
{
	using Authentication;
	using Data;
	using Interop;
	/// <summary>
	/// Common base for cloud storage providers. Every operation takes a TransactionInfo for
	/// logging, progress and cancellation. The String overloads wrap the path in RemotePath and
	/// forward, so providers implement only the abstract members.
	/// </summary>
	public abstract class CloudAPI
	{
		public Boolean Authenticated { get; protected set; }

		/// <summary>
		/// Reading returns the provider's saved authentication state. Assigning calls
		/// RestoreAuthString, so setting a value read earlier restores that state.
		/// </summary>
		public String AuthString
		{
			get
			{
				return RetrieveAuthString();
			}
			set
			{
				RestoreAuthString(value);
			}
		}

		/// <summary>
		/// Occurs when the authentication has been updated
		/// </summary>
		public event EventHandler<AuthenticationEventArgs> AuthenticationUpdated;
		/// <summary>
		/// Providers call this when their authentication state changes. Handlers run synchronously
		/// on the calling thread, with this API as sender.
		/// </summary>
		protected void OnAuthenticationUpdated(AuthenticationEventArgs args)
		{
			if(AuthenticationUpdated != null){
				AuthenticationUpdated(this, args);
			}
		}

		/// <summary>
		/// Authenticates with the webservice provider using a web browser
		/// </summary>
		public abstract void Authenticate(TransactionInfo info);
		public abstract void RefreshAuthentication(TransactionInfo info);
		/// <summary>
		/// Restores a saved authentication state
		/// </summary>
		protected abstract void RestoreAuthString(String authString);
		/// <summary>
		/// Retrieves the current state of the API
		/// </summary>
		protected abstract String RetrieveAuthString();

		/// <summary>
		/// Retrieves an object by its path
		/// </summary>
		public RemoteObject GetObject(TransactionInfo info, String remoteFilePath)
		{
			return GetObject(info, new RemotePath(remoteFilePath));
		}

		/// <summary>
		/// Retrieves an object by its path
		/// </summary>
		public abstract RemoteObject GetObject(TransactionInfo info, RemotePath remotePath);

		/// <summary>
		/// Creates a remote folder at a given path
		/// </summary>
		public RemoteObject CreateFolder(TransactionInfo info, String remotePath){
			return CreateFolder(info, new RemotePath(remotePath));
		}

		/// <summary>
		/// Creates a remote folder at a given path
		/// </summary>
		public abstract RemoteObject CreateFolder(TransactionInfo info, RemotePath path);

		#region Retrieve Folder Contents

		/// <summary>
		/// Retrieves the contents of the given remote folder
		/// </summary>
		public RemoteObject[] GetFolderContents(TransactionInfo info, String remotePath)
		{
			return GetFolderContents(info, new RemotePath(remotePath));
		}
		/// <summary>
		/// Retrieves the contents of the given remote folder
		/// </summary>
		public abstract RemoteObject[] GetFolderContents(TransactionInfo info, RemotePath remotePath);

		#endregion

		#region Upload

		/// <summary>
		/// Uploads a local file onto the remote server
		/// </summary>
		public RemoteObject UploadFile(TransactionInfo info, String localFile, String remotePath)
		{
			return UploadFile(info, localFile, new RemotePath(remotePath));
		}

		/// <summary>
		/// Uploads a local file onto the remote server
		/// </summary>
		public abstract RemoteObject UploadFile(TransactionInfo info, String localFile, RemotePath remotePath);
		#endregion

		#region Download
		/// <summary>
		/// Downloads a remote file and saves it to the local machine
		/// </summary>
		public void DownloadFile(TransactionInfo info, String remoteFile, String localFile)
		{
			DownloadFile(info, new RemotePath(remoteFile), localFile);
		}

		/// <summary>
		/// Downloads a remote file and saves it to the local machine
		/// </summary>
		public abstract void DownloadFile(TransactionInfo info, RemotePath remoteFile, String localFile);

		public Boolean DownloadThumbnail(TransactionInfo info, String remoteFile, String localFile)
		{
			return DownloadThumbnail(info, new RemotePath(remoteFile), localFile);
		}

		/// <summary>
		/// Default for providers without thumbnails: returns false and writes no file. Callers
		/// should treat false as "no thumbnail".
		/// </summary>
		public virtual Boolean DownloadThumbnail(TransactionInfo info, RemotePath remoteFile, String localFile)
		{
			return false;
		}

		/// <summary>
		/// Same default as the path overload: no thumbnail and a false result.
		/// </summary>
		public virtual Boolean DownloadThumbnail(TransactionInfo info, RemoteObject remoteObject, String localFile)
		{
			return false;
		}
		#endregion

		#region Move
		/// <summary>
		/// Moves a remote file into a new folder
		/// </summary>
		public RemoteObject MoveObject(TransactionInfo info, String remoteFile, String destination)
		{
			return MoveObject(info, new RemotePath(remoteFile), new RemotePath(destination));
		}

		/// <summary>
		/// Moves a remote file into a new folder
		/// </summary>
		public abstract RemoteObject MoveObject(TransactionInfo info, RemotePath remoteFile, RemotePath destination);
		#endregion

		#region Copy
		/// <summary>
		/// Copies a remote file into a new folder
		/// </summary>
		public RemoteObject CopyObject(TransactionInfo info, String remoteFile, String destination)
		{
			return CopyObject(info, new RemotePath(remoteFile), new RemotePath(destination));
		}

		/// <summary>
		/// Copies a remote file into a new folder
		/// </summary>
		public abstract RemoteObject CopyObject(TransactionInfo info, RemotePath remoteFile, RemotePath destination);
		#endregion

		public void DeleteObject(TransactionInfo info, String remotePath)
		{
			DeleteObject(info, new RemotePath(remotePath));
		}

		public abstract void DeleteObject(TransactionInfo info, RemotePath remotePath);


		#region Versions with simplified file objects
		/// <summary>
		/// These overloads take objects the provider has already returned, with a parent folder and
		/// a name in place of a full path.
		/// </summary>
		public abstract RemoteObject CreateFolder(TransactionInfo info, RemoteObject parent, String name);

		public abstract RemoteObject[] GetFolderContents(TransactionInfo info, RemoteObject remoteFolder);

		public abstract RemoteObject UploadFile(TransactionInfo info, String localFile, RemoteObject remoteFolder, String name);

		public abstract void DownloadFile(TransactionInfo info, RemoteObject remoteObject, String localFile);

		public abstract RemoteObject MoveObject(TransactionInfo info, RemoteObject remoteObject, RemoteObject destinationFolder, String newName);

		public abstract RemoteObject CopyObject(TransactionInfo info, RemoteObject remoteObject, RemoteObject destinationFolder, String newName);

		public abstract void DeleteObject(TransactionInfo info, RemoteObject remoteObject);

		#endregion
	}
	/// <summary>
	/// Raised for authentication failures; the description and inner exception are both optional.
	/// </summary>
	public class AuthenticationException : Exception
	{
		public AuthenticationException(String description = null, Exception innerException = null)
			: base(description, innerException)
		{
		}
	}
}
