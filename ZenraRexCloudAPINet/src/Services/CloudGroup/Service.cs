using ZenraRex.CloudAPINet.Data;

namespace ZenraRex.CloudAPINet.Services.CloudGroup
{
	/// <summary>
	/// Un servicio de un grupo de servidores
	/// </summary>
	public class Service
	{
		private RemoteObject rootObject;

		/// <summary>
		/// Nombre del Servicio
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Servicio de Almacenamiento en la Nube
		/// </summary>
		public CloudService CloudService { get; private set; }

		/// <summary>
		/// API de Conexión con el Servicio
		/// </summary>
		public CloudAPI Api { get; private set; }

		/// <summary>
		/// Crea una Nueva Instancia de <see cref="Service"/>
		/// </summary>
		/// <param name="name">Nombre del Servicio</param>
		/// <param name="service">Servicio de Almacenamiento en la Nube</param>
		/// <param name="api">API de Conexión con el Servicio</param>
		public Service(string name, CloudService service, CloudAPI api)
		{
			// ServiceRegistry keys a service by its Name at the time it is added. If Name changes
			// afterwards, lookups and removal by this service miss.
			Name = name;
			CloudService = service;
			Api = api;
		}
	}
}
