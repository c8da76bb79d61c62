using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using IxroVex.BraneDor;
using TormeraServer;
using Xunit;
using static IxroVex.BraneDor.TormeraServerBaseAPI;

namespace BraneDor.Tests
{
	// every call through the stand-in Tormera server, started on a free loopback port
	public class CallTests : IDisposable
	{
		readonly string server = FreePrefix();
		readonly StandInServer standIn;
		readonly SessionData session;
		readonly Dictionary<string, object> list = new Dictionary<string, object> { { "name", "birthday" }, { "count", 2L } };

		public CallTests()
		{
			standIn = new StandInServer(server);
			session = new SessionData(server, "session-1", 7);
			SetCurrentSession(session);
		}

		public void Dispose()
		{
			SetCurrentSession(null);
			standIn.Dispose();
		}

		static string FreePrefix()
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return "http://127.0.0.1:" + port + "/";
		}

		class SessionCreator : ISessionCreator
		{
			public List<SessionData> Asked = new List<SessionData>();

			public void onErrorNeedsRediscovery(SessionData sessionData)
			{
				Asked.Add(sessionData);
				TestAPI.Get("again").Request();
			}
		}

		[Fact]
		public void GetReturnsTheStoredDocumentParsed()
		{
			TestAPI.Put("list", list, false).Request();
			TestAPI call = TestAPI.Get("list");
			Assert.Equal(list, call.Request());
			Assert.Null(call.Error);
		}

		[Fact]
		public async Task RequestAsyncReturnsTheStoredDocumentParsed()
		{
			TestAPI.Put("list", list, false).Request();
			Assert.Equal(list, await TestAPI.Get("list").RequestAsync());
		}

		[Fact]
		public void PostAndPutStoreTheDictionary()
		{
			foreach (bool gzip in new[] { false, true })
			{
				Assert.Equal(list, TestAPI.Post("posted" + gzip, list, gzip).Request());
				Assert.Equal(list, TestAPI.Put("put" + gzip, list, gzip).Request());
				Assert.Equal(list, TestAPI.Get("put" + gzip).Request());
			}

			TestAPI withNull = TestAPI.Put("nulls", new Dictionary<string, object> { { "name", "birthday" }, { "none", null } }, false);
			withNull.serializeNullValues = false;
			withNull.Request();
			Assert.Equal(new Dictionary<string, object> { { "name", "birthday" } }, TestAPI.Get("nulls").Request());
		}

		[Fact]
		public void PostTextAndPutTextStoreTheText()
		{
			var expected = new List<object> { "a", 1L };
			foreach (bool gzip in new[] { false, true })
			{
				Assert.Equal(expected, TestAPI.PostText("posted" + gzip, "[\"a\",1]", gzip).Request());
				Assert.Equal(expected, TestAPI.PutText("put" + gzip, "[\"a\",1]", gzip).Request());
				Assert.Equal(expected, TestAPI.Get("put" + gzip).Request());
			}
		}

		[Fact]
		public void DeleteThenGetGivesTheServersError()
		{
			TestAPI.Put("list", list, false).Request();
			Assert.Equal(list, TestAPI.Delete("list").Request());

			int raised = 0;
			Action onError = () => raised++;
			OnApiErrorDetected += onError;
			try
			{
				TestAPI call = TestAPI.Get("list");
				Assert.Null(call.Request());
				Assert.Equal(HttpStatusCode.NotFound, call.Error.HttpStatusCode);
				Assert.True(call.Error.IsCustomError);
				Assert.Equal(404, call.Error.ErrorNumber);
				Assert.Equal("no document at this address", call.Error.Description);
				Assert.Equal(1, raised);
			}
			finally
			{
				OnApiErrorDetected -= onError;
			}
		}

		[Fact]
		public async Task BackgroundWorkerRunsTheCall()
		{
			TestAPI.Put("list", list, false).Request();
			TestAPI call = TestAPI.Get("list");
			var done = new TaskCompletionSource<object>();
			using (var worker = new BackgroundWorker())
			{
				worker.DoWork += call.Request;
				worker.RunWorkerCompleted += (sender, e) => done.SetResult(e.Error ?? e.Result);
				worker.RunWorkerAsync();
				Assert.Same(call, await done.Task);
			}
			Assert.Equal(list, call.Response);
		}

		[Fact]
		public async Task DebugInfoActionIsToldOfEachCallAndAnswer()
		{
			var infos = new List<ApiCallInfo>();
			DebugInfoAction = info => infos.Add((ApiCallInfo)info);
			try
			{
				TestAPI.PutText("list", "{\"a\":1}", false).Request();
				await TestAPI.Get("list").RequestAsync();
			}
			finally
			{
				DebugInfoAction = null;
			}

			string address = server + "docs/list?apiversion=3.0&sessionid=session-1";
			Assert.Equal(4, infos.Count);
			Assert.Equal(new[] { "PUT", "PUT", "GET", "GET" }, infos.ConvertAll(info => info.Method));
			Assert.All(infos, info => Assert.Equal(address, info.Uri.AbsoluteUri));
			Assert.Equal(new[] { false, false, true, true }, infos.ConvertAll(info => info.IsAsync));
			Assert.Equal(new[] { 7, 7, 0, 7 }, infos.ConvertAll(info => info.Size));
			Assert.Equal(new[] { null, "{\"a\":1}", null, "{\"a\":1}" }, infos.ConvertAll(info => info.ResponseText));
		}

		[Fact]
		public void ServerErrorsAskForRediscovery()
		{
			var creator = new SessionCreator();
			sessionCreator = creator;
			string unavailableServer = FreePrefix();
			using (var unavailable = new HttpListener())
			{
				unavailable.Prefixes.Add(unavailableServer);
				unavailable.Start();
				Task.Run(async () =>
				{
					while (true)
					{
						HttpListenerContext context = await unavailable.GetContextAsync();
						context.Response.StatusCode = 503;
						context.Response.Close();
					}
				});
				try
				{
					// a 404 does not ask
					TestAPI.Get("missing").Request();
					Assert.Empty(creator.Asked);

					// the debug switch asks once, then resets
					SIMULATE_REDISCOVERY_FROM_SERVER = true;
					TestAPI.Get("missing").Request();
					Assert.Equal(new[] { session }, creator.Asked);
					Assert.False(SIMULATE_REDISCOVERY_FROM_SERVER);

					// a 503 hands the call's session over, once only while that rediscovery runs
					creator.Asked.Clear();
					var lostSession = new SessionData(unavailableServer, "session-2", 7);
					SetCurrentSession(lostSession);
					TestAPI.Get("list").Request();
					Assert.Equal(new[] { lostSession }, creator.Asked);
				}
				finally
				{
					sessionCreator = null;
					SIMULATE_REDISCOVERY_FROM_SERVER = false;
				}
			}
		}
	}
}
