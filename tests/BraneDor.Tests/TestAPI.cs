using System;
using System.Collections.Generic;
using IxroVex.BraneDor;
using Xunit;

// the tests share TormeraServerBaseAPI's static state: one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BraneDor.Tests
{
	// a caller's subclass, reaching the protected factories
	class TestAPI : TormeraServerBaseAPI
	{
		TestAPI(TormeraServerBaseAPI call) : base(call)
		{
		}

		public static TestAPI Get(string path) { return new TestAPI(GET("docs", path)); }
		public static TestAPI Delete(string path) { return new TestAPI(DELETE("docs", path)); }
		public static TestAPI Post(string path, Dictionary<string, object> body, bool gzip) { return new TestAPI(POST("docs", path, body, gzip)); }
		public static TestAPI Put(string path, Dictionary<string, object> body, bool gzip) { return new TestAPI(PUT("docs", path, body, gzip)); }
		public static TestAPI PostText(string path, string text, bool gzip) { return new TestAPI(POSTText("docs", path, text, gzip)); }
		public static TestAPI PutText(string path, string text, bool gzip) { return new TestAPI(PUTText("docs", path, text, gzip)); }
		public static Uri Address(RequestData data, bool useSessionId, bool useApiVersion) { return PrepareRequest(data, useSessionId, useApiVersion).Uri; }
	}
}
