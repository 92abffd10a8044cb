/*
 * Builds HTTP replies for the web API. Every helper passes through General, which maps a Snarl
 * status code to an HTTP status and serialises the status, message and optional data into the
 * reply body. Callers therefore choose only the code, message and payload.
 */
using System;
using syvodex.HttpServer;
using syvodex.Oxide;
using SnarlSupport;

namespace Snarl50.OxideWeb {

    internal static class Response {

        /// <summary>
        /// The HTTP status is derived from the same Snarl status code that goes into the body, so
        /// the status line and body agree.
        /// </summary>
        public static HttpServerReply General(SnarlStatusCodes statusCode,string message,object data) {
            return new HttpServerReply(SnarlGlobals.StatusCodeToHttpStatus(statusCode),new RootObject(statusCode,message,data).ToString(),"");
        }

        public static HttpServerReply Success() {
            return General(SnarlStatusCodes.Success,"",null);
        }

        public static HttpServerReply Success(object data) {
            return General(SnarlStatusCodes.Success,"",data);
        }

        public static HttpServerReply Success(string message,object data) {
            return General(SnarlStatusCodes.Success,message,data);
        }

        public static HttpServerReply Created(object data) {
            return General(SnarlStatusCodes.Created,"",data);
        }

        /// <summary>
        /// A null or empty message is replaced by a generic invalid-content text. The code is
        /// InvalidArg, the same one ContentTypeWrong uses.
        /// </summary>
        public static HttpServerReply BadJson(string message = "") {
            if (string.IsNullOrEmpty(message)) message = "Invalid content provided in request body";
            return General(SnarlStatusCodes.InvalidArg,message,null);
        }

        public static HttpServerReply ArgMissing(string message) {
            return General(SnarlStatusCodes.ArgMissing,message,null);
        }

        public static HttpServerReply BadRequest(string message) {
            return General(SnarlStatusCodes.BadPacket,message,null);
        }

        public static HttpServerReply ContentTypeWrong() {
            return General(SnarlStatusCodes.InvalidArg,"Content-Type must be 'application/json' for POST requests",null);
        }

        public static HttpServerReply MethodNotAllowed() {
            return General(SnarlStatusCodes.RequestTypeConflict,"Method not supported by this endpoint",null);
        }

        public static HttpServerReply NotFound(string message = "") {
            return General(SnarlStatusCodes.ERROR_NOT_FOUND,message,null);
        }

        /// <summary>
        /// Passes the result's own status code and message through unchanged, with no data unless
        /// the overload that takes data is used.
        /// </summary>
        public static HttpServerReply FromSnarlResult(SnarlResult snarlResult) {
            return General(snarlResult.StatusCode,snarlResult.Message,null);
        }

        public static HttpServerReply FromSnarlResult(SnarlResult snarlResult,object data) {
            return General(snarlResult.StatusCode,snarlResult.Message,data);
        }
    }

}
