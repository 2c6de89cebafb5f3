/*
 * Wraps an HttpListener that listens on a configurable list of URL prefixes, reads each request
 * body as text, sets default plain-text and CORS response headers, and raises events so
 * subscribers can handle requests by HTTP method. Start creates a fresh listener and has to
 * succeed before Accept or AcceptAsync do any work; the StartAndAccept variants do both, running
 * the accept loop on a background thread or as an unawaited task. An interlocked flag lets only
 * one accept loop run at a time, and the volatile running flag is what the loops check to exit
 * after Stop. Each request is handed off without being waited on, and its response is closed when
 * processing ends.
 */
using System.Net;

namespace Common.Net.Http
{
   public class HttpServer : IDisposable
   {
      /// <summary>
      /// 0 when no accept loop is running and 1 while one is; changed only through
      /// TryBeginAcceptLoop and EndAcceptLoop.
      /// </summary>
      private int _acceptLoopState;
      /// <summary>
      /// Volatile so the accept loops on other threads see Stop's write of false.
      /// </summary>
      private volatile bool _isRunning;

      public HttpServer() { }

      public Guid Id { get; } = Guid.NewGuid();

      /// <summary>
      /// The public setter writes the flag directly; setting it false ends the accept loops after
      /// their current wait returns or fails, but does not close the listener.
      /// </summary>
      public bool IsRunning
      {
         get => _isRunning;
         set => _isRunning = value;
      }

      /// <summary>
      /// Copied into a new listener on every Start, so changes made while running take effect only
      /// at the next Start; entries must follow HttpListener's prefix format, ending with a slash.
      /// </summary>
      public List<string> Prefixes { get; set; } = ["http://localhost:8000/"];

      /// <summary>
      /// Replaced on each Start; a listener assigned here by a caller is closed by the next Start.
      /// </summary>
      public HttpListener? Server { get; set; } = null;

      #region Events

      public delegate void StartedHandler(HttpServer server);
      public event StartedHandler? Started;

      internal void OnStarted(HttpServer server)
      {
         Started?.Invoke(server);
      }

      public delegate void StoppedHandler(HttpServer server);
      public event StoppedHandler? Stopped;
      internal void OnStopped(HttpServer server)
      {
         Stopped?.Invoke(server);
      }

      public delegate void AcceptedHandler(HttpServer server, HttpListenerContext context);
      public event AcceptedHandler? Accepted;

      internal void OnAccepted(HttpServer server, HttpListenerContext context)
      {
         Accepted?.Invoke(server, context);
      }

      /// <summary>
      /// Raised for every dispatched request before the per-method event, with the body text, which
      /// is empty when the request has none.
      /// </summary>
      public delegate void MethodHandler(HttpServer server, HttpListenerContext context, string? data);
      public event MethodHandler? Method;

      internal void OnMethod(HttpServer server, HttpListenerContext context, string? data)
      {
         Method?.Invoke(server, context, data);
      }

      public delegate void OptionsHandler(HttpServer server, HttpListenerContext context, string? data);
      public event OptionsHandler? Options;

      internal void OnOptions(HttpServer server, HttpListenerContext context, string? data)
      {
         Options?.Invoke(server, context, data);
      }

      public delegate void GetHandler(HttpServer server, HttpListenerContext context, string? data);
      public event GetHandler? Get;

      internal void OnGet(HttpServer server, HttpListenerContext context, string? data)
      {
         Get?.Invoke(server, context, data);
      }

      public delegate void HeadHandler(HttpServer server, HttpListenerContext context, string? data);
      public event HeadHandler? Head;

      internal void OnHead(HttpServer server, HttpListenerContext context, string? data)
      {
         Head?.Invoke(server, context, data);
      }

      public delegate void PostHandler(HttpServer server, HttpListenerContext context, string? data);
      public event PostHandler? Post;

      internal void OnPost(HttpServer server, HttpListenerContext context, string? data)
      {
         Post?.Invoke(server, context, data);
      }

      public delegate void PutHandler(HttpServer server, HttpListenerContext context, string? data);
      public event PutHandler? Put;

      internal void OnPut(HttpServer server, HttpListenerContext context, string? data)
      {
         Put?.Invoke(server, context, data);
      }

      public delegate void PatchHandler(HttpServer server, HttpListenerContext context, string? data);
      public event PatchHandler? Patch;

      internal void OnPatch(HttpServer server, HttpListenerContext context, string? data)
      {
         Patch?.Invoke(server, context, data);
      }

      public delegate void DeleteHandler(HttpServer server, HttpListenerContext context, string? data);
      public event DeleteHandler? Delete;

      internal void OnDelete(HttpServer server, HttpListenerContext context, string? data)
      {
         Delete?.Invoke(server, context, data);
      }

      #endregion

      #region Public methods

