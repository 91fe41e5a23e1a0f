// Stand-in for the FTP client library the program was built with (FtpTools.FtpConnection).
// Only the members MainForm calls are here; each one hands on to System.Net.FtpWebRequest,
// in binary and passive mode, one request per operation.
using System;
using System.IO;
using System.Net;

namespace FtpTools
{
	public class FtpConnection
	{
		private const int ChunkSize = 32768;

		private string baseUri;
		private NetworkCredential credential;
		private byte[] buffer = new byte[ChunkSize];

		private FtpWebRequest uploadRequest = null;
		private Stream uploadStream = null;
		private FileStream uploadFile = null;

		private FtpWebResponse downloadResponse = null;
		private Stream downloadStream = null;
		private FileStream downloadFile = null;
		private long downloadSize = 0;

		/// <param name="host">Server name or address, optionally with a port ("127.0.0.1:2121").</param>
		public FtpConnection(string host, string user, string password)
		{
			host = host.Trim();
			if (host.ToLower().StartsWith("ftp://"))
			{
				host = host.Substring(6);
			}
			baseUri = "ftp://" + host.TrimEnd('/') + "/";
			credential = new NetworkCredential(user, password);
		}

		/// <summary>
		/// Remote names are taken relative to the login folder; a leading '/' names the same place.
		/// </summary>
		private FtpWebRequest CreateRequest(string remotePath, string method)
		{
			FtpWebRequest request = (FtpWebRequest)WebRequest.Create(baseUri + remotePath.TrimStart('/'));
			request.Method = method;
			request.Credentials = credential;
			request.UseBinary = true;
			request.UsePassive = true;
			request.KeepAlive = false;
			request.Timeout = 30000;
			return request;
		}

		/// <summary>
		/// Logs in and lists the login folder; throws when the server refuses.
		/// </summary>
		public void Connect()
		{
			FtpWebRequest request = CreateRequest("", WebRequestMethods.Ftp.ListDirectory);
			using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
			{
				new StreamReader(response.GetResponseStream()).ReadToEnd();
			}
		}

		public void BeginUpload(string localPath, string remoteName)
		{
			uploadFile = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			uploadRequest = CreateRequest(remoteName, WebRequestMethods.Ftp.UploadFile);
			uploadRequest.ContentLength = uploadFile.Length;
			uploadStream = uploadRequest.GetRequestStream();
		}

		/// <summary>
		/// Sends the next chunk and returns its size. Returns 0 once the file is sent and the
		/// server has confirmed the upload.
		/// </summary>
		public long UploadChunk()
		{
			if (uploadStream == null)
			{
				return 0;
			}
			int read = uploadFile.Read(buffer, 0, buffer.Length);
			if (read > 0)
			{
				uploadStream.Write(buffer, 0, read);
				return read;
			}
			uploadStream.Close();
			uploadStream = null;
			uploadFile.Close();
			uploadFile = null;
			FtpWebResponse response = (FtpWebResponse)uploadRequest.GetResponse();
			response.Close();
			uploadRequest = null;
			return 0;
		}

		public void DeleteFile(string remotePath)
		{
			FtpWebRequest request = CreateRequest(remotePath, WebRequestMethods.Ftp.DeleteFile);
			request.GetResponse().Close();
		}

		/// <summary>
		/// Finds the file's size from a listing of it, then starts the download into localPath.
		/// </summary>
		public void BeginDownload(string remoteName, string localPath)
		{
			downloadSize = ListedSize(remoteName);
			FtpWebRequest request = CreateRequest(remoteName, WebRequestMethods.Ftp.DownloadFile);
			downloadResponse = (FtpWebResponse)request.GetResponse();
			if (downloadSize < 0)
			{
				downloadSize = Math.Max(downloadResponse.ContentLength, 0);
			}
			downloadStream = downloadResponse.GetResponseStream();
			downloadFile = new FileStream(localPath, FileMode.Create, FileAccess.Write);
		}

		/// <summary>
		/// Size of the file being downloaded, 0 when the server does not tell.
		/// </summary>
		public long DownloadSize
		{
			get { return downloadSize; }
		}

		/// <summary>
		/// Writes the next chunk to the local file and returns its size; 0 when the download is
		/// done and the local file is closed.
		/// </summary>
		public long DownloadChunk()
		{
			if (downloadStream == null)
			{
				return 0;
			}
			int read = downloadStream.Read(buffer, 0, buffer.Length);
			if (read > 0)
			{
				downloadFile.Write(buffer, 0, read);
				return read;
			}
			CloseDownload();
			return 0;
		}

		/// <summary>
		/// Ends any transfer still running (an aborted one is left unfinished) and closes the
		/// local file.
		/// </summary>
		public void Disconnect()
		{
			if (uploadRequest != null)
			{
				uploadRequest.Abort();
				uploadRequest = null;
				uploadStream = null;
			}
			if (uploadFile != null)
			{
				uploadFile.Close();
				uploadFile = null;
			}
			CloseDownload();
		}

		private void CloseDownload()
		{
			if (downloadStream != null)
			{
				downloadStream.Close();
				downloadStream = null;
			}
			if (downloadResponse != null)
			{
				downloadResponse.Close();
				downloadResponse = null;
			}
			if (downloadFile != null)
			{
				downloadFile.Close();
				downloadFile = null;
			}
		}

		/// <summary>
		/// Size column of a LIST line such as
		/// "-rw-r--r--   1 owner    group      204800 Jan 01 12:00 docshld2.dsv", or -1.
		/// (SIZE is not used: some servers refuse it outside binary mode, and Mono asks in ASCII.)
		/// </summary>
		private long ListedSize(string remoteName)
		{
			try
			{
				FtpWebRequest request = CreateRequest(remoteName, WebRequestMethods.Ftp.ListDirectoryDetails);
				string listing;
				using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
				{
					listing = new StreamReader(response.GetResponseStream()).ReadToEnd();
				}
				string[] fields = listing.Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
				long size;
				if (fields.Length > 4 && fields[0].StartsWith("-") && long.TryParse(fields[4], out size))
				{
					return size;
				}
				// Windows (IIS) style: "01-01-24  12:00PM    204800 docshld2.dsv".
				if (fields.Length > 3 && char.IsDigit(fields[0][0]) && long.TryParse(fields[2], out size))
				{
					return size;
				}
			}
			catch (WebException)
			{
			}
			return -1;
		}
	}
}
