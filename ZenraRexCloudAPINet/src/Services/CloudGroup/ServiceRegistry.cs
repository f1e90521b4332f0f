using System.Collections.Generic;

namespace ZenraRex.CloudAPINet.Services.CloudGroup
{
	/// <summary>
	/// Registro de Servicios
	/// </summary>
	public class ServiceRegistry : Dictionary<string, Service>
	{
		/// <summary>
		/// Determina si el Registro Contiene el Nombre suplido
		/// </summary>
		/// <param name="name">Nombre a Comprobar</param>
		/// <returns>true Si el Registro Contiene este nombre</returns>
		public bool ContainsName(string name)
		{
			// Uses the default string comparer of Dictionary, so names are case-sensitive and
			// ordinal.
			return ContainsKey(name);
		}

		/// <summary>
		/// Determina si el Registro Contiene el Nombre suplido
		/// </summary>
		/// <param name="service">Servicio cuyo nombre se comprueba</param>
		/// <returns>true Si el Registro Contiene este nombre</returns>
		public bool ContainsName(Service service)
		{
			return ContainsName(service.Name);
		}

		/// <summary>
		/// Determina si el Registro Contiene este <see cref="Service"/>
		/// </summary>
		/// <param name="service">Servicio a Comprobar</param>
		/// <returns>true Si el Registro contiene el servicio</returns>
		public bool ContainsCloudService(Service service)
		{
			// Service does not override Equals, so this is a reference match over every value.
			return ContainsValue(service);
		}

		/// <summary>
		/// Agrega un Nuevo <see cref="CloudService"/> al Registro
		/// </summary>
		/// <param name="service">Nuevo Servicio</param>
		public void AddCloudService(Service service)
		{
			// A duplicate name throws ArgumentException, and a null name throws
			// ArgumentNullException.
			Add(service.Name, service);
		}

		/// <summary>
		/// Remueve un Servicio del Registro
		/// </summary>
		/// <param name="name">Nombre a Remover</param>
		public void RemoveCloudService(string name)
		{
			// Removing a name that is not present does nothing.
			Remove(name);
		}

		/// <summary>
		/// Remueve un Servicio del Registro
		/// </summary>
		/// <param name="service">Servicio a Remover</param>
		public void RemoveCloudService(Service service)
		{
			Remove(service.Name);
		}
	}
}