      /// <summary>
      /// Does nothing when already running. Otherwise closes any previous listener, builds a new
      /// anonymous-auth listener from Prefixes and starts it; if starting fails, for example
      /// because a prefix is already in use, the new listener is closed and the exception is
      /// rethrown with IsRunning still false and Started not raised.
      /// </summary>
      public void Start()
      {
         if (IsRunning)
         {
            return;
         }

         Server?.Close();

         Server = new HttpListener
         {
            AuthenticationSchemes = AuthenticationSchemes.Anonymous,
         };

         foreach (var prefix in Prefixes)
         {
            Server.Prefixes.Add(prefix);
         }

         try
         {
            Server.Start();
            IsRunning = true;
            OnStarted(this);
         }
         catch
         {
            Server.Close();
            throw;
         }
      }

      /// <summary>
      /// Start is synchronous, so this returns an already completed task.
      /// </summary>
      public Task StartAsync()
      {
         Start();
         return Task.CompletedTask;
      }

      /// <summary>
      /// Returns without starting a loop when Start left the server stopped or another loop already
      /// holds the flag. The background thread does not keep the process alive; if it cannot be
      /// started, the flag is released before rethrowing.
      /// </summary>
      public void StartAndAccept()
      {
         Start();

         if (!IsRunning || !TryBeginAcceptLoop())
         {
            return;
         }

         try
         {
            var acceptThread = new Thread(AcceptLoop)
            {
               IsBackground = true
            };
            acceptThread.Start();
         }
         catch
         {
            EndAcceptLoop();
            throw;
         }
      }

      /// <summary>
      /// The loop task is discarded, so this returns once the first accept is pending and the
      /// caller cannot observe when the loop ends.
      /// </summary>
      public async Task StartAndAcceptAsync()
      {
         await StartAsync().ConfigureAwait(false);

         if (!IsRunning || !TryBeginAcceptLoop())
         {
            return;
         }

         _ = AcceptLoopAsync();
      }

      /// <summary>
      /// Clears IsRunning before stopping the listener, so a loop woken by the failing accept sees
      /// false and exits instead of retrying. Stopped is raised only when the server was running
      /// before this call, so repeated Stop calls raise it once.
      /// </summary>
      public void Stop()
      {
         var wasRunning = IsRunning;
         IsRunning = false;

         try
         {
            Server?.Stop();
            Server?.Close();
         }
         catch
         {
            // Intentionally best-effort when shutting down.
         }

         if (wasRunning)
         {
            OnStopped(this);
         }
      }

      public Task StopAsync()
      {
         Stop();
         return Task.CompletedTask;
      }

      /// <summary>
      /// Blocks the calling thread for the life of the loop; if the server is not running the loop
      /// ends at once and releases the flag.
      /// </summary>
      public void Accept()
      {
         if (!TryBeginAcceptLoop())
         {
            return;
         }

         AcceptLoop();
      }

      /// <summary>
      /// Returns a task that completes when the loop ends, or a completed task when another loop is
      /// already active.
      /// </summary>
      public Task AcceptAsync()
      {
         if (!TryBeginAcceptLoop())
         {
            return Task.CompletedTask;
         }

         return AcceptLoopAsync();
      }

      /// <summary>
      /// Each accepted context goes to the thread pool so a slow handler does not hold up the next
      /// accept. Accept failures are ignored and retried while running and end the loop after Stop;
      /// the finally releases the loop flag however the loop exits.
      /// </summary>
      private void AcceptLoop()
      {
         try
         {
            while (IsRunning)
            {
               try
               {
                  var context = Server!.GetContext();

                  ThreadPool.QueueUserWorkItem(_ =>
                  {
                     ProcessContext(context);
                  });
               }
               catch
               {
                  if (!IsRunning)
                  {
                     break;
                  }
               }
            }
         }
         finally
         {
            EndAcceptLoop();
         }
      }

      private async Task AcceptLoopAsync()
      {
         try
         {
            while (IsRunning)
            {
               try
               {
                  var context = await Server!.GetContextAsync().ConfigureAwait(false);
                  // Not awaited, so processing runs alongside the next accept and its exceptions
                  // stay inside ProcessContextAsync.
                  _ = ProcessContextAsync(context);
               }
               catch
               {
                  if (!IsRunning)
                  {
                     break;
                  }
               }
            }
         }
         finally
         {
            EndAcceptLoop();
         }
      }

      /// <summary>
      /// The body is read before ConfigureResponse sets defaults, and handlers run after it so they
      /// can override them. A handler exception sets status 500 when headers are not yet sent; the
      /// response is then closed in every case, so handlers cannot write to it after they return.
      /// </summary>
      private void ProcessContext(HttpListenerContext context)
      {
         try
         {
            OnAccepted(this, context);
            var requestContent = ReadRequestContent(context.Request);
            ConfigureResponse(context.Response);
            DispatchRequest(context, requestContent);
         }
         catch
         {
            try
            {
               context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
            }
            catch
            {
               // Headers can already be sent or the response closed by the handler or the client.
            }
         }
         finally
         {
            try
            {
               context.Response.Close();
            }
            catch
            {
               // Response can already be disposed by the client.
            }
         }
      }

