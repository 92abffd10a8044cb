/*
 * Accepts HTTP requests on a listener bound to the caller's URL prefixes and hands each request to
 * a caller-supplied action on a thread-pool thread. Start checks its inputs, creates and starts
 * the listener, then queues one pool work item that loops, blocking on GetContext while the
 * listener is listening. Each accepted context is queued as its own work item, which runs the
 * responder and then closes the response output stream. Stop halts and closes the listener, after
 * which the accept loop exits. Start refuses while a listener exists, so Stop must come before a
 * restart.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace Snarl50
{
	/// <summary>
	/// WebServer that uses the HttpListener class
	/// This web server use a queue and a thread pool in order to ensure that calls are not discarded during heavy loads
	/// </summary>
	public class AsyncWebServer
	{

		/// <summary>
		/// Set true only after HttpListener.Start has succeeded.
		/// </summary>
		public bool Running = false;
		
        private HttpListener _listener;
        private Action<HttpListenerContext> _responderMethod;
 
        public AsyncWebServer()
        {
            
        }
 
        /// <summary>
        /// Returns false if HttpListener is unsupported, an argument is null, a listener already
        /// exists, or starting throws. On a throw the listener is closed and the field cleared, so
        /// a later Start can try again.
        /// </summary>
        public bool Start(Action<HttpListenerContext> method, List<string> prefixes)
        {
            if( !HttpListener.IsSupported )
            {
                return false;
            }

            if (method == null || prefixes == null)
            {
                return false;
            }

            if (_listener != null)
            {
                return false;
            }

            _responderMethod = method;
            _listener = new HttpListener();   
            foreach (string s in prefixes)
            {
                _listener.Prefixes.Add(s);
            }
 
		    // Start the HttpListener
            // Trap an UnauthorizedAccessException
		    try
		    {
		        _listener.Start();

		        Running = true;
		        run();
		    }
		    catch (UnauthorizedAccessException)
            {
                _listener.Close();
                _listener = null;
                return false;
		    }
		    catch (Exception)
		    {
		        _listener.Close();
		        _listener = null;
		        return false;
		    }

		    return true;
        }
 
        private void run()
        {
            // The accept loop runs on its own pool thread so Start returns without blocking.
            ThreadPool.QueueUserWorkItem((o) =>
            {
                try
                {
                    while (_listener.IsListening)
                    {
                        HttpListenerContext accepted;
                        try
                        {
                            accepted = _listener.GetContext();
                        }
                        catch (HttpListenerException)
                        {
                            // A failed accept ends nothing: the next one is awaited while the listener listens
                            continue;
                        }

                        // Each request gets its own work item, so a slow responder does not hold
                        // up accepting the next request.
                        ThreadPool.QueueUserWorkItem((c) =>
                        {
                            var context = c as HttpListenerContext;
                            try
                            {
                                _responderMethod(context);
                            }
                            catch (Exception)
                            {
								// Eat it
							}
                            finally
                            {
                                // Closing the output stream finishes the response even when the
                                // responder threw or left the stream open.
                                if (context != null)
                                    context.Response.OutputStream.Close();
                            }
                        }, accepted);
                    }
                }
                catch (Exception)
                {
					// Eat it
				}
            });
        }

        public void Stop()
        {
            if (_listener == null)
            {
                return;
            }

            try
            {
                _listener.Stop();
                _listener.Close();
                // Clearing the field lets a later Start create a fresh listener.
                _listener = null;
            }
            catch (Exception)
            {
			    // Eat it
		    }
        }
	}

}
