using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace IxroVex.BraneDor
{
	public class SessionData
	{
		public string TormeraServer { get; }
		public string TormeraSessionID { get; }
		public int UserId { get; }

		public SessionData(string tormeraServer, string tormeraSessionID, int userId)
		{
			TormeraServer = tormeraServer;
			TormeraSessionID = tormeraSessionID;
			UserId = userId;
		}

		/// <summary>
		/// Builds the address of an API call. Must be called while holding TormeraServerBaseAPI's session lock.
		/// </summary>
		public UriBuilder PrepareRequest(string functionality, string basePath, string navigationUrl, NameValueCollection queryParams, bool useSessionId, bool useApiVersion)
		{
			TormeraServerBaseAPI.CheckLocked();

			UriBuilder sUriBuilder = new UriBuilder(TormeraServer);
			string path = sUriBuilder.Path.TrimEnd('/');
			foreach (string segment in new[] { functionality, basePath, navigationUrl })
			{
				if (!string.IsNullOrEmpty(segment))
				{
					path += "/" + segment.Trim('/');
				}
			}
			sUriBuilder.Path = path;

			List<string> query = new List<string>();
			if (queryParams != null)
			{
				foreach (string name in queryParams)
				{
					foreach (string value in queryParams.GetValues(name))
					{
						query.Add(Uri.EscapeDataString(name) + "=" + Uri.EscapeDataString(value));
					}
				}
			}
			if (useApiVersion)
			{
				query.Add("apiversion=" + Uri.EscapeDataString(TormeraServerBaseAPI.API_VERSION));
			}
			if (useSessionId)
			{
				query.Add("sessionid=" + Uri.EscapeDataString(TormeraSessionID));
			}
			sUriBuilder.Query = string.Join("&", query);
			return sUriBuilder;
		}

		public override string ToString()
		{
			return string.Format("TormeraServer = {0}, TormeraSessionID = {1}, UserId = {2}", TormeraServer, TormeraSessionID, UserId);
		}
	}
}
