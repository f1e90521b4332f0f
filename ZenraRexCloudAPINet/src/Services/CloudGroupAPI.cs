/*
 * Joins several cloud APIs under one root, where the first segment of a path names a registered
 * service. Each path-based call turns the path into a ForwardedPath, looks up the service named by
 * its ForwardingRoot, passes the call to that service's Api, and wraps the result in a
 * ForwardedRemoteObject. The Services registry and the ServiceRoots array are kept in step by
 * AddService and RemoveService. Operations that target a service's own root manage the group
 * instead: creating a folder there adds a service, moving renames it, copying duplicates it and
 * deleting removes it. The group's auth string is a JSON list of every member's name, kind and own
 * auth string.
 */
using System;
using System.Collections.Generic;
using ZenraRex.CloudAPINet.Authentication;
using ZenraRex.CloudAPINet.Data;
using ZenraRex.CloudAPINet.Interop;
using ZenraRex.CloudAPINet.Services.CloudGroup;
using ZenraRex.CloudAPINet.Services.CloudGroup.Data;
using ZenraRex.CloudAPINet.Services.CloudGroup.Forms;
using Newtonsoft.Json;

namespace ZenraRex.CloudAPINet.Services
{
	/// <summary>
	/// Un servicio que une varios servicios en una unica raiz
	/// </summary>
	public class CloudGroupAPI : CloudAPI
	{
		/// <summary>
		/// Rama Raiz del Servicio
		/// </summary>
		protected internal RootObject RootObject { get; private set; }

		/// <summary>
		/// Forwarded root of each added service, in the order added, handed out as is when the
		/// group root is listed; every change assigns a new array instead of editing this one.
		/// </summary>
		protected internal RemoteObject[] ServiceRoots { get; private set; }

		/// <summary>
		/// Registro de Servicios
		/// </summary>
		protected internal ServiceRegistry Services { get; private set; }

		/// <summary>
		/// ConfigUración de los servicios
		/// </summary>
		protected internal ServicesConfiguration ServiceConfiguration { get; private set; }

		/// <summary>
		/// Crea una nueva instancia de <see cref="CloudGroupAPI"/>
		/// </summary>
		/// <param name="configuration">Configuración de los servicios</param>
		public CloudGroupAPI(ServicesConfiguration configuration)
		{
			Services = new ServiceRegistry();
			ServiceConfiguration = configuration;
			RootObject = new RootObject("CloudWFX");
			// Starts empty; entries appear only through AddService, which then stores arrays built
			// by copy and append.
			ServiceRoots = new RootObject[0];
		}

		#region Inherit methods

		/// <summary>
		/// Builds one ServiceAuthentication per registry entry, in dictionary enumeration order,
		/// and serializes the list; two services give a two-element JSON array, and an empty
		/// registry gives an empty one.
		/// </summary>
		protected override string RetrieveAuthString()
		{
			List<ServiceAuthentication> list = new List<ServiceAuthentication>();
			foreach (KeyValuePair<string, Service> pair in Services)
			{
				ServiceAuthentication st = new ServiceAuthentication();
				st.Name = pair.Key;
				st.Service = pair.Value.CloudService;
				st.Authentication = pair.Value.Api.AuthString;
				list.Add(st);
			}
			return JsonConvert.SerializeObject(list);
		}

		/// <summary>
		/// Rebuilds each listed service from the configuration, restores its login and adds it to
		/// the group.
		/// </summary>
		protected override void RestoreAuthString(string authString)
		{
			List<ServiceAuthentication> list;
			try
			{
				list = JsonConvert.DeserializeObject<List<ServiceAuthentication>>(authString);
			}
			catch (JsonReaderException)
			{
				// Only malformed JSON is absorbed here; it becomes an empty list, so the group
				// still ends up authenticated but with no services.
				list = new List<ServiceAuthentication>();
			}
			foreach (ServiceAuthentication st in list)
			{
				Service service;
				try
				{
					service = ServiceConfiguration.CreateService(st.Name, st.Service);
				}
				catch
				{
					// CreateService throws for a disabled kind or a kind with no case, so such
					// entries are dropped.
					continue;
				}
				// A rejected login skips the entry, like one whose kind cannot be created.
				try
				{
					service.Api.AuthString = st.Authentication;
				}
				catch (AuthenticationException)
				{
					continue;
				}
				// An unreadable root makes AddService return null and the entry is left out; a
				// duplicate name or an unauthenticated Api throws out of this loop.
				AddService(new EmptyTransactionInfo(new TransactionFlags()), service);
			}
			// Set however many entries were restored.
			Authenticated = true;
			OnAuthenticationUpdated(new AuthenticationEventArgs());
		}

