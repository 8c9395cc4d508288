// Stand-in for SharePoint's client object model (Microsoft.SharePoint.Client, CSOM), which no
// registry serves. A site https://host/path is the folder STUB_DATA/sharepoint/<host>/<path>, so a
// server-relative URL /path/... is that host folder plus the URL. As in CSOM, calls only queue work;
// ExecuteQuery does it: loading a missing folder throws a ServerException, uploads write real files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;

namespace Microsoft.SharePoint.Client
{
	public class ClientContext : IDisposable
	{
		private readonly List<Action> _queue = new List<Action>();
		internal readonly string HostFolder;

		public ClientContext(string webFullUrl)
		{
			var uri = new Uri(webFullUrl);
			HostFolder = Stubs.StubData.Folder("sharepoint", uri.Host);
			Web = new Web(this, uri.AbsolutePath.TrimEnd('/'));
		}

		/// <summary>
		/// Credentials are stored but never read in this stub, whereas CSOM sends them with each
		/// request.
		/// </summary>
		public ICredentials Credentials { get; set; }
		public Web Web { get; }

		/// <summary>
		/// Load only queues an existence check and fills in no properties, unlike CSOM, where
		/// ExecuteQuery loads the object's properties from the server.
		/// </summary>
		public void Load<T>(T clientObject) where T : ClientObject
		{
			Enqueue(clientObject.Check);
		}

		public void ExecuteQuery()
		{
			var work = _queue.ToArray();
			_queue.Clear();
			foreach (var action in work)
				action();
		}

		internal void Enqueue(Action action) => _queue.Add(action);

		internal string LocalPath(string serverRelativeUrl) =>
			HostFolder + serverRelativeUrl.Replace('/', Path.DirectorySeparatorChar);

		/// <summary>
		/// Dispose does nothing here, since this context holds no connection or other resources to
		/// release.
		/// </summary>
		public void Dispose()
		{
		}
	}

	public abstract class ClientObject
	{
		internal ClientObject(ClientContext context, string serverRelativeUrl)
		{
			Context = context;
			ServerRelativeUrl = serverRelativeUrl;
		}

		internal ClientContext Context { get; }
		public string ServerRelativeUrl { get; }
		internal string LocalPath => Context.LocalPath(ServerRelativeUrl);

		internal virtual void Check()
		{
		}
	}

	public class Web : ClientObject
	{
		internal Web(ClientContext context, string serverRelativeUrl)
			: base(context, serverRelativeUrl == string.Empty ? "/" : serverRelativeUrl)
		{
		}

		public User CurrentUser => new User(Context);

		public Folder GetFolderByServerRelativeUrl(string serverRelativeUrl) => new Folder(Context, serverRelativeUrl);

		public File GetFileByServerRelativeUrl(string serverRelativeUrl) => new File(Context, serverRelativeUrl);
	}

	public class User : ClientObject
	{
		internal User(ClientContext context) : base(context, "/")
		{
		}
	}

	public class Folder : ClientObject
	{
		internal Folder(ClientContext context, string serverRelativeUrl) : base(context, serverRelativeUrl)
		{
		}

		public FileCollection Files => new FileCollection(this);

		internal override void Check()
		{
			if (!Directory.Exists(LocalPath))
				throw new ServerException("File Not Found.", typeof(FileNotFoundException).ToString());
		}
	}

	public class FileCollection
	{
		private readonly Folder _folder;

		internal FileCollection(Folder folder)
		{
			_folder = folder;
		}

		public File Add(FileCreationInformation parameters)
		{
			var file = new File(_folder.Context, _folder.ServerRelativeUrl + "/" + parameters.Url);
			byte[] content = File.ReadAll(parameters.ContentStream);
			bool overwrite = parameters.Overwrite;
			_folder.Context.Enqueue(() =>
			{
				_folder.Check();
				if (!overwrite && System.IO.File.Exists(file.LocalPath))
					throw new ServerException("A file with this name already exists.", "Microsoft.SharePoint.SPFileExistsException");
				System.IO.File.WriteAllBytes(file.LocalPath, content);
			});
			return file;
		}
	}

	public class FileCreationInformation
	{
		public Stream ContentStream { get; set; }
		public string Url { get; set; }
		public bool Overwrite { get; set; }
	}

	public class File : ClientObject
	{
		// Offsets of the chunked uploads in progress, by upload id.
		private static readonly Dictionary<Guid, long> Uploads = new Dictionary<Guid, long>();

		internal File(ClientContext context, string serverRelativeUrl) : base(context, serverRelativeUrl)
		{
		}

		internal static byte[] ReadAll(Stream stream)
		{
			using (var copy = new MemoryStream())
			{
				stream.CopyTo(copy);
				return copy.ToArray();
			}
		}

		public ClientResult<long> StartUpload(Guid uploadId, Stream stream)
		{
			var result = new ClientResult<long>();
			byte[] content = ReadAll(stream);
			Context.Enqueue(() =>
			{
				if (!System.IO.File.Exists(LocalPath))
					throw new ServerException("File Not Found.", typeof(FileNotFoundException).ToString());
				System.IO.File.WriteAllBytes(LocalPath, content);
				Uploads[uploadId] = result.Value = content.Length;
			});
			return result;
		}

		public ClientResult<long> ContinueUpload(Guid uploadId, long fileOffset, Stream stream)
		{
			var result = new ClientResult<long>();
			byte[] content = ReadAll(stream);
			Context.Enqueue(() => result.Value = Append(uploadId, fileOffset, content));
			return result;
		}

		public File FinishUpload(Guid uploadId, long fileOffset, Stream stream)
		{
			byte[] content = ReadAll(stream);
			Context.Enqueue(() =>
			{
				Append(uploadId, fileOffset, content);
				Uploads.Remove(uploadId);
			});
			return this;
		}

		private long Append(Guid uploadId, long fileOffset, byte[] content)
		{
			if (!Uploads.TryGetValue(uploadId, out long offset))
				throw new ServerException("Unknown upload id " + uploadId, "System.ArgumentException");
			if (offset != fileOffset)
				throw new ServerException("Offset " + fileOffset + " does not match " + offset, "System.ArgumentOutOfRangeException");
			using (var fs = new FileStream(LocalPath, FileMode.Append, FileAccess.Write))
				fs.Write(content, 0, content.Length);
			return Uploads[uploadId] = offset + content.Length;
		}
	}

	public class ClientResult<T>
	{
		public T Value { get; internal set; }
	}

	public class ServerException : Exception
	{
		public ServerException(string message, string serverErrorTypeName) : base(message)
		{
			ServerErrorTypeName = serverErrorTypeName;
		}

		public string ServerErrorTypeName { get; }
	}

	// Sign-in is not rebuilt: there is no online sign-in, so no cookie, and the caller falls back to
	// network credentials.
	public class SharePointOnlineCredentials : ICredentials
	{
		private readonly NetworkCredential _credential;

		public SharePointOnlineCredentials(string username, SecureString password)
		{
			_credential = new NetworkCredential(username, password);
		}

		public string GetAuthenticationCookie(Uri url) => null;

		public NetworkCredential GetCredential(Uri uri, string authType) => _credential;
	}
}
