using ZenraRex.CloudAPINet.Data;

namespace ZenraRex.CloudAPINet.Services.CloudGroup.Data
{
	/// <summary>
	/// A path inside the group: the first segment names the service (ForwardingRoot), and the
	/// path itself is the rest, inside that service. IsRoot means the service's own root.
	/// </summary>
	public class ForwardedPath : RemotePath
	{
		public string ForwardingRoot { get; private set; }

		private ForwardedPath(RemotePath path)
			: base(path.Slice(1))
		{
			ForwardingRoot = path[0];
		}

		/// <summary>
		/// path must not be the group root.
		/// </summary>
		public static ForwardedPath CreateForwardPath(RemotePath path)
		{
			return new ForwardedPath(path);
		}
	}
}
