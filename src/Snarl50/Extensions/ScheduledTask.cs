/*
 * Holds one scheduled reminder whose settings live in an INI section, and turns its six-field
 * schedule string into a recurrence kind, a next due time and readable descriptions. The schedule
 * string holds minute, hour, day of month, month, day of week and year separated by spaces, with
 * "*" for an unset field, and every derived value is parsed again from it when needed. Whenever
 * the string is assigned, the recurrence kind is worked out first and the next due time second,
 * because the due-time calculation branches on that kind. IsDueNow is polled to detect the
 * matching minute and then moves the due time on. The gui methods build HTML edit forms and write
 * the posted values back into the schedule string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using Melon;

namespace Snarl50.Extensions
{
    /// <summary>
    /// Persisted values are read from and written to the INI section on each access; only the
    /// recurrence kind, the next due time and the icon-changed flag are kept in memory, and the
    /// first two are recomputed from the entry string.
    /// </summary>
    class ScheduledTask
    {
        /// <summary>
        /// The numeric order matters: guiEditPage compares the cast value against 0, 2, 3 and 4 to
        /// decide which dropdowns to show, and the type form posts these numbers, 0 for Hourly
        /// through 5 for OneOff.
        /// </summary>
        public enum ScheduledTaskRecurrence { Hourly, Daily, Weekly, Monthly, Yearly, OneOff }
        private INISection _config;
        private DateTime _nextDue;
        private ScheduledTaskRecurrence _recurrence;
        /// <summary>
        /// Set by the Icon setter to record whether its most recent assignment differed from the
        /// stored value.
        /// </summary>
        private bool _iconChanged = false;
        /// <summary>
        /// If the stored entry is invalid, both calculations return early, leaving the recurrence
        /// at the enum default of Hourly and the due time at DateTime's default.
        /// </summary>
        public ScheduledTask(INISection config)
        {
            _config = config;
            calcRecurrenceType();
            calcNextDue();
        }

        /// <summary>
        /// The INI section name serves as the task identifier that the edit forms carry in their
        /// hidden guid field and links.
        /// </summary>
        public string guid
        { get { return _config.Name; } }

        public DateTime NextDue
        { get { return _nextDue; } }

        public string Name
        {
            get { return _config.Read("name"); }
            set { _config.Write("name", value); }
        }
        public string Title
        {
            get { return _config.Read("title"); }
            set { _config.Write("title", value); }
        }
        public string Text
        {
            get { return _config.Read("text"); }
            set { _config.Write("text", value); }
        }
        public string Icon
        {
            get { return _config.Read("icon"); }
            set
            {
                // Compared with the stored value, so assigning the same icon again clears the flag
                // and skips the write.
                _iconChanged = (value != (_config.Read("icon")));
                if (_iconChanged) _config.Write("icon", value);
            }
        }

        /// <summary>
        /// Empty fields fall back to defaults here; SafeText falls back to the Description phrase
        /// passed through Capitalise, such as "daily, at 09:05" before capitalising.
        /// </summary>
        public string SafeTitle
        { get { return (Title != "") ? Melon.Formatting.Capitalise(Title) : "Scheduled Task"; } }
        public string SafeText
        { get { return (Text != "") ? Text : Melon.Formatting.Capitalise(Description); } }
        /// <summary>
        /// The "!" prefix marks a stock icon name, which guiIcon maps to a file under
        /// etc\icons\stock.
        /// </summary>
        public string SafeIcon
        { get { return (Icon != "") ? Icon : "!system-info"; } }
        public bool IconChanged
        { get { return _iconChanged; } }
        public ScheduledTaskRecurrence Recurrence
        { get { return _recurrence; } }

        public string EventName
        { get { return (Name != "") ? Name : Description; } }
        /// <summary>
        /// With no name, a Daily entry "5 9 * * * *" gives "It's " followed by Capitalise applied
        /// to "09:05".
        /// </summary>
        public string EventAction
        { get { return "It's " + ((Name == "") ? Melon.Formatting.Capitalise(Action) : Name); } }

        /// <summary>
        /// Describes only the time part of the schedule; it stays "n/a" for an invalid entry and
        /// for OneOff, which has no case here and falls to default. For example, "0 18 * * 5 *"
        /// gives "18:00 on Friday", since DayOfWeek counts Sunday as 0.
        /// </summary>
        public string Action
        {
            get
            {
                string action = "n/a";
                if (IsValid)
                {
                    int m = minute;
                    switch (_recurrence)
                    {
                        case ScheduledTaskRecurrence.Hourly:
                            action = string.Format("{0} minute{1} past the hour", minute.ToString(), (m == 1) ? "" : "s");
                            break;
                        case ScheduledTaskRecurrence.Daily:
                            action = string.Format("{0}:{1}", hour.ToString("00"), minute.ToString("00"));
                            break;
                        case ScheduledTaskRecurrence.Weekly:
                            DayOfWeek dow = (DayOfWeek)dayOfWeek;
                            action = string.Format("{0}:{1} on {2}", hour.ToString("00"), minute.ToString("00"), dow);
                            break;
                        case ScheduledTaskRecurrence.Monthly:
                            action = string.Format("{0}:{1} every {2} of the month", hour.ToString("00"), minute.ToString("00"), addDateSuffix(dayOfMonth));
                            break;
                        case ScheduledTaskRecurrence.Yearly:
                            // A DateTimeFormatInfo built with the constructor is
                            // culture-independent, so month names are the invariant English ones
                            // whatever the machine's culture.
                            string monthName = (new System.Globalization.DateTimeFormatInfo()).GetMonthName(month);
                            action = string.Format("{0}:{1} every {2} of {3}", hour.ToString("00"), minute.ToString("00"), addDateSuffix(dayOfMonth), monthName);
                            break;
                        default:
                            break;
                    }
                }

                return action;
            }
        }

        public string Entry
        {
            get { return _config.Read("entry"); }
            set
            {
                // Writing a new entry recomputes the recurrence kind before the due time, the same
                // order as the constructor, because calcNextDue switches on _recurrence.
                _config.Write("entry", value);
                calcRecurrenceType();
                calcNextDue();
            }
        }

        public string guiIcon
        {
            get
            {
                string s = Icon;
                // The directory string is joined to the relative path with no separator added; for
                // example "!system-info" maps to the directory followed by
                // etc\icons\stock\system-info.png.
                if (s == "") return Melon.FilesAndFolders.GetCurrentDirectory() + @"ext\scheduled tasks.png";
                if (s.StartsWith("!")) return Melon.FilesAndFolders.GetCurrentDirectory() + @"etc\icons\stock\" + s.Substring(1) + ".png";
                return s;
            }
        }
        public string guiName
        {
            get { return (Name != "") ? Name : "(No name)"; }
        }

        /// <summary>
        /// Renders a form posting to ~update that contains only the time fields the current
        /// recurrence uses; guiUpdatePage fills any absent field with "*", so a submission keeps
        /// the same recurrence kind. Changing the kind goes through the separate ~changetype link.
        /// </summary>
        public HtmlContent guiEditPage()
        {
            int type = (int)_recurrence;
            StringBuilder body = new StringBuilder();
            body.AppendFormat("<h2><img src='/imx/{0}' width='48' height='48'>&nbsp;Edit {1}</h2><form action='~update'>", HttpUtility.HtmlEncode(guiIcon), HttpUtility.HtmlEncode(Melon.Formatting.Quotify(guiName)));
            body.Append("<p><a href='~'>[ Back to list ]</a></p>");
            body.Append("<table width='60%'>");
            body.AppendFormat("<input type='hidden' name='guid' value='{0}'>", guid);

            body.Append("<tr><th colspan='2'>Content</th></tr>");
            body.AppendFormat("<tr><td>Name:</td><td><input type='text' size='60' name='name' value=\"{0}\"></td></tr>", HttpUtility.HtmlEncode(Name));
            body.AppendFormat("<tr><td>Title:</td><td><input type='text' size='60' name='title' value=\"{0}\"></td></tr>", HttpUtility.HtmlEncode(Title));
            body.AppendFormat("<tr><td>Text:</td><td><input type='text' size='60' name='text' value=\"{0}\"></td></tr>", HttpUtility.HtmlEncode(Text));
            body.AppendFormat("<tr><td>Icon:</td><td><input type='text' size='60' name='icon' value=\"{0}\"></td></tr>", HttpUtility.HtmlEncode(Icon));
            body.Append("<tr><th colspan='2'>Recurrence</th></tr>");
            body.AppendFormat("<tr><td>Type:</td><td>{0} [&nbsp;<a href='~changetype?guid={1}'>Change</a>&nbsp;]</td></tr>", (this.Recurrence).ToString(), guid);
            string hourDrop = "", dayOfWeekDrop = "", dayOfMonthDrop = "", monthDrop = "", yearDrop = "";
            StringBuilder dds;
            dds = new StringBuilder();
            // Options are written as "label=value" pairs joined by "|", and the trailing "|" is
            // trimmed before the list is passed on; the current value, from the parsed entry, is
            // given as the selected one.
            for (int i = 0; i < 60; i++)
            {
                dds.AppendFormat("{0}={1}|", i.ToString("00"), i.ToString());
            }
            string minuteDrop = HtmlHelpers.DropdownListRaw("minute", dds.ToString().TrimEnd(new char[] { '|' }), minute.ToString());
            // Every kind except Hourly (0) uses an hour.
            if (type > 0)
            {
                dds = new StringBuilder();
                for (int i = 0; i < 24; i++)
                {
                    dds.AppendFormat("{0}={1}|", i.ToString("00"), i.ToString());
                }
                hourDrop = HtmlHelpers.DropdownListRaw("hour", dds.ToString().TrimEnd(new char[] { '|' }), hour.ToString());

                // Weekly uses only a weekday; below, day of month appears for Monthly (3) and
                // above, month for Yearly (4) and OneOff, and year only for OneOff (5).
                if (_recurrence == ScheduledTaskRecurrence.Weekly)
                {
                    dds = new StringBuilder();
                    for (int i = 0; i < 7; i++)
                    {
                        // Labels are the DayOfWeek names and values run 0 for Sunday to 6 for
                        // Saturday, matching the 0 to 6 range IsValid accepts.
                        dds.AppendFormat("{0}={1}|", (DayOfWeek)i, i.ToString());
                    }
                    dayOfWeekDrop = HtmlHelpers.DropdownListRaw("dayOfWeek", dds.ToString().TrimEnd(new char[] { '|' }), dayOfWeek.ToString());

                }
                else
                {
                    if (type > 2)
                    {
                        dds = new StringBuilder();
                        for (int i = 1; i < 32; i++)
                        {
                            dds.AppendFormat("{0}={0}|", i.ToString());
                        }
                        dayOfMonthDrop = HtmlHelpers.DropdownListRaw("dayOfMonth", dds.ToString().TrimEnd(new char[] { '|' }), dayOfMonth.ToString());
                    }
                    if (type > 3)
                    {
                        System.Globalization.DateTimeFormatInfo dtfi;
                        dtfi = new System.Globalization.DateTimeFormatInfo();
                        dds = new StringBuilder();
                        for (int i = 1; i < 13; i++)
                        {
                            dds.AppendFormat("{0}={1}|", dtfi.GetMonthName(i), i.ToString());
                        }
                        monthDrop = HtmlHelpers.DropdownListRaw("month", dds.ToString().TrimEnd(new char[] { '|' }), month.ToString());
                    }
                    if (type > 4)
                    {
                        dds = new StringBuilder();
                        // The upper bound is exclusive, so the list runs from 2000 to 2098.
                        for (int i = 2000; i < 2099; i++)
                        {
                            dds.AppendFormat("{0}={1}|", i.ToString(), i.ToString());
                        }
                        yearDrop = HtmlHelpers.DropdownListRaw("year", dds.ToString().TrimEnd(new char[] { '|' }), year.ToString());
                    }

                }
            }
            body.Append("<tr><td>Time:</td><td>");
            switch (_recurrence)
            {
                case ScheduledTaskRecurrence.Hourly:
                    body.AppendFormat("{0} minutes past the hour</td></tr>", minuteDrop);
                    break;
                case ScheduledTaskRecurrence.Daily:
                    body.AppendFormat("{0}:{1} each day", hourDrop, minuteDrop);
                    break;
                case ScheduledTaskRecurrence.Weekly:
                    body.AppendFormat("Every {0} at {1}:{2}", dayOfWeekDrop, hourDrop, minuteDrop);
                    break;
                case ScheduledTaskRecurrence.Monthly:
                    body.AppendFormat("{0} of each month at {1}:{2}", dayOfMonthDrop, hourDrop, minuteDrop);
                    break; 
                case ScheduledTaskRecurrence.Yearly:
                    body.AppendFormat("{0} {1} at {2}:{3}", monthDrop, dayOfMonthDrop, hourDrop, minuteDrop);
                    break;
                case ScheduledTaskRecurrence.OneOff:
                    body.AppendFormat("{0} {1} {2} at {3}:{4}", monthDrop, dayOfMonthDrop, yearDrop, hourDrop, minuteDrop);
                    break;
            }
            body.Append("</td></tr>");
            body.Append("<tr><td colspan='2'><input type='submit' value='Submit'></td></tr>");
            body.Append("</table></form>");

            return new HtmlContent(body.ToString());
        }
        /// <summary>
        /// Renders a form posting a single "type" value from 0 to 5 to ~updatetype; the heading
        /// says "Set" when the entry is invalid and "Change" otherwise.
        /// </summary>
        public HtmlContent guiEditTypePage()
        {
            StringBuilder body = new StringBuilder();
            body.AppendFormat("<h2><img src='/img:ext/scheduled tasks.png' width='48' height='48'>&nbsp;{0} Task Recurrence</h2><form action='~updatetype'>",(IsValid) ? "Change":"Set");
            body.Append("<p><a href='~'>[ Back to list ]</a></p>");
            body.Append("<table width='60%'>");
            body.AppendFormat("<input type='hidden' name='guid' value='{0}'>", guid);
            body.Append("<tr><th colspan='2'>Recurrence</th></tr>");
            StringBuilder typedropdownbuilder = new StringBuilder();
            for (int i =0;i < 6;i++)
            {
                // Labels come from the enum names and values from their numbers, which
                // guiUpdateTypePage range-checks.
                typedropdownbuilder.AppendFormat("{0}={1}|", (ScheduledTaskRecurrence)i, i.ToString());
            }
            body.Append("<tr><td>" + HtmlHelpers.DropdownListRaw("type", typedropdownbuilder.ToString(), ((int)_recurrence).ToString())+"</td></tr>");
            body.Append("<tr><td colspan='2'><input type='submit' value='Submit'></td></tr>");
            body.Append("</table></form>");

            return new HtmlContent(body.ToString());
        }
        /// <summary>
        /// Text fields are URL-decoded and stored only when posted, while any absent schedule field
        /// becomes "*". For example, a Weekly form posting minute=0, hour=18 and dayOfWeek=5
        /// produces "0 18 * * 5 *". The fields and Entry are written before validity is checked, so
        /// they stay stored even when the error response is returned.
        /// </summary>
        public HtmlContent guiUpdatePage(Dictionary<string, string> content)
        {
            if (content.ContainsKey("name")) this.Name = HttpUtility.UrlDecode(content["name"]);
            if (content.ContainsKey("title")) this.Title = HttpUtility.UrlDecode(content["title"]);
            if (content.ContainsKey("text")) this.Text = HttpUtility.UrlDecode(content["text"]);
            if (content.ContainsKey("icon")) this.Icon = HttpUtility.UrlDecode(content["icon"]);
            string mm = "*", hh = "*", DoM = "*", MM = "*", DoW = "*", YYYY = "*";

            if (content.ContainsKey("minute")) mm = content["minute"];
            if (content.ContainsKey("hour")) hh = content["hour"];
            if (content.ContainsKey("dayOfWeek")) DoW = content["dayOfWeek"];
            if (content.ContainsKey("dayOfMonth")) DoM = content["dayOfMonth"];
            if (content.ContainsKey("month")) MM = content["month"];
            if (content.ContainsKey("year")) YYYY = content["year"];
            // Field order in the string is minute, hour, day of month, month, day of week, year,
            // which differs from the order the keys are read above.
            this.Entry = string.Format("{0} {1} {2} {3} {4} {5}", mm, hh, DoM, MM, DoW, YYYY);
            if (IsValid)
            {
                return new HtmlContent(string.Format("<h2>Updating {0}...", HttpUtility.HtmlEncode(guiName)), "~");
            }
            else
            {
                return ManagementServer.ErrorResponse(AdminServerErrors.InvalidQuery);
            }
            
        }
        /// <summary>
        /// Requires a "type" of 0 to 5; an unparsable value becomes -1 and is reported as an
        /// invalid query. Only when the kind actually changes is Entry rebuilt, keeping known
        /// values and filling wildcard fields from the current clock. For example, Daily "15 9 * *
        /// * *" switched to Weekly on a Tuesday becomes "15 9 * * 2 *", while Yearly switched to
        /// Daily drops its day and month.
        /// </summary>
        public HtmlContent guiUpdateTypePage(Dictionary<string, string> content)
        {
            if (!content.ContainsKey("type")) return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing);
            int t = getAsNumber(HttpUtility.UrlDecode(content["type"]), -1);
            if (t < 0 || t > 5) return ManagementServer.ErrorResponse(AdminServerErrors.InvalidQuery);
            ScheduledTaskRecurrence newType = (ScheduledTaskRecurrence)t;
            if (newType != _recurrence)
            {
                // Wildcard fields parse as -1, so each is replaced by the matching part of the
                // current time; the minute is kept as is.
                int m = minute, h = hour, M = month, dow = dayOfWeek, dom = dayOfMonth, y = year;
                if (h == -1) h = DateTime.Now.Hour;
                if(M == -1) M = DateTime.Now.Month;
                if(dow == -1) dow = (int)DateTime.Now.DayOfWeek;
                if(dom == -1) dom = DateTime.Now.Day;
                if (y == -1) y = DateTime.Now.Year;
                switch (newType)
                {
                    case ScheduledTaskRecurrence.Hourly:
                        this.Entry = string.Format("{0} * * * * *", m.ToString());
                        break;
                    case ScheduledTaskRecurrence.Daily:
                        this.Entry = string.Format("{0} {1} * * * *", m.ToString(), h.ToString());
                        break;
                    case ScheduledTaskRecurrence.Weekly:
                        this.Entry = string.Format("{0} {1} * * {2} *", m.ToString(), h.ToString(), dow.ToString());
                        break;
                    case ScheduledTaskRecurrence.Monthly:
                        this.Entry = string.Format("{0} {1} {2} * * *", m.ToString(), h.ToString(), dom.ToString());
                        break;
                    case ScheduledTaskRecurrence.Yearly:
                        this.Entry = string.Format("{0} {1} {2} {3} * *", m.ToString(), h.ToString(), dom.ToString(), M.ToString());
                        break;
                    case ScheduledTaskRecurrence.OneOff:
                        this.Entry = string.Format("{0} {1} {2} {3} * {4}", m.ToString(), h.ToString(), dom.ToString(), M.ToString(), y.ToString());
                        break;
               }
            }
            // Redirects back to the edit page for this task so the fields of the new kind can be
            // filled in.
            return new HtmlContent(string.Format("<h2>Updating recurrence for {0}...", HttpUtility.HtmlEncode(guiName)), 
                                    String.Format("~edit?guid={0}",guid));
        }

        /// <summary>
        /// The entry must have at least six space-separated fields, and any beyond the sixth are
        /// ignored. The minute must be a number from 0 to 59 and cannot be "*"; every other field
        /// is either "*" or a number in its inclusive range, so "30 25 * * * *" fails on the hour.
        /// </summary>
        public bool IsValid
        {
            get
            {
                string[] elements = getEntryElements();
                if (elements[0] == "*") return false;
                if (!isValidNumber(elements[0], 0, 59)) return false;
                bool hh, DoM, MM, DoW, YYYY;
                if (elements[1] != "*")
                {
                    hh = isValidNumber(elements[1], 0, 23);
                }
                else
                {
                    hh = true;
                }
                if (!hh) return false;
                if (elements[2] != "*")
                {
                    DoM = isValidNumber(elements[2], 1, 31);
                }
                else
                {
                    DoM = true;
                }
                if (!DoM) return false;
                if (elements[3] != "*")
                {
                    MM = isValidNumber(elements[3], 1, 12);
                }
                else
                {
                    MM = true;
                }
                if (!MM) return false;
                if (elements[4] != "*")
                {
                    DoW = isValidNumber(elements[4], 0, 6);
                }
                else
                {
                    DoW = true;
                }
                if (!DoW) return false;
                if (elements[5] != "*")
                {
                    // Year is only checked against 0 to 9999 here.
                    YYYY = isValidNumber(elements[5], 0, 9999);
                }
                else
                {
                    YYYY = true;
                }
                return YYYY;
            }
        }
        public bool IsDueNow()
        {
            DateTime now = DateTime.Now;
            // Drops seconds and smaller parts so the comparison is at whole-minute precision.
            now = now.Date + new TimeSpan(now.Hour, now.Minute, 0);
            // _nextDue is always built with zero seconds, so the difference is exactly zero only
            // during the due minute.
            double secondsSoFar = (_nextDue - now).TotalSeconds;

            // A call outside that minute returns false and leaves _nextDue as it is. For example,
            // with _nextDue at 09:05 on a Daily task, a call at 09:05:42 returns true, and
            // calcNextDue then finds 09:05 today earlier than now and moves to 09:05 tomorrow.
            bool due = (secondsSoFar == 0d);
            if (due && _recurrence == ScheduledTaskRecurrence.OneOff) _nextDue = DateTime.MinValue;     // done: not due again
            else if (due) calcNextDue();
            return due;
        }

        /// <summary>
        /// Each accessor splits the entry again and returns -1 for "*" or any text that does not
        /// parse.
        /// </summary>
        private int minute
        {
            get { string[] elements = getEntryElements(); return getAsNumber(elements[0], -1); }
        }
        private int hour
        {
            get { string[] elements = getEntryElements(); return getAsNumber(elements[1], -1); }
        }
        private int dayOfWeek
        {
            get { string[] elements = getEntryElements(); return getAsNumber(elements[4], -1); }
        }
        private int dayOfMonth
        {
            get { string[] elements = getEntryElements(); return getAsNumber(elements[2], -1); }
        }
        private int month
        {
            get { string[] elements = getEntryElements(); return getAsNumber(elements[3], -1); }
        }
        private int year
        {
            get { string[] elements = getEntryElements(); return getAsNumber(elements[5], -1); }
        }

        /// <summary>
        /// Hour alone gives Daily; a weekday gives Weekly and masks the day, month and year fields;
        /// otherwise day of month, month and year each override the previous choice in turn. So "30
        /// 9 15 6 * *" is Yearly and "0 18 15 * 5 *" is Weekly. An invalid entry leaves the earlier
        /// kind in place.
        /// </summary>
        private void calcRecurrenceType()
        {
            if (!IsValid) return;
            _recurrence = ScheduledTaskRecurrence.Hourly;
            string[] elements = getEntryElements();
            if (elements[1] != "*") _recurrence = ScheduledTaskRecurrence.Daily;
            if (elements[4] != "*") _recurrence = ScheduledTaskRecurrence.Weekly;
            else
            {
                if (elements[2] != "*")
                    _recurrence = ScheduledTaskRecurrence.Monthly;
                if (elements[3] != "*")
                    _recurrence = ScheduledTaskRecurrence.Yearly;
                if (elements[5] != "*")
                    _recurrence = ScheduledTaskRecurrence.OneOff;
            }
        }
        /// <summary>
        /// Builds a candidate in the current period from the parsed fields and moves it one period
        /// on when it is already earlier than now, so the result is the first occurrence on or
        /// after now.
        /// </summary>
        private void calcNextDue()
        {
            if (!IsValid) return;
            DateTime now = DateTime.Now;
            string[] elements = getEntryElements();
            int mm = getAsNumber(elements[0], -1);
            int hh = getAsNumber(elements[1], -1);
            int DoM = getAsNumber(elements[2], -1);
            switch (_recurrence)
            {
                case ScheduledTaskRecurrence.Hourly:
                    // With now at 10:45 and a minute of 30, the candidate 10:30 is earlier than
                    // now, so the result is 11:30.
                    _nextDue = new DateTime(now.Year, now.Month, now.Day, now.Hour, mm, 0);
                    if (_nextDue < now) _nextDue = _nextDue.AddHours(1);
                    break;
                case ScheduledTaskRecurrence.Daily:
                    _nextDue = new DateTime(now.Year, now.Month, now.Day, hh, mm, 0);
                    if (_nextDue < now) _nextDue = _nextDue.AddDays(1);
                    break;
                case ScheduledTaskRecurrence.Weekly:
                    int DoW = getAsNumber(elements[4], -1);
                    // Adding 7 before the modulus keeps the count non-negative; for Monday (1)
                    // seen from a Wednesday (3), (1 - 3 + 7) % 7 gives 5 days ahead.
                    int addDays = (DoW - (int)now.DayOfWeek + 7) % 7;
                    _nextDue = new DateTime(now.Year, now.Month, now.Day, hh, mm, 0).AddDays(addDays);
                    if (_nextDue < now) _nextDue = _nextDue.AddDays(7);
                    break;
                case ScheduledTaskRecurrence.Monthly:
                    // the next month that has the day (the 31st skips the short months)
                    _nextDue = DateTime.MinValue;
                    // Starts at the first day of the current month and keeps going until a
                    // candidate is not earlier than now; for the 31st seen on 10 April, April has
                    // 30 days and is skipped, giving 31 May.
                    for (DateTime m = new DateTime(now.Year, now.Month, 1); _nextDue < now; m = m.AddMonths(1))
                        if (DoM <= DateTime.DaysInMonth(m.Year, m.Month)) _nextDue = new DateTime(m.Year, m.Month, DoM, hh, mm, 0);
                    break;
                case ScheduledTaskRecurrence.Yearly:
                    // the next year that has the day (29 February: the next leap year); never for a day the month lacks
                    int MM = getAsNumber(elements[3], -1);
                    _nextDue = DateTime.MinValue;
                    // The loop also stops once a candidate is not earlier than now, so a date
                    // already past this year moves to the next year that has it, looking at most
                    // eight years ahead.
                    for (int y = now.Year; y <= now.Year + 8 && _nextDue < now; y++)
                        if (DoM <= DateTime.DaysInMonth(y, MM)) _nextDue = new DateTime(y, MM, DoM, hh, mm, 0);
                    break;
                case ScheduledTaskRecurrence.OneOff:
                    int YYYY = getAsNumber(elements[5], -1);
                    MM = getAsNumber(elements[3], -1);
                    // A date already in the past is kept as it is, so IsDueNow cannot match it.
                    _nextDue = (DoM <= DateTime.DaysInMonth(YYYY, MM)) ? new DateTime(YYYY, MM, DoM, hh, mm, 0) : DateTime.MinValue;
                    break;
            }
        }

        /// <summary>
        /// Produces a lowercase phrase that SafeText capitalises; for example, Monthly "0 8 1 * *
        /// *" gives "on the 1st of every month, at 08:00".
        /// </summary>
        public string Description
        {
            get
            {
                if (!IsValid) return "Invalid entry";
                string descr = "";
                string[] elements = getEntryElements();
                int mm = getAsNumber(elements[0], -1);
                int hh = getAsNumber(elements[1], -1);
                int DoM = getAsNumber(elements[2], -1);
                int DoW, MM, YYYY;
                string monthName = "";
                YYYY = getAsNumber(elements[5], -1);
                MM = getAsNumber(elements[3], -1);
                // The month name is looked up only when the month is set, because GetMonthName
                // rejects -1.
                if (MM != -1) monthName = (new System.Globalization.DateTimeFormatInfo()).GetMonthName(MM);
                switch (_recurrence)
                {
                    case ScheduledTaskRecurrence.Hourly:
                        descr = string.Format("hourly, at {0} minute{1} past", mm.ToString(), (mm == 1) ? "" : "s");
                        break;
                    case ScheduledTaskRecurrence.Daily:
                        descr = string.Format("daily, at {0}:{1}", hh.ToString("00"), mm.ToString("00"));
                        break;
                    case ScheduledTaskRecurrence.Weekly:
                        DoW = getAsNumber(elements[4], -1);
                        DayOfWeek dow = (DayOfWeek)DoW;
                        descr = string.Format("every {0}, at {1}:{2}", dow, hh.ToString("00"), mm.ToString("00"));
                        break;
                    case ScheduledTaskRecurrence.Monthly:
                        descr = string.Format("on the {0} of every month, at {1}:{2}", addDateSuffix(DoM), hh.ToString("00"), mm.ToString("00"));
                        break;
                    case ScheduledTaskRecurrence.Yearly:
                        descr = string.Format("on the {0} of {1}, at {2}:{3}", addDateSuffix(DoM), monthName, hh.ToString("00"), mm.ToString("00"));
                        break;
                    case ScheduledTaskRecurrence.OneOff:
                        descr = string.Format("on the {0} of {1} {2}, at {3}:{4}", addDateSuffix(DoM), monthName, YYYY.ToString(), hh.ToString("00"), mm.ToString("00"));
                        break;
                }

                return descr;
            }
        }

        /// <summary>
        /// Only 1, 2, 3, 21, 22, 23 and 31 get special suffixes; 11, 12 and 13 fall to the default,
        /// so 12 gives "12th" and 22 gives "22nd".
        /// </summary>
        private string addDateSuffix(int dayOfMonth)
        {
            string s;
            switch (dayOfMonth)
            {
                case 1:
                case 21:
                case 31:
                    s = dayOfMonth.ToString() + "st";
                    break;
                case 2:
                case 22:
                    s = dayOfMonth.ToString() + "nd";
                    break;
                case 3:
                case 23:
                    s = dayOfMonth.ToString() + "rd";
                    break;
                default:
                    s = dayOfMonth.ToString() + "th";
                    break;
            }
            return s;
        }

        private string[] getEntryElements()
        {
            // Splits on single spaces, so two spaces in a row yield an empty element that neither
            // parses nor equals "*", and IsValid then rejects the entry.
            return this.Entry.Split(new char[] { ' ' });
        }

        /// <summary>
        /// Both bounds are inclusive, and int.TryParse with its default style also accepts
        /// surrounding whitespace and a leading sign, such as "+5".
        /// </summary>
        private bool isValidNumber(string str, int lower, int upper)
        {
            int i = 0;
            return (int.TryParse(str, out i) && (i >= lower && i <= upper));
        }
        /// <summary>
        /// Callers rely on the -1 default to mean a wildcard or unreadable field.
        /// </summary>
        private int getAsNumber(string str, int alt=-1)
        {
            int i = 0;
            if (int.TryParse(str, out i)) return i;
            return alt;
        }
    }
}