		/// <summary>
		/// Any member's login change makes the group raise its own AuthenticationUpdated, so a
		/// listener that saves the group's auth string gets the new combined value.
		/// </summary>
		private void api_AuthenticationUpdated(object sender, EventArgs e)
		{
			RefreshAuthentication(new EmptyTransactionInfo(new TransactionFlags()));
		}

		/// <summary>
		/// Agrega el servicio al Grupo
		/// </summary>
		/// <param name="service">Servicio a Añadir</param>
		/// <exception cref="System.Exception">El Servicio no está autenticado</exception>
		/// <returns>Obtiene un <see cref="RemoteObject"/> que representa la raiz del servicio</returns>
		private RemoteObject AddService(TransactionInfo info, Service service)
		{
			// The root can only be read through a logged-in Api.
			if (!service.Api.Authenticated)
				throw new Exception("Service must be Authenticated");
			// Subscribed first, and unsubscribed on every failure path below, so a failed add
			// leaves no handler attached; removal with a new delegate works because delegates
			// compare equal by target and method.
			service.Api.AuthenticationUpdated += new EventHandler<AuthenticationEventArgs>(api_AuthenticationUpdated);
			RemoteObject remote;
			try
			{
				remote = service.Api.GetObject(info, new RemotePath("/"));
			}
			catch (Exception)
			{
				// Any error reading the root is treated like a missing root and makes this method
				// return null.
				remote = null;
			}
			if (remote == null)
			{
				service.Api.AuthenticationUpdated -= new EventHandler<AuthenticationEventArgs>(api_AuthenticationUpdated);
				return null;
			}
			try
			{
				// Dictionary.Add throws ArgumentException when the name is already registered; the
				// handler is detached before it is rethrown.
				Services.AddCloudService(service);
			}
			catch (ArgumentException)
			{
				service.Api.AuthenticationUpdated -= new EventHandler<AuthenticationEventArgs>(api_AuthenticationUpdated);
				throw;
			}
			// Same two-name form as GetObject uses for a service root, so both give matching
			// objects.
			RemoteObject forward = new ForwardedRemoteObject(remote, service.Name, service.Name);

			// Copy and append: with 2 roots the new array has 3 slots and the new root goes into
			// index 2.
			RemoteObject[] newServices = new RemoteObject[ServiceRoots.Length + 1];
			ServiceRoots.CopyTo(newServices, 0);
			newServices[ServiceRoots.Length] = forward;
			ServiceRoots = newServices;

			return forward;
		}

		/// <summary>
		/// Remueve un Servicio del Grupo
		/// </summary>
		/// <param name="service">Servicio a Remover</param>
		private void RemoveService(Service service)
		{
			// Detaches the handler and drops the registry entry; Dictionary.Remove does nothing
			// when the name is absent.
			service.Api.AuthenticationUpdated -= new EventHandler<AuthenticationEventArgs>(api_AuthenticationUpdated);
			Services.RemoveCloudService(service);
			List<RemoteObject> remotes = new List<RemoteObject>();
			for (uint i = 0; i < ServiceRoots.Length; i++)
			{
				// Relies on each root's Name equalling the service name it was added under.
				if (ServiceRoots[i].Name != service.Name)
					remotes.Add(ServiceRoots[i]);
			}
			ServiceRoots = remotes.ToArray();
		}

		/// <summary>
		/// Sub-services log in separately, so this only marks the group and raises the event.
		/// </summary>
		public override void Authenticate(TransactionInfo info)
		{
			//Los diferentes Servicios deben autenticarse por separado, por lo cual esto solo marca el sistema como autenticado
			Authenticated = true;
			OnAuthenticationUpdated(new AuthenticationEventArgs());
		}

		public override void RefreshAuthentication(TransactionInfo info)
		{
			//Los diferentes Servicios deben refrescarse por separado, por lo cual esto solo marca el sistema como autenticado
			Authenticated = true;
			OnAuthenticationUpdated(new AuthenticationEventArgs());
		}

