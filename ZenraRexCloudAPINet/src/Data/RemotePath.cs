/*
 * Parses a slash-separated remote path into segments, resolving "." and ".." and accepting '/' and
 * '\' alike. The result is immutable: NormalizedPath always begins with "/", Name is the last
 * segment, and Parent is computed lazily by slicing off that segment.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenraRex.CloudAPINet.Data
{
	public class RemotePath
	{
		private string name;
		public String Name
		{
			get
			{
				return name;
			}
		}
		private string normalizedPath;
		public String NormalizedPath
		{
			get
			{
				return normalizedPath;
			}
		}
		/// <summary>
		/// Never contains "." or ".." and has no empty segments.
		/// </summary>
		private string[] slicedPath;
		public String[] SlicedPath
		{
			get
			{
				return slicedPath;
			}
		}
		public String this[int index]
		{
			get
			{
				return slicedPath[index];
			}
		}
		public int Length
		{
			get
			{
				// Only the protected constructor assigns slicedPath, so this is null only while
				// that constructor runs.
				if (slicedPath != null)
					return slicedPath.Length;
				else
					return 0;
			}
		}

		private RemotePath parent;
		public RemotePath Parent
		{			
			get
			{
				// Computed once and cached; the root (Length 0) keeps returning null.
				if (parent == null && Length > 0)
				{
					parent = Slice(0, Length - 1);
				}
				return parent;
			}
		}

		public RemotePath(string path) : this(path.Split(new char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries)) 
		{
		}
		protected RemotePath(string[] sourceSlicedPath)
		{
			List<string> normalizedSlicedPath = new List<string>();
			for(uint i = 0; i < sourceSlicedPath.Length; i++)
			{
				// Example: "a\./b/../c" splits to a, ., b, .., c and normalizes to [a, c], giving
				// "/a/c" with Name "c"; a ".." at the root is ignored.
				if(sourceSlicedPath[i] == ".")
					continue;
				else if (sourceSlicedPath[i] == "..")
				{
					if (normalizedSlicedPath.Count > 0)
						normalizedSlicedPath.RemoveAt(normalizedSlicedPath.Count - 1);
				}
				else
					normalizedSlicedPath.Add(sourceSlicedPath[i]);
			}
			slicedPath = normalizedSlicedPath.ToArray();
			// The root gives "/" with Name left null.
			normalizedPath = "/";
			if (slicedPath.Length > 0)
			{
				normalizedPath += String.Join("/", slicedPath);
				name = slicedPath[slicedPath.Length - 1];
			}
		}
		protected RemotePath(RemotePath basePath) : this(basePath.SlicedPath)
		{
		}

		public RemotePath Slice(int beginIndex)
		{
			return Slice(beginIndex, SlicedPath.Length - beginIndex);
		}
		/// <summary>
		/// Goes back through the normalizing constructor, so the slice is a fresh, independent
		/// RemotePath.
		/// </summary>
		public RemotePath Slice(int beginIndex, int length)
		{
			String[] newSlicedPath = new String[length];
			Array.Copy(SlicedPath, beginIndex, newSlicedPath, 0, length);
			return new RemotePath(newSlicedPath);
		}

		public bool IsRoot
		{
			get
			{
				return Length == 0;
			}
		}
	}
}
