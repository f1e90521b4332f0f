using System;
using System.Drawing;
using ZenraRex.CloudAPINet.Data;

namespace ZenraRex.CloudAPINet.Services.CloudGroup.Data
{
	/// <summary>
	/// An object of a service, seen inside the group. Everything but the name is read from the
	/// service's own object; the name is the object's own unless one is given.
	/// </summary>
	public class ForwardedRemoteObject : RemoteObject
	{
		private RemoteObject remote;
		private string forwardingRoot;
		private string name;

		public ForwardedRemoteObject(RemoteObject remote, string forwardingRoot)
			: this(remote, forwardingRoot, remote.Name)
		{
		}

		public ForwardedRemoteObject(RemoteObject remote, string forwardingRoot, string name)
		{
			this.remote = remote;
			this.forwardingRoot = forwardingRoot;
			this.name = name;
		}

		public override string Id { get { return remote.Id; } }
		public override string Name { get { return name; } }
		public override Icon Icon { get { return remote.Icon; } }
		public override DateTime CreatedTime { get { return remote.CreatedTime; } }
		public override DateTime UpdatedTime { get { return remote.UpdatedTime; } }
		public override DateTime LastAccessedTime { get { return remote.LastAccessedTime; } }
		public override ulong Size { get { return remote.Size; } }
		public override bool IsFolder { get { return remote.IsFolder; } }
		public override bool IsFile { get { return remote.IsFile; } }
	}
}