		/// <summary>
		/// The group root is the fixed RootObject; an unregistered service name gives null rather
		/// than an exception.
		/// </summary>
		public override RemoteObject GetObject(TransactionInfo info, RemotePath remotePath)
		{
			if (remotePath.IsRoot) return RootObject;

			ForwardedPath fullpath = ForwardedPath.CreateForwardPath(remotePath);

			#region En el Caso de que el Servicio no exista

			if (!Services.ContainsName(fullpath.ForwardingRoot))
			{
				return null;
			}

			#endregion

			Service service = Services[fullpath.ForwardingRoot];
			// The service receives the whole ForwardedPath, not a shortened one.
			RemoteObject remote = service.Api.GetObject(info, fullpath);
			if (remote == null) return null;

			#region En el Caso de que seamos una raiz

			if (fullpath.IsRoot)
				return new ForwardedRemoteObject(remote, fullpath.ForwardingRoot, fullpath.ForwardingRoot);

			#endregion

			return new ForwardedRemoteObject(remote, fullpath.ForwardingRoot);
		}

		/// <summary>
		/// A folder directly under the root is a new service; deeper folders go to the owning
		/// service.
		/// </summary>
		public override RemoteObject CreateFolder(TransactionInfo info, RemotePath remotePath)
		{
			if (remotePath.IsRoot) throw new ArgumentException("You can't create the root element");
			ForwardedPath path = ForwardedPath.CreateForwardPath(remotePath);
			if (path.IsRoot)
			{
				//Vamos a Crear un Servicio Nuevo
				NewServiceForm form = new NewServiceForm(ServiceConfiguration);
				System.Windows.Forms.DialogResult result = form.ShowDialog();
				// Anything but OK from the dialog aborts the transaction.
				if (result != System.Windows.Forms.DialogResult.OK) throw new UserAbortException(info, "", null);
				Service service = ServiceConfiguration.CreateService(path.ForwardingRoot, form.ServiceSelected);
				// The caller's progress is split into the sub-ranges 0–10, 10–20, 20–30 and 30–100
				// across the four steps.
				service.Api.Authenticate(new PartialTransactionInfo(info, 0, 10, false));
				// The result is ignored; if AddService returned null the name is not registered,
				// so the GetObject below returns null.
				AddService(new PartialTransactionInfo(info, 10, 20, false), service);
				RefreshAuthentication(new PartialTransactionInfo(info, 20, 30, false));
				return GetObject(new PartialTransactionInfo(info, 30, 100, false), remotePath);
			}

			// Below a service root the service must already exist.
			if (!Services.ContainsName(path.ForwardingRoot))
				throw new RemoteObjectNotFoundException(null, null);
			Service service2 = Services[path.ForwardingRoot];
			RemoteObject folder = service2.Api.CreateFolder(info, path);
			return new ForwardedRemoteObject(folder, path.ForwardingRoot);
		}

		public override RemoteObject[] GetFolderContents(TransactionInfo info, RemotePath remotePath)
		{
			// Returns the internal array itself, so a caller that writes into it changes what
			// later listings return.
			if (remotePath.IsRoot) return ServiceRoots;
			ForwardedPath fullpath = ForwardedPath.CreateForwardPath(remotePath);

			#region En el Caso de que el servicio no exista
			if (!Services.ContainsName(fullpath.ForwardingRoot))
			{
				throw new RemoteFolderNotFoundException(null, null);
			}
			#endregion

			Service service = Services[fullpath.ForwardingRoot];
			RemoteObject[] contents = service.Api.GetFolderContents(info, fullpath);
			ForwardedRemoteObject[] forwardedRemotes = new ForwardedRemoteObject[contents.Length];

			for (uint i = 0; i < contents.Length; i++)
			{
				// Every child is wrapped with the service name so later paths lead back to the
				// same service.
				forwardedRemotes[i] = new ForwardedRemoteObject(contents[i], fullpath.ForwardingRoot);
			}

			return forwardedRemotes;
		}

