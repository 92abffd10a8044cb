/*
 * Serves the two legacy SNP/HTTP APIs over GET: each handler rejects other methods and
 * multi-segment paths, returns a welcome text for an empty path, and otherwise passes the whole
 * request URI to SnarlGlobals.DoRequest as a Request. The v1 handler maps the result status to an
 * HTTP status and formats an SnpHttpV1Response, while the v0 handler answers HTTP 200 with a plain
 * "SNP/version/code/text" line built from the legacy integer result.
 */
using System;
using System.Web;
using System.Net.Sockets;
using System.Diagnostics;
using System.Text;

using SnarlSupport;
using syvodex.libSnarl;
using syvodex.HttpServer;
using System.Net;
using Snarl50.Transports.SnpHttpV1;

namespace Snarl50.OxideWeb
{
	class V1ApiHandler : OxideWebRequestHandler
	{
		public V1ApiHandler(OxideInstance instance, Transport us) : base(1, instance, us, null)
		{
		}

		/// <summary>
		/// Every reply from this handler, including errors, is built as an SnpHttpV1Response.
		/// </summary>
		public override HttpServerReply Handle(syvodex.HttpServer.HttpServerRequest request)
		{
			// only accepts GET requests
			if (request.Method != "GET")
				return new HttpServerReply(HttpStatusCode.BadRequest, createReply(SnarlStatusCodes.BadPacket, "Must use HTTP GET method"));

			if (request.Uri.Path.Count == 0)
			{
				// no command was specified, return help URL
				return new HttpServerReply(HttpStatusCode.OK,
					"Welcome to SNP/HTTP!\n\nYou can access the v1 API here, or the more advanced V2 API by using the 'v2/' prefix.\n\nFind out more about v1 here: http://docs.example/content/developers/snp/snphttp/\n\nFind out more about the v2 API (Oxide) here: https://docs.example/wiki/Oxide-Developer-Guide");
			}

			// Only a single path segment, the command, is accepted; its arguments travel in the
			// query string.
			if (request.Uri.Path.Count > 1)
				return new HttpServerReply(HttpStatusCode.BadRequest, createReply(SnarlStatusCodes.BadPacket, "Invalid path specified: use '/v1/command?arguments'"));

			// The request carries the current process id, the owning transport, the caller's
			// endpoint and version 1.
			Request r = new Request(request.Uri.ToString(), Process.GetCurrentProcess().Id, Transport, null, request.EndPoint, 1);
			SnarlResult result = SnarlGlobals.DoRequest(r);
			// The HTTP status is derived from the Snarl status, so a failure shows both as an HTTP
			// error and in the body.
			return new HttpServerReply(SnarlGlobals.StatusCodeToHttpStatus(result.StatusCode), createReply(result));
		}

		private string createReply(SnarlStatusCodes code, string hint)
		{
			return createReply(new SnarlResult(code, hint));
		}

		/// <summary>
		/// A token value object is attached only on success; a failure carries just its status and
		/// hint.
		/// </summary>
		private string createReply(SnarlResult result)
		{
			SnpHttpV1ValueObject quasiResponse = null;
			if (result.Success)
				quasiResponse = new SnpHttpV1ValueObject(result.Token);
			return (new SnpHttpV1Response(result, quasiResponse)).ToString();
		}
	}

	class V0ApiHandler : OxideWebRequestHandler
	{
		public V0ApiHandler(OxideInstance instance, Transport us) : base(0, instance, us, null)
		{
		}

		public override HttpServerReply Handle(syvodex.HttpServer.HttpServerRequest request)
		{
			if (request.Method != "GET")
				return new HttpServerReply(HttpStatusCode.BadRequest, createV0Reply(SnarlStatusCodes.BadPacket));

			if (request.Uri.Path.Count == 0)
			{
				// no command was specified, return help URL
				return new HttpServerReply(HttpStatusCode.OK, "Welcome to SNP/HTTP!\n\nYou can access the classic API here, or the more advanced V1 and V2 APIs by using the 'v1/' and 'v2/' prefixes respectively.\n\nFind out more about SNP/HTTP here: http://docs.example/content/developers/snp/snphttp/");
			}

			if (request.Uri.Path.Count > 1)
				return new HttpServerReply(HttpStatusCode.BadRequest, createV0Reply(SnarlStatusCodes.BadPacket));

			// Unlike v1, no remote endpoint is passed and the version argument is 0.
			Request r = new Request(request.Uri.ToString(), Process.GetCurrentProcess().Id, Transport, null, null, 0);
			// Only the legacy integer result is used; the v0 reply is always HTTP 200, with any
			// failure shown in the text.
			int legacyResult = SnarlGlobals.DoRequest(r).LegacyResult;
			return new HttpServerReply(HttpStatusCode.OK, createV0Reply(legacyResult));
		}

		private string createV0Reply(SnarlStatusCodes code)
		{
			return createV0Reply((int)code);
		}

		/// <summary>
		/// Zero gives "0/OK", a positive result is appended after "0/OK/", and a negative one
		/// becomes its absolute value plus the status name, so -5 yields "5/" followed by the name
		/// of status -5.
		/// </summary>
		private string createV0Reply(int result)
		{
			StringBuilder retVal = new StringBuilder();

			retVal.AppendFormat("SNP/{0}/", SnarlGlobals.Version.SnpHttpVersion);
			if (result == 0)
				retVal.Append("0/OK");
			else
				if (result > 0)
					retVal.AppendFormat("0/OK/{0}", result.ToString());
				else
					retVal.AppendFormat("{0}/{1}", Math.Abs(result).ToString(), General.StatusName((SnarlStatusCodes)result));

			return retVal.ToString();
		}
	}
}
