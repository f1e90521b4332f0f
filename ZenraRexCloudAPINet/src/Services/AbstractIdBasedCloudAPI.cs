/*
 * Builds path-based operations for services that address objects by id rather than by path, with a
 * RemoteFileCache standing in for path lookup. GetObject resolves a path by listing its parent,
 * which caches all the siblings as well; GetFolderContents lists a folder by first resolving it
 * through GetObject, so the two recurse towards the root, where GetRootObject ends the chain. The
 * mutating operations resolve their paths this way, call the object-based overloads, and then
 * update the cache so later lookups can skip the service. Each step gets a PartialTransactionInfo
 * over a successive numeric span (such as 0–10, then 10–100) of the caller's info.
 */
using System.IO;
using ZenraRex.CloudAPINet.Data;
using ZenraRex.CloudAPINet.Interop;

namespace ZenraRex.CloudAPINet.Services
{
    public abstract class AbstractIdBasedCloudAPI : CloudAPI
    {
        protected RemoteFileCache FileCache { get; private set; }

        public AbstractIdBasedCloudAPI() : base()
        {
            FileCache = new RemoteFileCache();
        }
        
        public override RemoteObject GetObject(TransactionInfo info, RemotePath remotePath)
        {
            // With Force set, every call reloads, and through GetFolderContents so does each
            // ancestor up to the root.
            if (info.TransactionFlags.Force || !FileCache.ContainsPath(remotePath.NormalizedPath))
            {
                if (remotePath.SlicedPath.Length == 0)
                {
                    RemoteObject rootObject = GetRootObject(info);
                    if (rootObject == null)
                        return null;

					// Registering the root with its Contents also caches every top-level child.
					FileCache.RegisterObject(remotePath, rootObject, rootObject.Contents);
                }
                else
                {
                    // Listing the parent caches every child, including this path if it exists;
                    // still missing afterwards means it does not exist, as does a missing parent.
                    RemoteObject[] contents;
                    try
                    {
                        contents = GetFolderContents(info, remotePath.Parent);
                    }
                    catch (RemoteFolderNotFoundException)
                    {
                        return null;
                    }
                    if (contents == null)
                        return null;
                    if (!FileCache.ContainsPath(remotePath))
                        return null;
                }
            }
            return FileCache.GetFile(remotePath);
        }
        public override RemoteObject CreateFolder(TransactionInfo info, RemotePath path)
        {
            // If the parent is missing and Recursive is set, this recurses upwards, creating each
            // missing ancestor before its child.
            RemoteObject folder = GetObject(new PartialTransactionInfo(info, 0, 10), path.Parent);
			if (folder == null)
			{
				if (!info.TransactionFlags.Recursive)
					throw new DirectoryNotFoundException("Remote path");
				CreateFolder(new PartialTransactionInfo(info, 10, 50, true), path.Parent);
				// Normally served from the cache, because the recursive CreateFolder call has just
				// registered the parent.
				folder = GetObject(new PartialTransactionInfo(info, 50, 60), path.Parent);
			}
			if (folder == null || !folder.IsFolder)
				throw new DirectoryNotFoundException();

			RemoteObject newRo;
			try
			{
				newRo = CreateFolder(new PartialTransactionInfo(info, 60, 100, true), folder, path.Name);
			}
			catch
			{
				// Any failure from the object-based overload reaches the caller as a bare
				// IOException.
				throw new IOException();
			}
            if (newRo != null)
                FileCache.RegisterObject(path, newRo, null);
            return newRo;
        }

        public override RemoteObject[] GetFolderContents(TransactionInfo info, RemotePath remotePath)
        {
            info.Log(LogLevel.Details, "Searching for: ", remotePath.NormalizedPath);
            RemoteObject folder = GetObject(info, remotePath);
            info.Log(LogLevel.Details, "Getting contents of ", remotePath.NormalizedPath);
            if (folder == null || !folder.IsFolder)
                throw new RemoteFolderNotFoundException(null, null);

            info.Log(LogLevel.Details, "Checking cache");
            RemoteObject[] folderContent = FileCache.GetFilesContained(remotePath);
            // A missing listing or Force triggers a download; the result is cached with the folder.
            if (folderContent == null || info.TransactionFlags.Force)
            {
                info.Log(LogLevel.Details, "Not in cache, downloading");
                // Registering the folder with the downloaded list also registers each child under
                // "/folder/child".
                folderContent = GetFolderContents(info, folder);
                if (folderContent == null)
                    return null;
                FileCache.RegisterObject(remotePath, folder, folderContent);
            }
            info.Log(LogLevel.Details, "Returning");
            return folderContent;
        }