		public override RemoteObject UploadFile(TransactionInfo info, string localFile, RemotePath remotePath)
		{
			if (remotePath.IsRoot) throw new InvalidOperationException("You can't upload the root");
			// Only services sit directly under the root, so a file can't be placed there.
			if (remotePath.Parent.IsRoot) throw new InvalidOperationException("You can't upload to the root");
			ForwardedPath fullpath = ForwardedPath.CreateForwardPath(remotePath);

			#region En el Caso de que el servicio no exista
			if (!Services.ContainsName(fullpath.ForwardingRoot))
			{
				throw new RemoteFolderNotFoundException(null, null);
			}
			#endregion

			Service service = Services[fullpath.ForwardingRoot];
			RemoteObject remote = service.Api.UploadFile(info, localFile, fullpath);
			return new ForwardedRemoteObject(remote, fullpath.ForwardingRoot);
		}

		public override void DownloadFile(TransactionInfo info, RemotePath remoteFile, string localFile)
		{
			if (remoteFile.IsRoot) throw new InvalidOperationException("You can't download the root");
			ForwardedPath fullpath = ForwardedPath.CreateForwardPath(remoteFile);

			#region En el Caso de que el servicio no exista
			if (!Services.ContainsName(fullpath.ForwardingRoot))
			{
				throw new RemoteFolderNotFoundException(null, null);
			}
			#endregion

			Service service = Services[fullpath.ForwardingRoot];
			service.Api.DownloadFile(info, fullpath, localFile);
		}

		/// <summary>
		/// Returns whatever the owning service reports for the thumbnail.
		/// </summary>
		public override bool DownloadThumbnail(TransactionInfo info, RemotePath remoteFile, string localFile)
		{
			if (remoteFile.IsRoot) throw new InvalidOperationException("You can't download the root");
			ForwardedPath fullpath = ForwardedPath.CreateForwardPath(remoteFile);

			#region En el Caso de que el servicio no exista
			if (!Services.ContainsName(fullpath.ForwardingRoot))
			{
				throw new RemoteFolderNotFoundException(null, null);
			}
			#endregion

			Service service = Services[fullpath.ForwardingRoot];
			return service.Api.DownloadThumbnail(info, fullpath, localFile);
		}

		public override RemoteObject MoveObject(TransactionInfo info, RemotePath remoteFile, RemotePath destination)
		{
			if (remoteFile.IsRoot) throw new InvalidOperationException("You can't move the root");
			ForwardedPath fullpath = ForwardedPath.CreateForwardPath(remoteFile);

			#region En el Caso de que el servicio no exista
			if (!Services.ContainsName(fullpath.ForwardingRoot))
			{
				throw new RemoteObjectNotFoundException(null, null);
			}
			#endregion

			Service service = Services[fullpath.ForwardingRoot];

			// Moving a service root renames the service, keeping its kind and login.
			if (fullpath.IsRoot)
			{
				#region En el Caso de querer mover un servicio
				// The new name must sit directly under the group root.
				if (!destination.Parent.IsRoot) throw new InvalidOperationException("You can't move a Service inside another service");
				Service ns = ServiceConfiguration.CreateService(destination.Name, service.CloudService);
				ns.Api.AuthString = service.Api.AuthString;
				// Removed before adding, so the new name may equal the old one without a
				// duplicate-key failure. If the new service is not added, the old one is put back.
				RemoveService(service);
				RemoteObject remote = null;
				try
				{
					remote = AddService(info, ns);
				}
				finally
				{
					// Runs on both null and thrown results, putting the old service back; an
					// exception from the new add still propagates after this.
					if (remote == null)
						AddService(info, service);
				}
				// Raised so a saved combined auth string picks up the new name.
				OnAuthenticationUpdated(new AuthenticationEventArgs());
				return remote;
				#endregion
			}
			else
			{
				#region En el Caso de querer mover un contenido
				if (destination.IsRoot) throw new InvalidOperationException("Yoou can't move a file to the root of a CloudGroup");
				ForwardedPath destPath = ForwardedPath.CreateForwardPath(destination);
				// Both ends must be in the same service, since the call is passed to one Api.
				if (fullpath.ForwardingRoot != destPath.ForwardingRoot)
				{
					throw new InvalidOperationException("You can't move a file from one service to another");
				}
				RemoteObject remote = service.Api.MoveObject(info, fullpath, destPath);
				return new ForwardedRemoteObject(remote, fullpath.ForwardingRoot);
				#endregion
			}
		}

