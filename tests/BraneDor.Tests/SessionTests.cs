using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using IxroVex.BraneDor;
using IxroVex.Utils;
using Xunit;
using static IxroVex.BraneDor.TormeraServerBaseAPI;

namespace BraneDor.Tests
{
	public class SessionTests
	{
		[Fact]
		public void CallWithoutSessionIsSkipped_AndSessionIsReadBack()
		{
			var status = new List<bool>();
			SetServerConnectionStatus = status.Add;
			try
			{
				SetCurrentSession(null);
				TestAPI call = TestAPI.Get("list");
				Assert.Null(call.Request());
				Assert.Null(call.Error);

				SetCurrentSession(new SessionData("http://tormera.test/", "session-1", 7));
				Assert.Equal(new[] { false, true }, status);
				Assert.Equal("http://tormera.test/", GetCurrentTormeraServer());
				Assert.Equal("session-1", CurrentSessionId);
				Assert.Equal(7, CurrentUserId);
			}
			finally
			{
				SetServerConnectionStatus = null;
				SetCurrentSession(null);
			}
		}

		[Fact]
		public void PrepareRequestBuildsTheAddress()
		{
			SetCurrentSession(new SessionData("http://tormera.test:8080/api/", "s/1", 7));
			try
			{
				var data = new RequestData { Functionality = "wishlists", BasePath = "/my list/", NavigationUrl = "wishes", QueryParams = new NameValueCollection { { "q", "a&b" }, { "q", "c" } } };
				Assert.Equal("http://tormera.test:8080/api/wishlists/my%20list/wishes?q=a%26b&q=c&apiversion=3.0&sessionid=s%2F1", TestAPI.Address(data, true, true).AbsoluteUri);

				data = new RequestData { Functionality = "wishlists", BasePath = "all", NavigationUrl = null, QueryParams = null };
				Assert.Equal("http://tormera.test:8080/api/wishlists/all", TestAPI.Address(data, false, false).AbsoluteUri);
			}
			finally
			{
				SetCurrentSession(null);
			}

			Assert.Throws<InvalidOperationException>(() => new SessionData("http://tormera.test/", "s", 1).PrepareRequest("a", "b", null, null, true, true));
		}

		[Fact]
		public void RediscoveryIsNeededForLostServers()
		{
			Assert.True(requestErrorNeedsRediscovery(ServerError.From(new WebException("down", WebExceptionStatus.ConnectFailure))));
			Assert.True(requestErrorNeedsRediscovery(ServerError.From(new WebException("gone", WebExceptionStatus.NameResolutionFailure))));
			Assert.False(requestErrorNeedsRediscovery(ServerError.From(new WebException("failed", WebExceptionStatus.ProtocolError))));
			Assert.True(requestErrorNeedsRediscovery(new ServerError(null) { HttpStatusCode = HttpStatusCode.BadGateway }));
			Assert.False(requestErrorNeedsRediscovery(new ServerError(null) { HttpStatusCode = HttpStatusCode.InternalServerError }));
			Assert.False(requestErrorNeedsRediscovery(new ServerError(null) { HttpStatusCode = HttpStatusCode.NotFound }));
		}

		[Fact]
		public void FormatsTimeAndBasicAuthHeader()
		{
			Assert.Equal("2026-03-04 05:06:07.089Z", getExpectedFormatUTC(new DateTime(2026, 3, 4, 5, 6, 7, 89, DateTimeKind.Utc)));
			Assert.Equal("Authorization: Basic dXNlcjpww6Rzc3dvcmQ=", TormeraViewsSignature.createAuthHeader("user", "pässword"));
		}
	}
}
