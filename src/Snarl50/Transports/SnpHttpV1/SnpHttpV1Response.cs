using Newtonsoft.Json;
using Snarl50;
using SnarlSupport;
using System;

namespace Snarl50.Transports.SnpHttpV1 {
    public class SnpHttpV1Response {
        public SnpHttpV1MetaData Meta = null;
        public object Content = null;

        public SnpHttpV1Response() { }

        // convert a code to a response...
        public SnpHttpV1Response(SnarlStatusCodes code, object content) {
            this.Meta = new SnpHttpV1MetaData();
            // Negative status codes are sent as their magnitude, so the sign survives only in
            // Text, which holds the enum name.
            this.Meta.Code = Math.Abs((int)code);
            this.Meta.Text = code.ToString();
            this.Content = content;
        }

        // part of the SnarlResult shared object. convert a result into a response and basically set it and forget it...
        public SnpHttpV1Response(SnarlResult result, object content) {
            this.Meta = new SnpHttpV1MetaData();
            this.Meta.Message = result.Message;
            // Same code mapping as the code-only constructor, plus the result's message.
            this.Meta.Code = Math.Abs((int)result.StatusCode);
            this.Meta.Text = result.StatusCode.ToString();
            this.Content = content;
        }

        // convert a response to an indented JSON string...
        public override string ToString() {
            // Public fields are serialized, so the parameterless constructor yields null Meta and
            // Content.
            return JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        }

    }

    public class SnpHttpV1MetaData {
        public int Code;
        public string Text;
        public string Message;
        /// <summary>
        /// Set to the local machine name when each instance is created, so every response reports
        /// its host.
        /// </summary>
        public string Host = Environment.MachineName;
    }

    public class SnpHttpV1ValueObject {
        public int Value;

        public SnpHttpV1ValueObject(int value) {
            this.Value = value;
        }
    }

}