      /// <summary>
      /// Same steps and error handling as ProcessContext, with the body read asynchronously.
      /// </summary>
      private async Task ProcessContextAsync(HttpListenerContext context)
      {
         try
         {
            OnAccepted(this, context);
            var requestContent = await ReadRequestContentAsync(context.Request).ConfigureAwait(false);
            ConfigureResponse(context.Response);
            DispatchRequest(context, requestContent);
         }
         catch
         {
            try
            {
               context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
            }
            catch
            {
               // Headers can already be sent or the response closed by the handler or the client.
            }
         }
         finally
         {
            try
            {
               context.Response.Close();
            }
            catch
            {
               // Response can already be disposed by the client.
            }
         }
      }

      /// <summary>
      /// Returns an empty string for requests without a body, so handlers never receive null from
      /// here. Falls back to UTF-8 when the request gives no encoding and leaves the input stream
      /// open.
      /// </summary>
      private static string ReadRequestContent(HttpListenerRequest request)
      {
         if (!request.HasEntityBody)
         {
            return string.Empty;
         }

         var encoding = request.ContentEncoding ?? System.Text.Encoding.UTF8;
         // Byte-order-mark detection is off, so the chosen encoding is used as-is.
         using var reader = new StreamReader(request.InputStream, encoding, detectEncodingFromByteOrderMarks: false, leaveOpen: true);
         return reader.ReadToEnd();
      }

      private static async Task<string> ReadRequestContentAsync(HttpListenerRequest request)
      {
         if (!request.HasEntityBody)
         {
            return string.Empty;
         }

         var encoding = request.ContentEncoding ?? System.Text.Encoding.UTF8;
         using var reader = new StreamReader(request.InputStream, encoding, detectEncodingFromByteOrderMarks: false, leaveOpen: true);
         return await reader.ReadToEndAsync().ConfigureAwait(false);
      }

      /// <summary>
      /// Every response starts as 200 with UTF-8 plain text and CORS headers allowing any origin;
      /// handlers may change any of these.
      /// </summary>
      private static void ConfigureResponse(HttpListenerResponse response)
      {
         response.ContentEncoding = System.Text.Encoding.UTF8;
         response.ContentType = "text/plain; charset=UTF-8";
         response.Headers["Access-Control-Allow-Origin"] = "*";
         response.Headers["Access-Control-Allow-Credentials"] = "true";
         response.StatusCode = (int)HttpStatusCode.OK;
      }

      private void DispatchRequest(HttpListenerContext context, string requestContent)
      {
         OnMethod(this, context, requestContent);

         // Uppercased so matching ignores case, e.g. "get" raises Get.
         var method = context.Request.HttpMethod.ToUpperInvariant();
         // Preflight responses list the allowed headers and methods and let the client cache them
         // for 86400 seconds, one day, before Options handlers run.
         if (method == "OPTIONS")
         {
            context.Response.Headers["Access-Control-Allow-Headers"] = "Authorization,Content-Type,Accept,Origin,User-Agent,DNT,Cache-Control,X-Mx-ReqToken,X-Requested-With";
            context.Response.Headers["Access-Control-Allow-Methods"] = "OPTIONS,GET,HEAD,POST,PUT,PATCH,DELETE";
            context.Response.Headers["Access-Control-Max-Age"] = "86400";
            OnOptions(this, context, requestContent);
            return;
         }

         if (method == "GET")
         {
            OnGet(this, context, requestContent);
            return;
         }

         if (method == "HEAD")
         {
            OnHead(this, context, requestContent);
            return;
         }

         if (method == "POST")
         {
            OnPost(this, context, requestContent);
            return;
         }

         if (method == "PUT")
         {
            OnPut(this, context, requestContent);
            return;
         }

         if (method == "PATCH")
         {
            OnPatch(this, context, requestContent);
            return;
         }

         // Methods not matched above raise only Method, and the response keeps its default 200.
         if (method == "DELETE")
         {
            OnDelete(this, context, requestContent);
         }
      }

      #endregion

      #region IDisposable Support

      public void Dispose()
      {
         Dispose(true);
         GC.SuppressFinalize(this);
      }

      /// <summary>
      /// Only managed cleanup; disposing stops and closes the listener and raises Stopped if it was
      /// running.
      /// </summary>
      protected virtual void Dispose(bool disposing)
      {
         if (disposing)
         {
            // Stop the listener when disposing
            Stop();
         }
      }

      /// <summary>
      /// Atomically swaps 0 for 1 and returns true only for the caller that made the swap, so a
      /// second concurrent Accept returns without starting a loop.
      /// </summary>
      private bool TryBeginAcceptLoop()
      {
         return Interlocked.CompareExchange(ref _acceptLoopState, 1, 0) == 0;
      }

      /// <summary>
      /// Volatile write so a later TryBeginAcceptLoop on another thread sees the released flag.
      /// </summary>
      private void EndAcceptLoop()
      {
         Volatile.Write(ref _acceptLoopState, 0);
      }

      #endregion
   }

}
