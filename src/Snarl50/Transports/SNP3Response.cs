/*
 * Builds an SNP/3.0 text reply from a MessageContent. It is a header line ending in CALLBACK,
 * FAILED or OK, then "key: value" body lines, then shared sender and platform lines, then END. The
 * constructor does all the work, and ToString joins the header and the body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Snarl50.Transports {
    class SNP3Response {
        private StringBuilder _hdr = new StringBuilder();
        private StringBuilder _bdy = new StringBuilder();

        public SNP3Response(MessageContent content) {
            _hdr.Append("SNP/3.0 ");

            // The callback range is negative, so it must be tested before the general failure
            // branch. For example, -302 gives CALLBACK with event-code 302, while -5 gives FAILED
            // with error-code 5.
            if (_isNotifyStatus(content.StatusCode)) {
                _hdr.Append("CALLBACK");
                _bdy.Append("event-code: " + Math.Abs((int) content.StatusCode) + "\r\n");
                _bdy.Append("event-name: " + SnarlSupport.General.StatusName(content.StatusCode) + "\r\n");

                // Data entries come first, then the X-headers. A key that appears in both is
                // written twice.
                if (content.HasNotificationInfo) {
                    // include uid as it's not included in the XHeaders
                    if (content.NotificationInfo.Uid != "") _bdy.Append("uid: " + content.NotificationInfo.Uid + "\r\n");

                    foreach (KeyValuePair<string, string> item in content.NotificationInfo.Data) {
                        _bdy.AppendFormat("{0}: {1}\r\n", item.Key, item.Value);
                    }

                    foreach (KeyValuePair<string, string> item in content.NotificationInfo.XHeaders) {
                        _bdy.AppendFormat("{0}: {1}\r\n", item.Key, item.Value);
                    }
                }

            } else if (content.StatusCode < 0) {
                _hdr.Append("FAILED");
                _bdy.Append("error-code: " + Math.Abs((int) content.StatusCode) + "\r\n");
                _bdy.Append("error-name: " + SnarlSupport.General.StatusName(content.StatusCode) + "\r\n");

            } else {
                _hdr.Append("OK");

                int count = 0;
                // One numbered line per result, for example "#1: <command> 0 <name>". The data
                // value is appended only when it is positive.
                foreach (Result result in content.Results) {
                    count++;
                    _bdy.AppendFormat("#{0}: {1} {2} {3}", count, result.Command, Math.Abs((int) result.StatusCode),
                        SnarlSupport.General.StatusName(result.StatusCode));
                    if (result.Data > 0) _bdy.AppendFormat(" {0}", result.Data);
                    _bdy.Append("\r\n");
                }
            }

            _bdy.Append("sender: " + Environment.MachineName + "\r\n");
            // "r" gives the RFC 1123 form of the UTC time, and time-local repeats the time in
            // local form.
            _bdy.Append("timestamp: " + DateTime.Now.ToUniversalTime().ToString("r") + "\r\n");
            _bdy.Append("time-local: " + string.Format("{0:ddd, d MMM yyy HH:mm:ss}", DateTime.Now) + "\r\n");
            _bdy.Append("platform: Windows\r\n");
            OperatingSystem os = System.Environment.OSVersion;
            _bdy.Append("platform-version: " + os.Version.Major + "." + os.Version.Minor + "." + os.Version.Build + "\r\n");
            _bdy.Append("agent: Snarl " + SnarlGlobals.Version.SystemVersion + "." + SnarlGlobals.Version.SystemRevision + "\r\n");
            _bdy.Append("agent-version: " + SnarlGlobals.Version.SystemVersion + "\r\n");

            // The line end is added after the status word, so the header is always one line and
            // comes before the body.
            _hdr.Append("\r\n");
            _bdy.Append("END\r\n");
        }

        public override string ToString() {
            return  _hdr.ToString() + _bdy.ToString();
        }

        private bool _isNotifyStatus(SnarlSupport.SnarlStatusCodes statusCode) {
            // Inclusive on both ends: -300 through -319, twenty codes in all.
            return ((int)statusCode <= -300 && (int)statusCode >= -319);
        }

    }
}
