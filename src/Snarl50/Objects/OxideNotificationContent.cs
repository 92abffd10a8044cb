/*
 * Builds and merges the content of a notification: title, text, icons, callbacks, timing and
 * free-form data and headers. UpdateFrom(Request) reads raw request entries,
 * UpdateFrom(OxideNotificationContent) overlays another content object field by field, and Rebuild
 * makes sure the nested objects exist after loading. Icon and callback text are gathered first and
 * handed to the nested Icons and Callbacks objects at the end, and those objects then read the
 * request too.
 */
using System;
using System.Linq;
using SnarlShared;
using Newtonsoft.Json;
using System.Windows;
using Snarl50;

namespace Snarl50.Objects
{
    /// <summary>
    /// Holds the main content for a notification
    /// </summary>
    public class OxideNotificationContent : OxideContent
    {
        public OxideNotificationContent() { }
        public OxideNotificationContent(Request request)
        {
            UpdateFrom(request);
        }

        public void UpdateFrom(Request request)
        {

            string icon = "";
            string callbacks = "";

            // Keys starting with "data-" or "x-" are stored with the prefix removed. For example,
            // "data-user" = "bob" becomes Data["user"] = "bob", and "x-trace" goes into
            // Headers["trace"].
            foreach (Entry entry in request.ContentUseWithCare)
            {
                if (entry.Key.StartsWith("data-"))
                {
                    Data[entry.Key.Substring(5)] = entry.Value;
                }
                else if (entry.Key.StartsWith("x-"))
                {
                    Headers[entry.Key.Substring(2)] = entry.Value;
                }
                else
                {
                    switch (entry.Key)
                    {
                        case "title":
                            // For V5 Win32 requests a "{*}" placeholder is filled with the current
                            // title. If Title is "Build" and request.Title is "{*} finished", the
                            // result is "Build finished". Text below works the same way.
                            if (request.IsWin32V5 && entry.Value.Contains("{*}"))
                            {
                                Title = request.Title.Replace("{*}", this.Title);
                            }
                            else
                            {
                                Title = entry.Value;
                            }
                            break;
                        case "text":
                            if (request.IsWin32V5 && entry.Value.Contains("{*}"))
                            {
                                Text = request.Text.Replace("{*}", this.Text);
                            }
                            else
                            {
                                Text = entry.Value;
                            }
                            break;

                        case "icon":
                            icon = entry.Value;
                            break;
                        case "callback":
                        case "ack":
                            // "callback" and "ack" share one slot, so whichever comes later in the
                            // request wins.
                            callbacks = entry.Value;
                            break;
                        case "callback-label":
                            CallbackButtonLabel = entry.Value;
                            break;
                        case "replace-uid":
                            UidToReplace = entry.Value;
                            break;
                        case "timeout":
                        case "duration":
                            // Only a value that parses to 0 makes the notification sticky. Any
                            // other number, or text that is not a number (read as -1), sets Sticky
                            // to false.
                            Sticky = (Melon.Goodies.StringToNumber(entry.Value, -1) == 0);
                            break;
                        case "priority":
                            Priority = Melon.Goodies.StringToNumber(entry.Value, 0);
                            break;
                        case "sound":
                            Sound = entry.Value;
                            break;
                        case "due":
                        case "scheduled":
                            DateTime scheduledTime;
                            // A date that does not parse leaves ScheduledFor unchanged.
                            if (DateTime.TryParse(entry.Value, out scheduledTime))
                            {
                                ScheduledFor = scheduledTime;
                            }
                            break;
                        case "reply-port":
                            int port = Melon.Goodies.StringToNumber(entry.Value, 0);
                            // Ports outside 0–65535 become 0. For example, 70000 gives 0.
                            if (port < 0 || port > 65535) port = 0;
                            ReplyPort = port;
                            break;
                    }


                }
            }

            // The nested objects may be null after deserialisation, so they are recreated before
            // the collected values are applied.
            if (Icons == null) { Icons = new OxideIconContent(); }
            Icons.UpdateFrom(icon);
            Icons.UpdateFrom(request);

            if (Callbacks == null) { Callbacks = new OxideCallbacks(); }
            Callbacks.UpdateFrom(callbacks);
            Callbacks.UpdateFrom(request);
        }


        /// <summary>
        /// Restores the derived state: icons are rebuilt from the Icon string, callbacks are
        /// rebuilt, and Data and Headers are made non-null.
        /// </summary>
        public void Rebuild()
        {
            if (Icons == null) { Icons = new OxideIconContent(); }
            Icons.UpdateFrom(this.Icon);
            Icons.Rebuild();

            if (Callbacks == null) { Callbacks = new OxideCallbacks(); }
            Callbacks.Rebuild();

            if (Data == null) { Data = new NamedList(); }
            if (Headers == null) { Headers = new NamedList(); }

        }

        /// <summary>
        /// Overlays another content object. Only its non-null fields replace the current ones, so a
        /// partial update keeps earlier values. A null argument changes nothing.
        /// </summary>
        public void UpdateFrom(OxideNotificationContent content)
        {
            if (content == null) return;

            string icon = "";

            if (content.Icon != null) { icon = content.Icon; }
            if (content.Title != null) { Title = content.Title; }
            if (content.Text != null) { Text = content.Text; }
            if (content.UidToReplace != null) { UidToReplace = content.UidToReplace; }
            if (content.Sticky != null) { Sticky = content.Sticky; }
            if (content.Priority != null) { Priority = content.Priority; }
            if (content.Sound != null) { Sound = content.Sound; }

            if (Callbacks == null) { Callbacks = new OxideCallbacks(); }
            if (Icons == null) { Icons = new OxideIconContent(); }
            if (Data == null) { Data = new NamedList(); }
            if (Headers == null) { Headers = new NamedList(); }


            Icons.UpdateFrom(icon);
            Icons.UpdateFrom(content.Icons);

            Callbacks.UpdateFrom(content.Callbacks);

            Data.UpdateFrom(content.Data);
            Headers.UpdateFrom(content.Headers);






        }



        public string Title;
        public string Text;

        public string Icon;
        public OxideIconContent Icons = new OxideIconContent();

        public OxideCallbacks Callbacks = new OxideCallbacks();

        /// <summary>
        /// Sticky and Priority are nullable so that "not given" stays distinct from false or 0 when
        /// content is merged.
        /// </summary>
        public bool? Sticky = null;
        public int? Priority = null;
        public string Sound;

        public string CallbackButtonLabel;

        public string UidToReplace;
        public int? ReplyPort = null;

        public DateTime? ScheduledFor = null;

        public NamedList Data = new NamedList();
        public NamedList Headers = new NamedList();




    }
}
