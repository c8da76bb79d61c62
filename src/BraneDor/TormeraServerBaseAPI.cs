/*
 * Wraps one HTTP call to a Tormera server. Static factories (GET, DELETE, POST, PUT and their text
 * variants) fill a RequestData. Request or RequestAsync then turn it into a URL through the shared
 * static CurrentSession, sign it, send it with HttpWebRequest, and store the parsed JSON in
 * Response or a ServerError in Error. CurrentSession is process-wide, and every read or write of
 * it in the locking paths goes through SessionInitLock, a Monitor on one static object. On failure
 * the error is reported through DebugInfoAction and OnApiErrorDetected, and network-level or
 * 502-and-up failures ask the registered ISessionCreator to rediscover the server with the session
 * that request used.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using RSLogger;
using System.Collections.Specialized;
using IxroVex.Utils;
using System.ComponentModel;
using System.IO;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Diagnostics;
using BelsaTra.Utils;
using System.Threading;

namespace IxroVex.BraneDor
{
	/// <summary>
	/// An instance holds one request's RequestData plus the outcome of its last run; Response and
	/// Error belong to the instance, while the session, callbacks and flags are static and shared
	/// by all instances.
	/// </summary>
	public class TormeraServerBaseAPI
	{
		/// <summary>
		/// Called by HandleError and by the debug switch in Request() with the session a failing
		/// request was built from, which may no longer be CurrentSession.
		/// </summary>
		public interface ISessionCreator
		{
			void onErrorNeedsRediscovery(SessionData sessionData);
		}

		/// <summary>
		/// Receives an ApiCallInfo before each send, after each response and on each failure; null
		/// disables it. It is invoked synchronously inside the request, so a slow handler lengthens
		/// every call.
		/// </summary>
		public static Action<object> DebugInfoAction { get; set; }

		public const string API_VERSION = "3.0";
		public const string Resource_Wishlists = "wishlists";
		public const string Resource_Wishes = "wishes";
		public const string Resource_AudioPodcasts = "audiopodcast";
		public const string Resource_VideoPodcasts = "videopodcast";
		public const string Resource_TvTab = "tvtab";
		public const string Resource_TVsublists = "tvtabsublist";

		// DEBUG
		public static bool SIMULATE_REDISCOVERY_FROM_SERVER = false;

		protected static IRSLogger logger = RSLogManager.GetLogger(typeof(TormeraServerBaseAPI).Name);
		/// <summary>
		/// Receives one timing line per successful request, elapsed milliseconds then URL; failures
		/// only go to logger.
		/// </summary>
		private static IRSLogger profileLogger = RSLogManager.GetLogger("Profile");

		/// <summary>
		/// Describes one call; the factories set either Parameters4POST or Text4POST, or neither
		/// for GET and DELETE, and Request writes a body for whichever is non-null.
		/// </summary>
		public class RequestData
		{
			public string RequestMethod = "GET";
			public string BasePath = string.Empty;
			public string NavigationUrl = string.Empty;
			/// <summary>
			/// Factories overwrite this default with whatever they are given, so it is null for
			/// POST and PUT and for GET or DELETE without query parameters; it is handed as is to
			/// the session's PrepareRequest.
			/// </summary>
			public NameValueCollection QueryParams = new NameValueCollection();
			public string Functionality = string.Empty;
			public Dictionary<string, object> Parameters4POST;
			public string Text4POST;
			/// <summary>
			/// Applies to both body kinds: adds a Content-Encoding: gzip header and compresses the
			/// UTF-8 bytes.
			/// </summary>
			public bool UseGZipOnPost;
		}

		/// <summary>
		/// Process-wide session shared by all instances; changed only through SetCurrentSession.
		/// </summary>
		private static SessionData CurrentSession = null;
		/// <summary>
		/// Snapshot of CurrentSession taken when this instance built its URL, so a rediscovery
		/// request names the session the failed call used even if CurrentSession was replaced
		/// meanwhile.
		/// </summary>
		private SessionData RequestSession = null;

		/// <summary>
		/// <para>Creates API calls's URL.</para>
		/// <para>Sets RequestSession in order to be used in the callbacks.</para>
		/// </summary>
		protected virtual Uri getRequestUrl()
		{
			// Throws NoSessionAvailableException when no session is set; the Request(sender, e)
			// overloads catch it and skip the call.
			UriBuilder sUriBuilder = PrepareRequest(requestData, UseSessionId, UseApiVersion);
			this.RequestSession = TormeraServerBaseAPI.CurrentSession;
			return sUriBuilder.Uri;
		}

		/// <summary>
		/// Builds the URL under the session lock so CurrentSession cannot be replaced between the
		/// null check and its use; the session composes the URL from the RequestData fields and the
		/// two flags.
		/// </summary>
		protected static UriBuilder PrepareRequest(RequestData data, Boolean useSessionId = true, Boolean useApiVersion = true)
		{
			using (new ScopedTraceNETSafe("TormeraServerBaseAPI.getRequestUrl"))
			{
				using (new ScopedTraceNETSafe("TormeraServerBaseAPI.getRequestUrl " + data.BasePath))
				{
					using (new SessionInitLock())
					{
						UriBuilder sUriBuilder;

						if (CurrentSession == null)
						{
							throw new NoSessionAvailableException();
						}

						// use session info to build request called
						sUriBuilder = CurrentSession.PrepareRequest(data.Functionality, data.BasePath, data.NavigationUrl, data.QueryParams, useSessionId, useApiVersion);
						return sUriBuilder;
					}
				}
			}
		}

		/// <summary>
		/// Throws an exception if sessionInitLock is not locked.
		/// </summary>
		/// <exception cref="InvalidOperationException"></exception>
		internal static void CheckLocked()
		{
			// The check is per thread: it passes only if the calling thread holds the lock, not if
			// some other thread does.
			SessionInitLock.CheckLocked();
		}

		public static SessionData GetCurrentSession()
		{
			// Taking the lock makes the read wait for any SetCurrentSession or PrepareRequest in
			// progress on another thread.
			using (new SessionInitLock())
			{
				return CurrentSession;
			}
		}

		public static string GetCurrentTormeraServer()
		{
			// Empty string, never null, when there is no session or it has no server set.
			return GetCurrentSession()?.TormeraServer ?? string.Empty;
		}

		/// <summary>
		/// Passing null marks the client as disconnected: SetServerConnectionStatus gets false and
		/// later requests are skipped with NoSessionAvailableException until a new session is set.
		/// </summary>
		public static void SetCurrentSession(SessionData newSession)
		{
			using (new SessionInitLock())
			{
				CurrentSession = newSession;
				// Runs while the lock is held, so the handler must not wait on another thread that
				// needs SessionInitLock.
				SetServerConnectionStatus?.Invoke(CurrentSession != null);

				if (CurrentSession != null)
				{
					logger.InfoFormat("[SetCurrentSession] Started new session: " + CurrentSession);
				}
				else
				{
					logger.ErrorFormat("[SetCurrentSession] No session available");
				}
			}
		}

		public static string CurrentSessionId
		{
			get { return CurrentSession?.TormeraSessionID ?? string.Empty; }
		}

		public static int CurrentUserId
		{
			get { return CurrentSession?.UserId ?? 0; }
		}

		/// <summary>
		/// Result of ProcessJSON for the last successful call on this instance. Request(Uri) does
		/// not clear it, so after a failure it still holds an earlier result, or null if none
		/// succeeded.
		/// </summary>
		public object Response { get { return response; } protected set { response = value; } }
		private object response = null;

		/// <summary>
		/// Subclasses override these to have the session's PrepareRequest leave the session id or
		/// API version out of the URL; both are read when getRequestUrl runs.
		/// </summary>
		public virtual bool UseSessionId { get { return true; } }
		public virtual bool UseApiVersion { get { return true; } }

		/// <summary>
		/// Snapshot of one failed call. The defaults mean "not an HTTP failure": status OK,
		/// WebExceptionStatus Success, ErrorNumber -1, empty Description; From fills in what it
		/// can.
		/// </summary>
		public class ServerError
		{
			public Exception Exception { get; private set; }
			public HttpStatusCode HttpStatusCode { get; set; }
			public WebExceptionStatus WebExceptionStatus { get; private set; }
			public bool IsCustomError { get; private set; }
			public int ErrorNumber { get; private set; }
			public string Description { get; private set; }
			public string ExceededLimit { get; private set; }
			public string ExceedingValue { get; private set; }
			public string ResponseString { get; set; }

			public ServerError(Exception ex)
			{
				Exception = ex;
				HttpStatusCode = HttpStatusCode.OK;
				WebExceptionStatus = WebExceptionStatus.Success;

				IsCustomError = false;
				ErrorNumber = -1;
				Description = string.Empty;
			}

			public static ServerError From(Exception ex)
			{
				ServerError error = new ServerError(ex);
				// Only a WebException carries network status and a server response; any other
				// exception keeps the defaults, so its HttpStatusCode stays OK (200) and
				// RaiseApiErrorDetectedIfNeeded ignores it.
				if (error.Exception is WebException)
				{
					var wex = error.Exception as WebException;
					error.WebExceptionStatus = wex.Status;
					// Preset to 500 so a WebException without an HTTP response, such as
					// ConnectFailure or Timeout, still counts as 400 or more; a real response
					// overwrites it below.
					error.HttpStatusCode = HttpStatusCode.InternalServerError;
					if (wex.Response is HttpWebResponse)
					{
						try
						{
							using (var res = wex.Response as HttpWebResponse)
							{
								error.HttpStatusCode = res.StatusCode;
								using (var sr = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
								{
									var str = sr.ReadToEnd();
									error.ResponseString = str;
									var o = Json.Instance.Parse(str);
									Dictionary<string, object> data = o as Dictionary<string, object>;
									// If the body parses to anything but a JSON object, only
									// ResponseString is filled and the custom fields keep their
									// defaults.
									if (null != data)
									{
										if (data.ContainsKey("type"))
										{
											// True only for an exact, case-sensitive match of
											// "custom".
											error.IsCustomError = (0 == string.Compare("custom", data["type"].ToString()));
										}

										if (data.ContainsKey("errorno"))
										{
											int i = -1;
											// ErrorNumber stays -1 when errorno is missing or not
											// an integer: "12" gives 12, but "12.5" keeps -1.
											if (int.TryParse(data["errorno"].ToString(), out i))
											{
												error.ErrorNumber = i;
											}
										}

										if (data.ContainsKey("description"))
										{
											error.Description = data["description"].ToString();
										}

										// ExceededLimit and ExceedingValue stay null when their
										// keys are absent, unlike Description, which defaults to
										// empty.
										if (data.ContainsKey("limit"))
										{
											error.ExceededLimit = data["limit"].ToString();
										}

										if (data.ContainsKey("value"))
										{
											error.ExceedingValue = data["value"].ToString();
										}
									}
								}
							}
						}
						catch (Exception ex1)
						{
							// Read or parse failures are swallowed so From always returns an error
							// object; fields set before the failure, such as HttpStatusCode and
							// ResponseString, are kept.
							if(!string.IsNullOrEmpty(ex1.Message))
							{
								TormeraServerBaseAPI.logger.Debug("ServerError# Error reading WebResponse: " + ex1.Message);
							}
						}
					}
				}

				return error;
			}

			public override string ToString()
			{
				// ResponseString, ExceededLimit and ExceedingValue are not included.
				return string.Format("Exception = {0}, HttpStatusCode = {1}, WebExceptionStatus = {2}, IsCustomError = {3}, ErrorNumber = {4}, Description = {5}", Exception, HttpStatusCode, WebExceptionStatus, IsCustomError, ErrorNumber, Description);
			}
		}
		/// <summary>
		/// Null after a successful call and set by the catch in Request(Uri) or RequestAsync(Uri);
		/// left untouched when a call is skipped for lack of a session.
		/// </summary>
		public ServerError Error { get; private set; }

		/// <summary>
		/// While null, failures that need rediscovery are only logged.
		/// </summary>
		public static ISessionCreator sessionCreator = null;

		/// <summary>
		/// Shares the other instance's RequestData object rather than cloning it, so changing
		/// requestData through either instance affects both.
		/// </summary>
		protected TormeraServerBaseAPI(TormeraServerBaseAPI apiBase)
		{
			initDefaultData();
			requestData = apiBase.requestData;
		}

		/// <summary>
		/// Private, so outside code gets instances only through the static factories or subclass
		/// constructors.
		/// </summary>
		private TormeraServerBaseAPI(RequestData data)
		{
			initDefaultData();
			requestData = data;
		}

		private void initDefaultData()
		{
			Response = null;
			Error = null;
		}

		/// <summary>
		/// Hook for subclasses to turn the raw body into a typed result. Whatever it returns
		/// becomes Response, and an exception it throws is caught like a network failure, with
		/// status 200 and no rediscovery.
		/// </summary>
		protected virtual object ProcessJSON(string jsonString)
		{
			return Json.Instance.ToObject(jsonString);
		}

		/// <summary>
		/// Synchronous entry point: builds the URL, sends, and returns Response. A null result can
		/// mean no session, a failure or a body that parsed to null, so check Error for failures.
		/// </summary>
		public object Request()
		{
			this.Request(null, null);

			// DEBUG FORCE API ERROR
			if (SIMULATE_REDISCOVERY_FROM_SERVER)
			{
				// One-shot: the flag clears itself, so only the next request triggers the
				// simulated rediscovery.
				SIMULATE_REDISCOVERY_FROM_SERVER = false;
				sessionCreator?.onErrorNeedsRediscovery(this.RequestSession);
			}

			return Response;
		}

		/// <summary>
		/// Signature fits a BackgroundWorker DoWork handler; e.Result is set to this instance first
		/// so a completion handler can read Response and Error even when the call is skipped.
		/// </summary>
		public void Request(object sender, DoWorkEventArgs e)
		{
			if (null != e)
				e.Result = this;
			try
			{
				Uri requestUrl = getRequestUrl();

				// Make the call
				Request(requestUrl);
			}
			catch (NoSessionAvailableException)
			{
				// A missing session is not treated as a failure: Error keeps its previous value
				// and no rediscovery starts. Other exceptions from building the URL propagate.
				logger.ErrorFormat($"Skipped request because no session is available: {this}");
				return;
			}
		}

		/// <summary>
		///     Make a request to the specified Url.
		///     NOTE: This method <b>has no knowledge of sessions</b> - you should do that before calling it. E.g. by calling getRequestUrl.
		/// </summary>
		/// <param name="requestUrl"></param>
		public void Request(Uri requestUrl)
		{
			// Cleared first so that Error reflects only this call.
			Error = null;

			// With a null URL nothing is sent and Error stays null.
			if (null == requestUrl)
			{
				logger.Error("TormeraServerBaseAPI: RequestURL is null !!!");
			}
			else
			{
				using (new ScopedTraceNETSafe("BraneDor.Request_FOR " + requestUrl))
				{
					using (new ScopedTraceNETSafe("BraneDor.Request"))
					{
						try
						{
							var sw = Stopwatch.StartNew();
							HttpWebRequest request = WebRequest.Create(requestUrl) as HttpWebRequest;
							request.Method = requestData.RequestMethod;

							// Replaces the whole header collection with the signature headers
							// computed from the absolute URI, so any header must be added after
							// this line or it would be discarded.
							request.Headers = new TormeraViewsSignature(requestUrl.AbsoluteUri).GetAuthentificationHeader();

							request.Headers.Add("Cache-Control", "no-cache");
							// Lets the server reply compressed; the body is decompressed before
							// the reader below sees it.
							request.AutomaticDecompression = (DecompressionMethods.GZip | DecompressionMethods.Deflate);

							// Only this synchronous path applies a timeout: 5000 ms on the thread
							// named UI and 10000 ms elsewhere; otherwise HttpWebRequest's default
							// applies.
							if (UseTimeoutForCentennialApp)
							{
								request.Timeout = Thread.CurrentThread.Name == "UI" ? 5000 : 10000;
							}

							logger.Info("ServerRequest# " + requestUrl.AbsoluteUri + " built");

							int postLength = 0;
							if (requestData.Parameters4POST != null)
							{
								// Every request with a body, in either branch, is sent as
								// HTTP/1.0.
								request.ProtocolVersion = HttpVersion.Version10;

								request.ContentType = "application/json";

								if (requestData.UseGZipOnPost)
								{
									request.Headers.Add("Content-Encoding", "gzip");
								}

								using (var st = request.GetRequestStream())
								{
									if (requestData.UseGZipOnPost)
									{
										// The GZipStream must be disposed before the request
										// stream so the compressed trailer is written; the nested
										// usings guarantee that order. postLength counts
										// uncompressed bytes.
										using (var gzs = new GZipStream(st, CompressionMode.Compress))
										{
											logger.Info("ServerRequest# " + requestUrl.AbsoluteUri + " zipwrite");

											var json = Json.Instance.ToJSON(requestData.Parameters4POST, false);
											byte[] bytes = Encoding.UTF8.GetBytes(json);
											gzs.Write(bytes, 0, bytes.Length);
											postLength = bytes.Length;
										}
									}
									else
									{
										// UTF8Encoding(false) writes no byte order mark, so the
										// body starts directly with the JSON text.
										using (var sw2 = new StreamWriter(st, new UTF8Encoding(false)))
										{
											logger.Info("ServerRequest# " + requestUrl.AbsoluteUri + " write");

											// Only this uncompressed path passes
											// serializeNullValues; the gzip path uses the
											// two-argument overload.
											string json = Json.Instance.ToJSON(requestData.Parameters4POST, false, true, true, this.serializeNullValues);
											sw2.Write(json);
											postLength = json.Length;
										}
									}
								}
							}
							// Text4POST is sent verbatim, and no Content-Type is set here, unlike
							// the dictionary branch.
							if (requestData.Text4POST != null)
							{
								request.ProtocolVersion = HttpVersion.Version10;
								if (requestData.UseGZipOnPost)
								{
									request.Headers.Add("Content-Encoding", "gzip");
								}

								using (var st = request.GetRequestStream())
								{
									if (requestData.UseGZipOnPost)
									{
										using (var gzs = new GZipStream(st, CompressionMode.Compress))
										{
											logger.Info("ServerRequest# " + requestUrl.AbsoluteUri + " zipwrite");

											byte[] bytes = Encoding.UTF8.GetBytes(requestData.Text4POST);
											gzs.Write(bytes, 0, bytes.Length);
											postLength = bytes.Length;
										}
									}
									else
									{
										using (var sw2 = new StreamWriter(st, new UTF8Encoding(false)))
										{
											logger.Info("ServerRequest# " + requestUrl.AbsoluteUri + " write");

											sw2.Write(requestData.Text4POST);
											postLength = requestData.Text4POST.Length;
										}
									}
								}
							}

							// First debug report, sent once the body is written, carries the
							// request body size; a second report follows with either the response
							// or the error.
							DebugInfoAction?.Invoke(new ApiCallInfo(requestData, requestUrl, DateTime.UtcNow, requestData.RequestMethod)
							{
								Size = postLength
							});

							logger.Info("ServerRequest# " + requestUrl.AbsoluteUri);

							// GetResponse throws WebException for 4xx and 5xx statuses, so those
							// reach the catch below with the server's response attached.
							using (var response = request.GetResponse())
							{
								var time = DateTime.UtcNow;
								using (var sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
								{
									var fullresponse = sr.ReadToEnd();
									DebugInfoAction?.Invoke(new ApiCallInfo(requestData, requestUrl, time, requestData.RequestMethod, fullresponse)
									{
										Size = fullresponse.Length
									});
									Response = ProcessJSON(fullresponse);
								}
							}

							// Logged only on success; the time covers body upload, download and
							// parsing.
							TormeraServerBaseAPI.profileLogger.InfoFormat("BraneDor.Request      completed:\t{0,5}\t{1}", sw.ElapsedMilliseconds, requestUrl);
						}
						catch (Exception ex)
						{
							var time = DateTime.UtcNow;
							Error = ServerError.From(ex);
							DebugInfoAction?.Invoke(new ApiCallInfo(requestData, requestUrl, time, requestData.RequestMethod, Error));

							logger.ErrorFormat("ServerError# for {0}: {1} - {2} (HttpStatusCode={3}, WebExceptionStatus={4}, ErrorNumber={5}, Description={6}",
																requestUrl.AbsoluteUri,
																ex.GetType().Name,
																ex.Message,
																Error.HttpStatusCode,
																Error.WebExceptionStatus,
																Error.ErrorNumber,
																Error.Description);

							// The event fires first, then rediscovery; both run synchronously on
							// the requesting thread.
							RaiseApiErrorDetectedIfNeeded();
							HandleError(requestUrl);
						}
					}
				}
			}
		}

		/// <summary>
		/// Async twin of Request(): same flow, but the network waits are awaited and every debug
		/// report has IsAsync set.
		/// </summary>
		public async Task<object> RequestAsync()
		{
			await this.RequestAsync(null, null);
			return Response;
		}

		/// <summary>
		/// Same skip rule as Request(sender, e); e.Result is set before the first await.
		/// </summary>
		public async Task RequestAsync(object sender, DoWorkEventArgs e)
		{
			if (null != e)
				e.Result = this;
			try
			{
				Uri requestUrl = getRequestUrl();

				// Do Async call
				await RequestAsync(requestUrl);
			}
			catch (NoSessionAvailableException)
			{
				logger.ErrorFormat($"Skipped request because no session is available: {this}");
				return;
			}
		}

		/// <summary>
		/// Mirrors Request(Uri) without the timeout and trace scopes; when changing headers or body
		/// handling, change both.
		/// </summary>
		public async Task RequestAsync(Uri requestUrl)
		{
			Error = null;

			if (null == requestUrl)
			{
				logger.Error("TormeraServerBaseAPI: RequestURL is null !!!");
			}
			else
			{
				try
				{
					var sw = Stopwatch.StartNew();

					HttpWebRequest request = WebRequest.Create(requestUrl) as HttpWebRequest;
					request.Method = requestData.RequestMethod;

					request.Headers = new TormeraViewsSignature(requestUrl.AbsoluteUri).GetAuthentificationHeader();

					request.Headers.Add("Cache-Control", "no-cache");
					request.AutomaticDecompression = (DecompressionMethods.GZip | DecompressionMethods.Deflate);

					logger.Info("ServerRequest# " + requestUrl.AbsoluteUri + " built");

					int postLength = 0;
					if (requestData.Parameters4POST != null)
					{
						request.ProtocolVersion = HttpVersion.Version10;

						request.ContentType = "application/json";

						if (requestData.UseGZipOnPost)
						{
							request.Headers.Add("Content-Encoding", "gzip");
						}

						using (var st = await request.GetRequestStreamAsync())
						{
							if (requestData.UseGZipOnPost)
							{
								using (var gzs = new GZipStream(st, CompressionMode.Compress))
								{
									logger.Info("ServerRequest# " + requestUrl.AbsoluteUri + " zipwrite");

									var json = Json.Instance.ToJSON(requestData.Parameters4POST, false);
									byte[] bytes = Encoding.UTF8.GetBytes(json);
									gzs.Write(bytes, 0, bytes.Length);
									postLength = bytes.Length;
								}
							}
							else
							{
								using (var sw2 = new StreamWriter(st, new UTF8Encoding(false)))
								{
									logger.Info("ServerRequest# " + requestUrl.AbsoluteUri + " write");
									string json = Json.Instance.ToJSON(requestData.Parameters4POST, false, true, true, this.serializeNullValues);
									sw2.Write(json);
									postLength = json.Length;
								}
							}
						}
					}
					if (requestData.Text4POST != null)
					{
						request.ProtocolVersion = HttpVersion.Version10;
						if (requestData.UseGZipOnPost)
						{
							request.Headers.Add("Content-Encoding", "gzip");
						}

						using (var st = request.GetRequestStream())
						{
							if (requestData.UseGZipOnPost)
							{
								using (var gzs = new GZipStream(st, CompressionMode.Compress))
								{
									logger.Info("ServerRequest# " + requestUrl.AbsoluteUri + " zipwrite");

									byte[] bytes = Encoding.UTF8.GetBytes(requestData.Text4POST);
									gzs.Write(bytes, 0, bytes.Length);
									postLength = bytes.Length;
								}
							}
							else
							{
								using (var sw2 = new StreamWriter(st, new UTF8Encoding(false)))
								{
									logger.Info("ServerRequest# " + requestUrl.AbsoluteUri + " write");

									sw2.Write(requestData.Text4POST);
									postLength = requestData.Text4POST.Length;
								}
							}
						}
					}

					DebugInfoAction?.Invoke(new ApiCallInfo(requestData, requestUrl, DateTime.UtcNow, requestData.RequestMethod) { IsAsync = true, Size = postLength });

					logger.Info("ServerRequest# " + requestUrl.AbsoluteUri);

					// Execution after this await may resume on another thread, so
					// ApiCallInfo.ThreadName for the response report can differ from the one for
					// the send report.
					using (var response = await request.GetResponseAsync())
					{
						var time = DateTime.UtcNow;
						using (var sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
						{
							var fullresponse = sr.ReadToEnd();
							DebugInfoAction?.Invoke(new ApiCallInfo(requestData, requestUrl, time, requestData.RequestMethod, fullresponse) { IsAsync = true, Size = fullresponse.Length });
							Response = ProcessJSON(fullresponse);
						}
					}

					TormeraServerBaseAPI.profileLogger.InfoFormat("BraneDor.RequestAsync completed:\t{0,5}\t{1}", sw.ElapsedMilliseconds, requestUrl);
				}
				catch (Exception ex)
				{
					var time = DateTime.UtcNow;
					Error = ServerError.From(ex);
					DebugInfoAction?.Invoke(new ApiCallInfo(requestData, requestUrl, time, requestData.RequestMethod, Error) { IsAsync = true });

					logger.ErrorFormat("ServerError# for {0}: {1} - {2} (HttpStatusCode={3}, WebExceptionStatus={4}, ErrorNumber={5}, Description={6}",
														requestUrl.AbsoluteUri,
														ex.GetType().Name,
														ex.Message,
														Error.HttpStatusCode,
														Error.WebExceptionStatus,
														Error.ErrorNumber,
														Error.Description);

					RaiseApiErrorDetectedIfNeeded();
					HandleError(requestUrl);
				}
			}
		}

		/// <summary>
		/// Shared by all instances; while set, HandleError skips starting a second rediscovery.
		/// </summary>
		private static bool isRediscoveryRunning = false;

		/// <summary>
		/// Raised for every failed call whose HttpStatusCode is 400 or more, including network
		/// failures preset to 500.
		/// </summary>
		public static event Action OnApiErrorDetected;

		private void RaiseApiErrorDetectedIfNeeded()
		{
			if (Error != null)
			{
				// For example, a 404 response fires it, but an exception thrown in ProcessJSON,
				// whose status stays 200, does not.
				if ((int)Error.HttpStatusCode >= 400)
				{
					OnApiErrorDetected?.Invoke();
				}
			}
		}

		/// <summary>
		/// ConnectFailure or NameResolutionFailure qualify whatever the status code, and so do 502,
		/// 503 and 504. A 500 or 404 alone does not, so a Timeout, preset to 500, starts no
		/// rediscovery.
		/// </summary>
		public static bool requestErrorNeedsRediscovery(ServerError error)
		{
			return (error.WebExceptionStatus == WebExceptionStatus.ConnectFailure)           // server probably slips/changes network address
			            || (error.WebExceptionStatus == WebExceptionStatus.NameResolutionFailure)
			            || ((int)error.HttpStatusCode >= 502);                                       // server's proxy or app server got bounced
		}

		protected virtual void HandleError(Uri requestUrl)
		{
			// Only WebExceptions qualify, and cancelled requests are excluded even when their
			// status would match.
			if ((Error.Exception is WebException) &&
													(Error.WebExceptionStatus != WebExceptionStatus.RequestCanceled) &&
													 requestErrorNeedsRediscovery(Error))
			{
				logger.WarnFormat("Failed request requires rediscovery: {0}", requestUrl);

				// only a single rediscovery at a time
				if (isRediscoveryRunning)
				{
					logger.WarnFormat("Skipped rediscovery because another one is already running (requestUrl={0})", requestUrl.AbsoluteUri);
				}
				else
				{
					isRediscoveryRunning = true;

					logger.WarnFormat("Server requested a new session: {0} CurrentSession={1}", requestUrl.AbsoluteUri, CurrentSession);
					// Runs synchronously; requests failing during this call skip their own
					// rediscovery, and the flag is cleared only after the callback returns.
					sessionCreator?.onErrorNeedsRediscovery(this.RequestSession);

					isRediscoveryRunning = false;
				}
			}
		}

		/// <summary>
		/// The shorter GET and DELETE overloads pass null for navigationUrl and queryParams, which
		/// reach the session's PrepareRequest unchanged.
		/// </summary>
		protected static TormeraServerBaseAPI GET(string functionality, string url)
		{
			return GET(functionality, url, null, null);
		}

		protected static TormeraServerBaseAPI GET(string functionality, string url, NameValueCollection queryParams)
		{
			return GET(functionality, url, null, queryParams);
		}

		protected static TormeraServerBaseAPI GET(string functionality, string baseUrl, string navigationUrl, NameValueCollection queryParams)
		{
			return GET("GET", functionality, baseUrl, navigationUrl, queryParams);
		}

		protected static TormeraServerBaseAPI DELETE(string functionality, string url)
		{
			return DELETE(functionality, url, null, null);
		}

		protected static TormeraServerBaseAPI DELETE(string functionality, string url, NameValueCollection queryParams)
		{
			return DELETE(functionality, url, null, queryParams);
		}

		protected static TormeraServerBaseAPI DELETE(string functionality, string baseUrl, string navigationUrl, NameValueCollection queryParams)
		{
			// DELETE reuses the private GET builder with another method, so it sends no body.
			return GET("DELETE", functionality, baseUrl, navigationUrl, queryParams);
		}

		private static TormeraServerBaseAPI GET(string requestMethod, string functionality, string baseUrl, string navigationUrl, NameValueCollection queryParams)
		{
			return new TormeraServerBaseAPI(new RequestData() { RequestMethod = requestMethod, Functionality = functionality, BasePath = baseUrl, NavigationUrl = navigationUrl, QueryParams = queryParams, Parameters4POST = null });
		}

		/// <summary>
		/// A null dictionary becomes an empty one, so POST and PUT requests always carry a JSON
		/// body.
		/// </summary>
		protected static TormeraServerBaseAPI POST(string functionality, string url, Dictionary<string, object> postParams, bool gzip)
		{
			return POST("POST", functionality, url, postParams, gzip);
		}

		/// <summary>
		/// The text is sent as is; null becomes an empty string, so a body is still written.
		/// </summary>
		protected static TormeraServerBaseAPI POSTText(string functionality, string url, string postText, bool gzip)
		{
			return POSTText("POST", functionality, url, postText, gzip);
		}

		protected static TormeraServerBaseAPI PUT(string functionality, string url, Dictionary<string, object> postParams, bool gzip)
		{
			return POST("PUT", functionality, url, postParams, gzip);
		}

		protected static TormeraServerBaseAPI PUTText(string functionality, string url, string postText, bool gzip)
		{
			return POSTText("PUT", functionality, url, postText, gzip);
		}

		private static TormeraServerBaseAPI POST(string requestMethod, string functionality, string url, Dictionary<string, object> postParams, bool gzip)
		{
			if (null == postParams)
			{
				postParams = new Dictionary<string, object>();
			}

			return new TormeraServerBaseAPI(new RequestData() { RequestMethod = requestMethod, Functionality = functionality, BasePath = url, NavigationUrl = string.Empty, QueryParams = null, Parameters4POST = postParams, UseGZipOnPost = gzip });
		}

		private static TormeraServerBaseAPI POSTText(string requestMethod, string functionality, string url, string postText, bool gzip)
		{
			return new TormeraServerBaseAPI(new RequestData() { RequestMethod = requestMethod, Functionality = functionality, BasePath = url, NavigationUrl = string.Empty, QueryParams = null, Text4POST = postText ?? string.Empty, UseGZipOnPost = gzip });
		}

		public override string ToString()
		{
			// Used in the "skipped request" log messages, which therefore show only the base path,
			// not the full URL.
			return requestData.BasePath;
		}

		/// <summary>
		/// Both constructors replace this, so the default instance is only a starting value.
		/// </summary>
		public RequestData requestData = new RequestData();

		/// <summary>
		/// Passed to the JSON serializer only for uncompressed dictionary bodies.
		/// </summary>
		public bool serializeNullValues = true;

		/// <summary>
		/// Invoked only by SetCurrentSession: true when a session is set, false when it is cleared.
		/// </summary>
		public static Action<bool> SetServerConnectionStatus { private get; set; } = null;

		public static string getExpectedFormatUTC(DateTime dt)
		{
			// ToUniversalTime treats an Unspecified kind as local time; InvariantCulture keeps
			// digits and separators fixed whatever the thread culture, with three millisecond
			// digits and a literal Z.
			return dt.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.fffZ", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Passed to DebugInfoAction. Send reports have neither ResponseText nor Error, reply
		/// reports have ResponseText, and failure reports have Error.
		/// </summary>
		public class ApiCallInfo
		{
			public ApiCallInfo(RequestData data, Uri uri, DateTime time, string method, string responseText = null)
			{
				Data = data;
				Uri = uri;
				Time = time;
				Method = method;
				ResponseText = responseText;
			}
			public ApiCallInfo(RequestData data, Uri uri, DateTime time, string method, ServerError error)
			{
				Data = data;
				Uri = uri;
				Time = time;
				Method = method;
				Error = error;
			}

			public RequestData Data { get; }
			public Uri Uri { get; }
			public DateTime Time { get; }
			public string Method { get; }
			public string ResponseText { get; }
			public ServerError Error { get; }
			public int Size { get; set; }
			public bool IsAsync { get; set; }
			/// <summary>
			/// Captured when the info is built: the thread's name, or its managed id when it has no
			/// name.
			/// </summary>
			public string ThreadName { get; } = string.IsNullOrEmpty(Thread.CurrentThread.Name) ? Thread.CurrentThread.ManagedThreadId.ToString() : Thread.CurrentThread.Name;
		}

		public enum ResourceType
		{
			Dashboard,
			Radio,
			AudioPodcast,
			VideoPodcast,
			TV,
			Wishes,
			Wishlists
		}

		/// <summary>
		/// Maps each ResourceType to its constant; a value outside the enum, such as a cast
		/// integer, yields an empty string.
		/// </summary>
		protected static string getResourceString(ResourceType res)
		{
			switch (res)
			{
				case ResourceType.Dashboard:
					return Resource_Dashboard;
				case ResourceType.Radio:
					return Resource_Radio;
				case ResourceType.AudioPodcast:
					return Resource_AudioPodcasts;
				case ResourceType.VideoPodcast:
					return Resource_VideoPodcasts;
				case ResourceType.TV:
					return Resource_TvTab;
				case ResourceType.Wishes:
					return Resource_Wishes;
				case ResourceType.Wishlists:
					return Resource_Wishlists;
			}

			return string.Empty;
		}

		public const string Resource_Dashboard = "dashboard";
		public const string Resource_Radio = "radio";

		/// <summary>
		/// Read only by the synchronous Request(Uri).
		/// </summary>
		public static bool UseTimeoutForCentennialApp = false;

		/// <summary>
		/// Thrown by PrepareRequest when no session is set; the Request(sender, e) and
		/// RequestAsync(sender, e) overloads catch it to skip the call.
		/// </summary>
		private class NoSessionAvailableException : Exception
		{
		}

	/// <summary>
		/// <para>This should be used everywhere when modifying CurrentSession.</para>
		/// <para>Use case:</para>
		/// <para>
		/// using (new SessionInitLock())
		/// {
		///		// use CurrentSession
		///	}
		///	</para>
		/// </summary>
		internal class SessionInitLock : IDisposable
		{
			/// <summary>
			/// Monitor is re-entrant, so a thread already holding the lock can nest another
			/// SessionInitLock; each instance must be disposed exactly once, on the thread that
			/// created it, or Monitor.Exit throws.
			/// </summary>
			public SessionInitLock()
			{
				tryingTime = DateTime.Now;
				using (new ScopedTraceNETSafe("SessionInitLock_Monitor.Enter"))
				{
					// Blocks with no timeout until the lock is free.
					Monitor.Enter(sessionInitLock);
				}
				enteredTime = DateTime.Now;
			}
			public void Dispose()
			{
				// Because the lock is bound to a thread, do not await between creating and
				// disposing an instance.
				Monitor.Exit(sessionInitLock);
			}
			public static void CheckLocked()
			{
				if (!Monitor.IsEntered(sessionInitLock)) throw new InvalidOperationException("sessionInitLock must be locked");
			}

			private DateTime tryingTime;
			private DateTime enteredTime;
			/// <summary>
			/// One lock object for the whole process, shared by all instances.
			/// </summary>
			private static readonly object sessionInitLock = new object();
		}
	}
}
