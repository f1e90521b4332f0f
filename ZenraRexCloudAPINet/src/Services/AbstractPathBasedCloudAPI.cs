/*
 * Adapts the path-based CloudAPI operations for services that address objects by path string,
 * passing RemotePath.NormalizedPath (such as "/a/b") straight to the abstract by-path methods,
 * with no cache in between.
 */
using ZenraRex.CloudAPINet.Data;
using ZenraRex.CloudAPINet.Interop;

namespace ZenraRex.CloudAPINet.Services
{
	abstract class AbstractPathBasedCloudAPI : CloudAPI
	{
		public abstract RemoteObject GetObjectByPath(TransactionInfo info, string id);
		/// <summary>
		/// ".." and "." have already been resolved, so implementations only ever see a "/"-rooted
		/// path without them.
		/// </summary>
		public override RemoteObject GetObject(TransactionInfo info, RemotePath remotePath)
		{
			return GetObjectByPath(info, remotePath.NormalizedPath);
		}

		public abstract RemoteObject CreateFolderByPath(TransactionInfo info, string path);
		/// <summary>
		/// Only the normalized path is forwarded; the TransactionFlags in info are left for the
		/// implementation to read.
		/// </summary>
		public override RemoteObject CreateFolder(TransactionInfo info, RemotePath path)
		{
			return CreateFolderByPath(info, path.NormalizedPath);
		}

		public override void DeleteObject(TransactionInfo info, RemoteObject remoteObject)
		{
		}
	}
}
