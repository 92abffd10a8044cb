/*
 * Holds two small result carriers. CallbackContent captures a status code plus a notification's
 * 'data-' and 'x-' request entries for use in callbacks. Result pairs a command name with a status
 * and turns positive status values into Success plus an integer payload.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using Newtonsoft.Json;

using Snarl50.Objects;

using SnarlSupport;

namespace Snarl50
{
    public class CallbackContent
    {
        Notification _notification;
        SnarlStatusCodes _statusCode = SnarlStatusCodes.Failed;

        Dictionary<string, string> _data;
        Dictionary<string, string> _xData;
        
        public CallbackContent(SnarlStatusCodes statusCode)
            : this(statusCode, null)
        {
        }

        /// <summary>
        /// The notification's raw request entries are scanned twice, once per prefix;
        /// Dictionary.Add throws if a key with either prefix appears twice in the request.
        /// </summary>
        public CallbackContent(SnarlStatusCodes statusCode, Notification notification)
        {
            _notification = notification;
            _statusCode = statusCode;

            _data = new Dictionary<string, string>();
            _xData = new Dictionary<string, string>();

            // With no notification, both dictionaries stay empty.
            if (notification != null)
            {
                foreach (Entry entry in _notification.Request.ContentUseWithCare)
                {
                    if (entry.Key.StartsWith("data-")) _data.Add(entry.Key, entry.Value);
                }

                foreach (Entry entry in _notification.Request.ContentUseWithCare)
                {
                    if (entry.Key.StartsWith("x-")) _xData.Add(entry.Key, entry.Value);
                }
            }
        }

        public SnarlStatusCodes StatusCode
        {
            get { return _statusCode; }
        }

        /// <summary>
        /// UID and Token read through the notification, so they require the two-argument
        /// constructor with a non-null notification.
        /// </summary>
        public string UID { get { return _notification.Uid; } }

        public Dictionary<string, string> Data { get { return _data; } }
        public Dictionary<string, string> XData { get { return _xData; } }

        public int Token { get { return _notification.Token; } }
    }

    /// <summary>
    /// This class allows SnarlOSD to return more items than
    /// SnarlStatusCodes are native to it. Currently Required
    /// for exsiting idle transports
    /// </summary>
    public class Result
    {
        public Result(string command, SnarlStatusCodes result)
            : this(command, result, null)
        {
        }

        public Result(string command, SnarlStatusCodes result, NotificationInfo info)
        {
            _command = command;

            // Positive values are treated as data, not errors: a result of 5 becomes StatusCode
            // Success with Data 5, while zero or negative values are kept as the status and Data
            // stays 0.
            if (result > 0)
            {
                _result = SnarlStatusCodes.Success;
                _data = (int)result;
            }
            else
            {
                _result = result;
            }
        }

        /// <summary>
        /// NotInitialised is only the field default; every constructor path overwrites it.
        /// </summary>
        SnarlStatusCodes _result = SnarlStatusCodes.NotInitialised;
        string _command = "";
        int _data;

        public string Command { get { return _command; } }

        public SnarlStatusCodes StatusCode { get { return _result; } }
        public int Data { get { return _data; } }
    }
}
