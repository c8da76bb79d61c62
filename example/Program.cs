// The library's example: a caller's WishlistsAPI, run against a Tormera server (or the stand-in in stubs/TormeraServer).
// dotnet run --project example -- http://127.0.0.1:8080/ birthday holidays
using System;
using System.Collections.Generic;
using BelsaTra.Utils;
using IxroVex.BraneDor;

class WishlistsAPI : TormeraServerBaseAPI
{
	WishlistsAPI(TormeraServerBaseAPI call) : base(call)
	{
	}

	public static WishlistsAPI Put(string name, Dictionary<string, object> wishlist)
	{
		return new WishlistsAPI(PUT(getResourceString(ResourceType.Wishlists), name, wishlist, false));
	}

	public static WishlistsAPI Get(string name)
	{
		return new WishlistsAPI(GET(getResourceString(ResourceType.Wishlists), name));
	}

	public static WishlistsAPI Delete(string name)
	{
		return new WishlistsAPI(DELETE(getResourceString(ResourceType.Wishlists), name));
	}
}

class SessionCreator : TormeraServerBaseAPI.ISessionCreator
{
	public void onErrorNeedsRediscovery(SessionData sessionData)
	{
		TormeraServerBaseAPI.SetCurrentSession(sessionData);
	}
}

class Program
{
	static void Main(string[] args)
	{
		TormeraServerBaseAPI.sessionCreator = new SessionCreator();
		TormeraServerBaseAPI.SetCurrentSession(new SessionData(args[0], Guid.NewGuid().ToString(), 1));

		for (int i = 1; i < args.Length; i++)
		{
			string name = args[i];
			WishlistsAPI.Put(name, new Dictionary<string, object> { { "name", name }, { "wishes", new List<object>() } }).Request();
			Console.WriteLine(name + ": " + Json.Instance.ToJSON(WishlistsAPI.Get(name).Request(), false));
			WishlistsAPI.Delete(name).Request();

			WishlistsAPI gone = WishlistsAPI.Get(name);
			gone.Request();
			Console.WriteLine(name + ": " + (int)gone.Error.HttpStatusCode + " " + gone.Error.Description);
		}
	}
}
