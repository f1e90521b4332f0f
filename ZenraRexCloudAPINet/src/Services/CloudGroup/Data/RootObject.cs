/*
 * Represents one fixed top-level folder of the group listing. The name passed in becomes both Id
 * and Name, and every other property is a constant, so it always reports a folder of size zero,
 * the shared default date for all three times and the group's own icon.
 */
using System;
using System.Drawing;
using ZenraRex.CloudAPINet.Data;

namespace ZenraRex.CloudAPINet.Services.CloudGroup.Data
{
	/// <summary>
	/// Carpeta raiz del grupo: contiene una carpeta por cada servicio
	/// </summary>
	public class RootObject : RemoteObject
	{
		private string name;

		public RootObject(string name)
		{
			this.name = name;
		}

		public override string Id { get { return name; } }
		public override string Name { get { return name; } }
		public override Icon Icon { get { return Properties.Resources.CloudWFX; } }
		public override DateTime CreatedTime { get { return DefaultDate; } }
		public override DateTime UpdatedTime { get { return DefaultDate; } }
		public override DateTime LastAccessedTime { get { return DefaultDate; } }
		public override ulong Size { get { return 0; } }
		public override bool IsFolder { get { return true; } }
		public override bool IsFile { get { return false; } }
	}
}
