/*
 * Keeps a time-limited, in-memory map from normalized remote paths to the objects found there and,
 * for folders, their child listings. RegisterObject is the only writer: it stores an entry,
 * patches the parent's cached listing, and recurses into any listing it is given, so every listed
 * child also gets its own entry. UnregisterObject marks an entry expired and drops it from the
 * parent's listing. The lookups treat expired entries exactly like absent ones and return null for
 * both, so callers only ever see live data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace ZenraRex.CloudAPINet.Data
{
	public class RemoteFileCache
	{
		/// <summary>
		/// Keyed by RemotePath.NormalizedPath, so "a\b" and "/a/./b" share the entry "/a/b";
		/// expired items stay in the map until overwritten.
		/// </summary>
		private Dictionary<string, RemoteFileCacheItem> itemsByPath = new Dictionary<string, RemoteFileCacheItem>();

		/// <summary>
		/// Passed unchanged to every RemoteFileCacheItem created here; the parameterless
		/// constructor uses 900.
		/// </summary>
		public uint Timeout { get; private set; }

		public RemoteFileCache() : this(900) { }
		public RemoteFileCache(uint timeout)
		{
			Timeout = timeout;
		}

		public void RegisterObject(RemotePath path, RemoteObject remoteObject, RemoteObject[] contents = null)
		{
			// The object's Path is overwritten before it is used as the key, so later lookups
			// through remoteObject.Path (as DeleteObject does) match this entry.
			remoteObject.Path = path;
			itemsByPath[remoteObject.Path.NormalizedPath] = new RemoteFileCacheItem(remoteObject, contents, Timeout);

			// If the parent's listing is cached, append this object unless the listing already
			// holds its name, then re-register the parent. An entry of that name is replaced.
			if (path.Parent != null)
			{
				RemoteObject file = GetFile(path.Parent);
				if (file != null)
				{
					RemoteObject[] files = GetFilesContained(path.Parent);
					if (files != null)
					{
						bool found = false;
						for (uint i = 0; i < files.Length; i++)
						{
							if (path.Name == files[i].Name)
							{
								files[i] = remoteObject;
								found = true;
								break;
							}
						}
						if (!found)
						{
							RemoteObject[] newFiles = new RemoteObject[files.Length + 1];
							files.CopyTo(newFiles, 0);
							newFiles[files.Length] = remoteObject;
							RegisterObject(path.Parent, file, newFiles);
						}
					}
				}
			}
			if (contents != null)
			{
				// Each child keeps the listing cached for it, if any.
				foreach (RemoteObject ro in contents)
				{
					// The backslash separator is fine because RemotePath splits on both '/' and
					// '\', giving e.g. "/docs/a.txt".
					RemotePath childPath = new RemotePath(remoteObject.Path.NormalizedPath + "\\" + ro.Name);
					// The child's existing listing is read before the child entry is replaced, so
					// a cached subfolder keeps its contents; registering the child then finds its
					// name in this listing and stops there, which ends the recursion.
					RegisterObject(childPath, ro, GetFilesContained(childPath));
				}
			}
		}

		public void UnregisterObject(RemotePath path)
		{
			// Read before expiring so item.File can still be compared against the parent's listing
			// below.
			RemoteFileCacheItem item = itemsByPath[path.NormalizedPath];
			if (ContainsPath(path))
			{
				item.Expire();
			}
			if (path.Parent != null && ContainsPath(path.Parent) && item != null)
			{
				RemoteObject[] files = GetFilesContained(path.Parent);
				if (files != null)
				{
					List<RemoteObject> newFiles = new List<RemoteObject>();
					for (uint i = 0; i < files.Length; i++)
					{
						// Removal is by object reference, not by name, so only the exact instance
						// cached for this path is dropped.
						if (files[i] != item.File)
						{
							newFiles.Add(files[i]);
						}
					}
					// Re-registering the parent with the filtered list replaces its cached
					// listing.
					RegisterObject(path.Parent, itemsByPath[path.Parent.NormalizedPath].File, newFiles.ToArray());
				}
			}
		}

		public bool ContainsPath(RemotePath path)
		{
			return ContainsPath(path.NormalizedPath);
		}

		public bool ContainsPath(string path)
		{
			// Expired entries are reported as missing even though their keys remain.
			return itemsByPath.ContainsKey(path) && !itemsByPath[path].Expired;
		}

		public RemoteObject GetFile(RemotePath path)
		{
			if (!ContainsPath(path))
			{
				return null;
			}
			return itemsByPath[path.NormalizedPath].File;
		}

		public RemoteObject[] GetFilesContained(RemotePath path)
		{
			if (!ContainsPath(path))
			{
				return null;
			}
			return itemsByPath[path.NormalizedPath].FilesContained;
		}
	}
}
