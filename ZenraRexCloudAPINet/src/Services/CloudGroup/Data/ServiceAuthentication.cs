namespace ZenraRex.CloudAPINet.Services.CloudGroup.Data
{
	/// <summary>
	/// Autenticación guardada de un servicio del grupo
	/// </summary>
	public class ServiceAuthentication
	{
		public string Name { get; set; }
		public CloudService Service { get; set; }
		public string Authentication { get; set; }
	}
}