        public override RemoteObject UploadFile(TransactionInfo info, string localFile, RemotePath remotePath)
		{
			RemoteObject remoteFolder = GetObject(new PartialTransactionInfo(info, 0, 10), remotePath.Parent);
			if (remoteFolder == null)
				throw new DirectoryNotFoundException("No existe el folder con ruta remota " + remotePath.Parent.NormalizedPath);
			// The object-based overload receives the resolved folder and only the final name
			// segment.
			RemoteObject uploadedFile = UploadFile(new PartialTransactionInfo(info, 10, 100, true), localFile, remoteFolder, remotePath.Name);
			FileCache.RegisterObject(remotePath, uploadedFile, null);
			return uploadedFile;
		}
        public override void DownloadFile(TransactionInfo info, RemotePath remoteFile, string localFile)
        {
            // The file is passed on whether or not the lookup found it.
            RemoteObject file = GetObject(new PartialTransactionInfo(info, 0, 10), remoteFile);
            DownloadFile(new PartialTransactionInfo(info, 10, 100, true), file, localFile);
        }
        public override RemoteObject MoveObject(TransactionInfo info, RemotePath remoteFile, RemotePath destination)
        {
            RemoteObject file = GetObject(new PartialTransactionInfo(info, 0, 10), remoteFile);
            if (file == null)
                throw new RemoteFolderNotFoundException(null, null);
            RemoteObject destinationFolder = GetObject(new PartialTransactionInfo(info, 10, 20), destination.Parent);
            if (destinationFolder == null)
                throw new RemoteFolderNotFoundException(null, null);
            RemoteObject newFile = MoveObject(new PartialTransactionInfo(info, 20, 100, true), file, destinationFolder, destination.Name);
            // The listing must be read before UnregisterObject, because once the entry is expired
            // GetFilesContained returns null; re-registering it at the destination re-keys every
            // cached child under the new path.
            var contents = FileCache.GetFilesContained(remoteFile);
            FileCache.UnregisterObject(remoteFile);
            FileCache.RegisterObject(destination, newFile, contents);
            return newFile;
        }
        public override RemoteObject CopyObject(TransactionInfo info, RemotePath remoteFile, RemotePath destination)
        {
            RemoteObject file = GetObject(new PartialTransactionInfo(info, 0, 10), remoteFile);
            if (file == null)
                throw new RemoteFolderNotFoundException(null, null);
            RemoteObject destinationFolder = GetObject(new PartialTransactionInfo(info, 10, 20), destination.Parent);
            if (destinationFolder == null)
                throw new RemoteFolderNotFoundException(null, null);
            RemoteObject newFile = CopyObject(new PartialTransactionInfo(info, 20, 100, true), file, destinationFolder, destination.Name);
            // The source entry stays live, so both paths are cached, each under its own
            // RemotePath.
            var contents = FileCache.GetFilesContained(remoteFile);
            FileCache.RegisterObject(destination, newFile, contents);
            return newFile;
        }

        public override void DeleteObject(TransactionInfo info, RemotePath remotePath)
        {
            RemoteObject remoteObject = GetObject(new PartialTransactionInfo(info, 0, 10), remotePath);
            if (remoteObject == null)
                throw new RemoteObjectNotFoundException(null, null);
            DeleteObject(new PartialTransactionInfo(info, 10, 100, true), remoteObject);
			// remoteObject.Path was set by RegisterObject when GetObject cached it, so this
			// expires the same key and removes the object from its parent's listing.
			FileCache.UnregisterObject(remoteObject.Path);
		}
        
        public abstract RemoteObject GetRootObject(TransactionInfo info);
        public abstract RemoteObject GetObjectById(TransactionInfo info, string id);
    }
}