		public override RemoteObject CopyObject(TransactionInfo info, RemotePath remoteFile, RemotePath destination)
		{
			if (remoteFile.IsRoot) throw new InvalidOperationException("You can't copy the root");
			ForwardedPath fullpath = ForwardedPath.CreateForwardPath(remoteFile);

			#region En el Caso de que el servicio no exista

			if (!Services.ContainsName(fullpath.ForwardingRoot))
			{
				throw new RemoteObjectNotFoundException(null, null);
			}

			#endregion

			Service service = Services[fullpath.ForwardingRoot];

			// Copying a service root registers a second entry of the same kind sharing the copied
			// login.
			if (fullpath.IsRoot)
			{
				#region En el Caso de querer copiar un servicio

				if (!destination.IsRoot && !destination.Parent.IsRoot) throw new InvalidOperationException("You can't copy a Service inside another service");
				Service ns = ServiceConfiguration.CreateService(destination.Name, service.CloudService);
				ns.Api.AuthString = service.Api.AuthString;
				// A duplicate name throws ArgumentException; an unreadable root returns null and
				// nothing is registered.
				RemoteObject remote = AddService(info, ns);
				OnAuthenticationUpdated(new AuthenticationEventArgs());
				return remote;

				#endregion
			}
			else
			{
				#region En el Caso de querer copiar un contenido
				if (destination.IsRoot) throw new InvalidOperationException("Yoou can't copy a file to the root of a CloudGroup");
				ForwardedPath destPath = ForwardedPath.CreateForwardPath(destination);
				if (fullpath.ForwardingRoot != destPath.ForwardingRoot)
				{
					throw new InvalidOperationException("You can't copy a file from one service to another");
				}
				RemoteObject remote = service.Api.CopyObject(info, fullpath, destPath);
				return new ForwardedRemoteObject(remote, fullpath.ForwardingRoot);
				#endregion
			}
		}

		public override void DeleteObject(TransactionInfo info, RemotePath remotePath)
		{
			if (remotePath.IsRoot) throw new InvalidOperationException("You can't delete the root");
			ForwardedPath fullpath = ForwardedPath.CreateForwardPath(remotePath);

			#region En el Caso de que el servicio no exista

			if (!Services.ContainsName(fullpath.ForwardingRoot))
			{
				throw new RemoteObjectNotFoundException(null, null);
			}

			#endregion

			Service service = Services[fullpath.ForwardingRoot];
			// Deleting a service root only takes the service out of the group; no call reaches its
			// Api, so its remote data stays.
			if (fullpath.IsRoot)
			{
				RemoveService(service);
				OnAuthenticationUpdated(new AuthenticationEventArgs());
			}
			else
			{
				service.Api.DeleteObject(info, fullpath);
			}
		}

		#endregion

		#region Not supported

		/// <summary>
		/// Every RemoteObject-based overload throws NotSupportedException; callers must use the
		/// path-based ones.
		/// </summary>
		public override RemoteObject CreateFolder(TransactionInfo info, RemoteObject parent, string name)
		{
			throw new NotSupportedException();
		}

		public override RemoteObject[] GetFolderContents(TransactionInfo info, RemoteObject remoteFolder)
		{
			throw new NotSupportedException();
		}

		public override RemoteObject UploadFile(TransactionInfo info, string localFile, RemoteObject remoteFolder, string name)
		{
			throw new NotSupportedException();
		}

		public override void DownloadFile(TransactionInfo info, RemoteObject remoteObject, string localFile)
		{
			throw new NotSupportedException();
		}

		public override bool DownloadThumbnail(TransactionInfo info, RemoteObject remoteObject, string localFile)
		{
			throw new NotSupportedException();
		}

		public override RemoteObject MoveObject(TransactionInfo info, RemoteObject remoteFile, RemoteObject destination, string newName)
		{
			throw new NotSupportedException();
		}

		public override RemoteObject CopyObject(TransactionInfo info, RemoteObject remoteFile, RemoteObject destination, string newName)
		{
			throw new NotSupportedException();
		}

		public override void DeleteObject(TransactionInfo info, RemoteObject remoteObject)
		{
			throw new NotSupportedException();
		}
		#endregion
	}
}
