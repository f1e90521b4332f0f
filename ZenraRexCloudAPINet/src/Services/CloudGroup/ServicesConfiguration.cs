using ZenraRex.CloudAPINet.Services.Box;
using ZenraRex.CloudAPINet.Services.SkyDrive;
using System;

namespace ZenraRex.CloudAPINet.Services.CloudGroup
{
	/// <summary>
	/// Configura los diferentes servicios
	/// </summary>
	public class ServicesConfiguration
	{
		#region CloudGroup

		/// <summary>
		/// Determina si el Servicio CloudGroup está Habilitado
		/// </summary>
		public bool CloudGroupEnabled { get; set; }

		#endregion

		#region SkyDrive

		/// <summary>
		/// Determina si el Servicio SkyDrive está Habilitado
		/// </summary>
		public bool SkyDriveEnabled { get; set; }

		/// <summary>
		/// Id de Cliente de SkyDrive
		/// </summary>
		public string SkyDriveClientID { get; set; }

		/// <summary>
		/// Secreto de SkyDrive
		/// </summary>
		public string SkyDriveClientSecret { get; set; }

		/// <summary>
		/// Dirección de Redirección de SkyDrive
		/// </summary>
		public string SkyDriveRedirectUrl { get; set; }

		#endregion

		#region GoogleDrive

		/// <summary>
		/// Determina si el Servicio GoogleDrive está Habilitado
		/// </summary>
		public bool GoogleDriveEnabled { get; set; }

		/// <summary>
		/// Id de Cliente de GoogleDrive
		/// </summary>
		public string GoogleDriveClientID { get; set; }

		/// <summary>
		/// Secreto de GoogleDrive
		/// </summary>
		public string GoogleDriveClientSecret { get; set; }

		/// <summary>
		/// Dirección de Redirección de GoogleDrive
		/// </summary>
		public string GoogleDriveRedirectUrl { get; set; }

		#endregion

		#region Dropbox

		/// <summary>
		/// Determina si el Servicio Dropbox está Habilitado
		/// </summary>
		public bool DropboxEnabled { get; set; }

		/// <summary>
		/// Id de Cliente de Dropbox
		/// </summary>
		public string DropboxAppID { get; set; }

		/// <summary>
		/// Secreto de Dropbox
		/// </summary>
		public string DropboxAppSecret { get; set; }

		/// <summary>
		/// Dirección de Redirección de Dropbox
		/// </summary>
		public string DropboxRedirectUrl { get; set; }

		#endregion

		#region Box

		/// <summary>
		/// Determina si el Servicio Box está Habilitado
		/// </summary>
		public bool BoxEnabled { get; set; }

		/// <summary>
		/// Id de Cliente de Box
		/// </summary>
		public string BoxClientID { get; set; }

		/// <summary>
		/// Secreto de Box
		/// </summary>
		public string BoxClientSecret { get; set; }

		/// <summary>
		/// Dirección de Redirección de Box
		/// </summary>
		public string BoxRedirectUrl { get; set; }

		#endregion

		/// <summary>
		/// Only CloudGroup, SkyDrive and Box can be built here. Any other kind, or a kind whose
		/// Enabled flag is false, falls through with no api and throws.
		/// </summary>
		public Service CreateService(string name, CloudService service)
		{
			CloudAPI api = null;
			switch (service)
			{
				case CloudService.CloudGroup:
					// A nested group gets this same configuration, so it offers the same services.
					if (CloudGroupEnabled) api = new CloudGroupAPI(this);
					break;
				case CloudService.SkyDrive:
					if (SkyDriveEnabled) api = new SkyDriveAPI(SkyDriveClientID, SkyDriveClientSecret, SkyDriveRedirectUrl);
					break;
				case CloudService.Box:
					if (BoxEnabled) api = new BoxAPI(BoxClientID, BoxClientSecret, BoxRedirectUrl);
					break;
			}
			if (api != null)
				return new Service(name, service, api);
			// A plain Exception is thrown. RestoreAuthString catches everything around this call
			// and skips the entry.
			throw new Exception("Servicio Inválido");
		}
	}
}
