/*
 * Keeps the in-memory list of notifications and mirrors the OSD display settings between
 * SnarlGlobals.MasterSettings, an INI-style osd.rc file and an HTML settings page. Start works out
 * the user folder, rewrites osd.rc from the master settings through BuildOsdDotRc and scans the
 * presets folder. GuiOSDPage renders the forms whose submissions come back through GuiSelectPreset
 * and GuiUpdateOSD, and each of those changes MasterSettings, saves it, rewrites osd.rc and sends
 * "rx" to the OSD. The notification methods look entries up by public GUID, by UID plus app
 * signature, or by token, and pass commands to the OSD with OSD.Send and the main window handle.
 * Start must run first, because it sets the preset path that the preset scan and GuiSelectPreset
 * read.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web;
using System.Windows.Forms;
using System.Drawing.Text;

using SnarlOSD;
using SnarlShared;
using SnarlSupport;
using Melon;

namespace Snarl50
{
    /// <summary>
    /// Holds the notification list and three path and cache strings that are filled at runtime; no
    /// method here removes entries from the list.
    /// </summary>
    public class NotificationRoster
    {
        //----------------------------------------------------------------------
        //  Start
        //----------------------------------------------------------------------
        public void Start()
        {
            // The fixed relative folder is joined by plain string concatenation and ends in a
            // backslash, so file names such as osd.rc can be appended directly afterwards.
            string userFolder =
                    FilesAndFolders.MakeSafePath(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData)) + @"full pellario\snarl 5.0\etc\";
    
            // _settingsPath is only read by the existence check below.
            this._settingsPath = userFolder + @"osd.rc";
            Trace.WriteLine(@"NotificationRoster.Start(): %appdata% is " + userFolder);
            
            // osd.rc is rebuilt before the existence check, so when the etc folder exists the file
            // has already been written by the time it is checked; BuildOsdDotRc works out the same
            // folder again on its own.
            BuildOsdDotRc();
            Trace.WriteLine("NotificationRoster.Start(): loading osd.rc...");

            if (!File.Exists(this._settingsPath))
            {
                try
                {
                    Trace.WriteLine("NotificationRoster.Start(): copying default osd.rc...");
                }
                catch(System.Exception)
                {
                }
            }

            Trace.WriteLine("NotificationRoster.Start(): checking osd presets folder...");
            // Stored without a trailing separator; GuiSelectPreset passes it through MakeSafePath
            // before appending a file name.
            this._presetPath = userFolder + @"osd presets";
            // Fills _presetComboList, which GuiOSDPage later renders as the preset dropdown.
            this.getOsdPresets();
        }

        /// <summary>
        /// Writes every OSD setting held in MasterSettings out to osd.rc, passing the same third
        /// argument "SpeedLock" to each write. It is called from Start, GuiSelectPreset and
        /// GuiUpdateOSD, always after MasterSettings has been changed.
        /// </summary>
        public void BuildOsdDotRc()
        {
            // A missing content pack is replaced with defaults and kept in MasterSettings, so
            // later writes and GuiOSDPage can dereference it.
            if(SnarlGlobals.MasterSettings.OsdContent == null)
            {
                SnarlGlobals.MasterSettings.OsdContent = new OsdContentPack();
            }

            // build up the OSD.RC
            string userFolder = FilesAndFolders.MakeSafePath(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData)) + @"full pellario\snarl 5.0\etc\";
            // Nothing is written and no clamping happens when the etc folder is absent; this
            // method never creates the folder.
            if (Directory.Exists(userFolder))
            {
                IniFile configFile = new IniFile(userFolder + @"osd.rc");

                // sanity check
                if (SnarlGlobals.MasterSettings.Osd.Opacity == 0)
                {
                    // A stored opacity of 0 counts as unset and becomes 90; any other value,
                    // including negatives, is written unchanged.
                    SnarlGlobals.MasterSettings.Osd.Opacity = 90;
                }

                // Minimums are applied in memory before writing: a width of 40 becomes 64, a
                // scaling of 5 becomes 100 rather than 10, and a scaling of exactly 10 is kept.
                if (SnarlGlobals.MasterSettings.Osd.NotificationWidth < 64) { SnarlGlobals.MasterSettings.Osd.NotificationWidth = 64; }
                if (SnarlGlobals.MasterSettings.Osd.Scaling < 10) { SnarlGlobals.MasterSettings.Osd.Scaling = 100; }

                configFile.Write("opacity", SnarlGlobals.MasterSettings.Osd.Opacity.ToString(), "SpeedLock");
                configFile.Write("duration", SnarlGlobals.MasterSettings.Osd.Duration.ToString(), "SpeedLock");
                configFile.Write("scaling", SnarlGlobals.MasterSettings.Osd.Scaling.ToString(), "SpeedLock");
                configFile.Write("spacing", SnarlGlobals.MasterSettings.Osd.Spacing.ToString(), "SpeedLock");
                configFile.Write("dropshadow_strength", SnarlGlobals.MasterSettings.Osd.DropshadowStrength.ToString(), "SpeedLock");
                configFile.Write("dropshadow_size", SnarlGlobals.MasterSettings.Osd.DropshadowSize.ToString(), "SpeedLock");
                configFile.Write("default_screen", SnarlGlobals.MasterSettings.Osd.DefaultScreen.ToString(), "SpeedLock");
                // DefaultPosition is already a string, so it is written without conversion, unlike
                // the numeric settings around it.
                configFile.Write("default_position", SnarlGlobals.MasterSettings.Osd.DefaultPosition, "SpeedLock");
                configFile.Write("max_lines", SnarlGlobals.MasterSettings.Osd.MaxLines.ToString(), "SpeedLock");
                configFile.Write("notification_width", SnarlGlobals.MasterSettings.Osd.NotificationWidth.ToString(), "SpeedLock");

                // Shading and Glass get default packs here when missing; GuiUpdateOSD later writes
                // into both without checking them, so this step also protects later edits.
                if(SnarlGlobals.MasterSettings.OsdContent.Shading == null)
                {
                    SnarlGlobals.MasterSettings.OsdContent.Shading = new OsdShadingPack();
                }

                // shading
                configFile.Write("shading", SnarlGlobals.MasterSettings.OsdContent.Shading.Type, "SpeedLock");
                configFile.Write("shading_start_colour", SnarlGlobals.MasterSettings.OsdContent.Shading.StartColour, "SpeedLock");
                configFile.Write("shading_end_colour", SnarlGlobals.MasterSettings.OsdContent.Shading.EndColour, "SpeedLock");

                if(SnarlGlobals.MasterSettings.OsdContent.Glass == null)
                {
                    SnarlGlobals.MasterSettings.OsdContent.Glass = new OsdGlassPack();
                }
                // glass
                configFile.Write("glass", SnarlGlobals.MasterSettings.OsdContent.Glass.Size, "SpeedLock");
                configFile.Write("glass_type", SnarlGlobals.MasterSettings.OsdContent.Glass.Type, "SpeedLock");

                // misc
                configFile.Write("rounding", SnarlGlobals.MasterSettings.OsdContent.Rounding.ToString(), "SpeedLock");
                configFile.Write("border_size", SnarlGlobals.MasterSettings.OsdContent.BorderSize.ToString(), "SpeedLock");

                configFile.Write("icon_size", SnarlGlobals.MasterSettings.OsdContent.IconSize.ToString(), "SpeedLock");
                configFile.Write("icon_h_align", SnarlGlobals.MasterSettings.OsdContent.IconHorizAlign, "SpeedLock");
                configFile.Write("icon_v_align", SnarlGlobals.MasterSettings.OsdContent.IconVertAlign, "SpeedLock");

                configFile.Write("separator", SnarlGlobals.MasterSettings.OsdContent.Separator, "SpeedLock");
                configFile.Write("separator-colour", SnarlGlobals.MasterSettings.OsdContent.SeparatorColour, "SpeedLock");

                // TitleFont and TextFont are not replaced with defaults, so both must be non-null
                // by this point or writeFontConfig fails.
                this.writeFontConfig(SnarlGlobals.MasterSettings.OsdContent.TitleFont, configFile, "title");
                this.writeFontConfig(SnarlGlobals.MasterSettings.OsdContent.TextFont, configFile, "text");

                // An empty suffix writes the plain keys such as "background-colour"; the priority
                // packs below write suffixed variants of the same keys.
                this.writeColours(SnarlGlobals.MasterSettings.OsdContent.Colours, configFile, "");

                if(SnarlGlobals.MasterSettings.OsdContent.Priority == null)
                {
                    SnarlGlobals.MasterSettings.OsdContent.Priority = new OsdPriorityPack();
                }

                this.writeColours(SnarlGlobals.MasterSettings.OsdContent.Priority.AdHoc, configFile, "adhoc");
                this.writeColours(SnarlGlobals.MasterSettings.OsdContent.Priority.Low, configFile, "low");
                // The High pack is written with the suffix "priority", not "high", so its keys
                // come out as "title-colour-priority" and the like.
                this.writeColours(SnarlGlobals.MasterSettings.OsdContent.Priority.High, configFile, "priority");
                this.writeColours(SnarlGlobals.MasterSettings.OsdContent.Priority.Urgent, configFile, "urgent");
            }

        }
        /// <summary>
        /// Writes the three colour keys for one pack, adding "-name" to each key when a name is
        /// given.
        /// </summary>
        private void writeColours(OsdColourPack colours, IniFile configFile, string name)
        {
            // A null pack writes default colours, but the new pack exists only locally and is not
            // stored back into OsdContent.
            if (colours == null) { colours = new OsdColourPack(); }
            // "low" becomes "-low", which produces keys such as "text-colour-low"; an empty or
            // null name leaves the keys bare.
            if (!String.IsNullOrEmpty(name)) { name = '-' + name; }

            configFile.Write("background-colour" + name, colours.Background, "SpeedLock");
            configFile.Write("title-colour" + name, colours.Title, "SpeedLock");
            configFile.Write("text-colour" + name, colours.Text, "SpeedLock");
        }
        /// <summary>
        /// Writes five keys prefixed by name, for example "title-font-size"; the three flags are
        /// turned into strings with Goodies.BoolToString.
        /// </summary>
        private void writeFontConfig(OsdContentFontPack fontInfo, IniFile configFile, string name)
        {
            configFile.Write(name+"-font", fontInfo.Name, "SpeedLock");
            configFile.Write(name+"-font-size", fontInfo.PointSize.ToString(), "SpeedLock");
            configFile.Write(name+"-font-bold", Goodies.BoolToString(fontInfo.Bold), "SpeedLock");
            configFile.Write(name+"-font-italic", Goodies.BoolToString(fontInfo.Italic), "SpeedLock");
            configFile.Write(name+"-font-caps", Goodies.BoolToString(fontInfo.AllCaps), "SpeedLock");
        }

        //----------------------------------------------------------------------
        //  getOsdPresets
        //
        //  Read the OSD preset folder and builds the list we use for the GUI
        //----------------------------------------------------------------------
        private void getOsdPresets()
        {
            // The pack created here is replaced by each deserialised file in the loop, so its
            // first value is never read for a name.
            OsdPresetPack preset = null;
            List<string> opz = new List<string>();
            
            preset = new OsdPresetPack();

            Trace.WriteLine("NotificationRoster.getOsdPresets(): loading osd presets...");
            int count = 0;
            try
            {
                // EnumerateFiles throws when the folder is missing or the path is empty, which
                // happens when Start has not run yet; the outer catch logs every such error as "no
                // presets folder".
                IEnumerable<string> filez = Directory.EnumerateFiles(_presetPath, "*.json");
                // The enumeration is lazy, so an error partway through is also caught by the outer
                // catch, and the presets collected up to that point are still used below.
                foreach (string file in filez)
                {
                    try
                    {
                        string json = File.ReadAllText(file);
                        // A file that fails to parse, or that produces no object so that reading
                        // Name throws, is logged by the inner catch and skipped without stopping
                        // the scan.
                        preset = Newtonsoft.Json.JsonConvert.DeserializeObject<OsdPresetPack>(json);
                        if (!String.IsNullOrEmpty(preset.Name))
                        {
                            // Each option is "Display=Value", with only the file name as the
                            // value; a preset named Dark stored in dark.json gives
                            // "Dark=dark.json".
                            opz.Add(preset.Name + "=" + Path.GetFileName(file));
                            count++;
                        }
                    }
                    catch (Exception ee)
                    {
                        SnarlGlobals.Debug(String.Format("NotificationRoster.getOsdPresets(): couldn't parse '{0}': {1}", Path.GetFileName(file), ee.Message));
                    }
                }
            }
            catch
            {
                SnarlGlobals.Debug("NotificationRoster.getOsdPresets(): no presets folder");
            }

            // build a dropdownlist
            if (count == 0)
            {
                // With no usable presets the dropdown holds one placeholder entry whose value "/"
                // is what GuiSelectPreset receives if it is submitted.
                this._presetComboList = "None=/";
                return;
            }

            // The whole "Name=file" strings are sorted with the default culture comparer, so
            // options order by display name first and by file name second.
            opz.Sort();

            var optionList = new StringBuilder();
            foreach(string op in opz)
            {
                optionList.AppendFormat("{0}|", op);
            }
            // Entries are joined with '|' and the trailing one is removed, so ["A=a.json",
            // "B=b.json"] becomes "A=a.json|B=b.json".
            this._presetComboList = optionList.ToString().TrimEnd(new char[] { '|' });
        }

        //======================================================================
        //  GUI Integration
        //======================================================================
        public HtmlContent GuiSelectPreset(string args)
        {
            SnarlGlobals.Debug("GuiSelectPreset:"+args);
            // Everything from here to the file read sits inside the outer try, so a missing
            // osd_preset value or an unreadable file only produces a log line that includes the
            // raw args.
            var parameters = WebHttpUtility.GetQueryParams(args);
            try
            {
                string preset = parameters["osd_preset"];
                string presetFolder = FilesAndFolders.MakeSafePath(this._presetPath);
                string presetFile = presetFolder + preset;
                // The file is read only when IsInsideFolder accepts the combined path; otherwise
                // the exception thrown next goes to the outer catch.
                if (!FilesAndFolders.IsInsideFolder(presetFolder, presetFile))
                {
                    throw new UnauthorizedAccessException("preset is not in the presets folder");
                }
                string json = File.ReadAllText(presetFile);
                try
                {
                    // A JSON value that yields no object throws when Content is read, and the
                    // inner catch logs it without changing any settings.
                    OsdPresetPack settings = Newtonsoft.Json.JsonConvert.DeserializeObject<OsdPresetPack>(json);
                    // Only OsdContent is replaced; placement, opacity, scaling and the other Osd
                    // values stay as they were. A preset with no Content leaves OsdContent null,
                    // and BuildOsdDotRc then substitutes defaults.
                    SnarlGlobals.MasterSettings.OsdContent = settings.Content;
                    // The order is save, rewrite osd.rc, send "rx" to the OSD, then raise the
                    // system notification, the same order GuiUpdateOSD uses.
                    SnarlGlobals.WriteSettings();
                    this.BuildOsdDotRc();
                    OSD.Send("rx", (int)SnarlGlobals.mainWindow.hWnd);
                    SnarlGlobals.DoSnarlNotification("Settings Updated", "OSD settings changed", "!system-info", "", "");
                }
                catch (Exception ee)
                {
                    SnarlGlobals.Debug(String.Format("NotificationRoster.GuiSelectPreset(): error parsing content: {0}", ee.Message));
                }
            }
            catch (Exception ee)
            {
                SnarlGlobals.Debug(String.Format("NotificationRoster.GuiSelectPreset(): error parsing '{0}': {1}", args, ee.Message));
            }
            // Every path, including each failure, returns the same response pointing at
            // /settings/osd, so the caller cannot tell from it whether the preset was applied.
            return new HtmlContent("<h2>Loading settings...", "/settings/osd", HtmlContent.HttpStatusCodes.Success);
        }

        //----------------------------------------------------------------------
        //  GuiUpdateOSD
        //
        //  Read the settings from the GUI and write them to osd.rc
        //----------------------------------------------------------------------
        public void GuiUpdateOSD(string args)
        {
            // The query string is split by hand because the font picker repeats one field name
            // many times; for any other repeated key only the last value is kept.
            var parameters = new Dictionary<string, string>();
            var fonts = new Dictionary<string, List<string>>();
            string[] pairs = args.Split(new char[] { '&' });
            foreach (string arg in pairs)
            {
                KeyValuePair<string,string> kv = Formatting.SplitPair(arg, '=');
                if (kv.Key == "title-font" || kv.Key == "text-font")
                {
                    // the font picker posts all its controls under one name, in order
                    if (!fonts.ContainsKey(kv.Key)) fonts[kv.Key] = new List<string>();
                    // Only values are URL-decoded, not keys; "My+Font" becomes "My Font" and %xx
                    // escapes become characters.
                    fonts[kv.Key].Add(HttpUtility.UrlDecode(kv.Value));
                }
                else if (!String.IsNullOrEmpty(kv.Key))
                {
                    // Pairs whose key comes back empty are dropped.
                    parameters[kv.Key] = HttpUtility.UrlDecode(kv.Value);
                }
            }

            foreach (KeyValuePair<string, List<string>> f in fonts)
            {
                // name, point size, then "0" for each checkbox (bold, italic, all caps) followed by "1" when it's ticked
                List<string> v = f.Value;
                // A font needs at least a name and a point size; shorter lists are ignored and
                // that font stays unchanged.
                if (v.Count < 2) continue;
                // The values after the size are a "0" for each checkbox, followed by "1" when it
                // is ticked. Bold and caps ticked posts 0,1,0,0,1, which joins to "01001";
                // replacing "01" with "1" gives "101", so bold is on, italic off and caps on.
                // Padding to three characters covers a short list, and any characters past the
                // third are ignored.
                string ticks = String.Join("", v.GetRange(2, v.Count - 2)).Replace("01", "1").PadRight(3, '0');
                // The existing font objects are edited in place, so TitleFont and TextFont must be
                // non-null here.
                OsdContentFontPack font = (f.Key == "title-font") ? SnarlGlobals.MasterSettings.OsdContent.TitleFont : SnarlGlobals.MasterSettings.OsdContent.TextFont;
                // The picker posts lowercased names, so the stored font name comes back
                // lowercased.
                font.Name = v[0];
                // The current size is passed as StringToNumber's second argument.
                font.PointSize = Goodies.StringToNumber(v[1], font.PointSize);
                font.Bold = (ticks[0] == '1');
                font.Italic = (ticks[1] == '1');
                font.AllCaps = (ticks[2] == '1');
            }

            // Unknown keys fall through the switch and are ignored. Shading and Glass packs are
            // created by BuildOsdDotRc, but Colours is written into directly here, so it must
            // already exist.
            foreach(KeyValuePair<string, string> kv in parameters)
            {
                switch (kv.Key)
                {
                    // screen placement
                    case "default_position"  : { SnarlGlobals.MasterSettings.Osd.DefaultPosition = kv.Value; break; }
                    case "default_screen"    : { SnarlGlobals.MasterSettings.Osd.DefaultScreen = Goodies.StringToNumber(kv.Value, 0); break; }
                    // Values are not range-checked here; the minimums in BuildOsdDotRc for width,
                    // scaling and zero opacity take effect only when osd.rc is rebuilt.
                    case "notification_width": { SnarlGlobals.MasterSettings.Osd.NotificationWidth = Goodies.StringToNumber(kv.Value, 360); break; }

                    // shape
                    case "rounding"          : { SnarlGlobals.MasterSettings.OsdContent.Rounding = Goodies.StringToNumber(kv.Value, 9); break; }
                    case "border_size"       : { SnarlGlobals.MasterSettings.OsdContent.BorderSize = Goodies.StringToNumber(kv.Value, 8); break; }

                    // transparency
                    case "opacity"           : { SnarlGlobals.MasterSettings.Osd.Opacity = Goodies.StringToNumber(kv.Value, 90); break; }

                    // scaling
                    case "scaling"           : { SnarlGlobals.MasterSettings.Osd.Scaling = Goodies.StringToNumber(kv.Value, 100); break; }

                    // limit text
                    case "max_lines"         : { SnarlGlobals.MasterSettings.Osd.MaxLines = Goodies.StringToNumber(kv.Value, 0); break; }

                    // icon
                    case "icon_size"         : { SnarlGlobals.MasterSettings.OsdContent.IconSize = Goodies.StringToNumber(kv.Value, 32); break; }
                    case "icon_h_align"      : { SnarlGlobals.MasterSettings.OsdContent.IconHorizAlign = kv.Value; break; }
                    case "icon_v_align"      : { SnarlGlobals.MasterSettings.OsdContent.IconVertAlign = kv.Value; break; }

                    // shading
                    case "shading"           : { SnarlGlobals.MasterSettings.OsdContent.Shading.Type = kv.Value; break; }
                    case "shading_start_colour": { SnarlGlobals.MasterSettings.OsdContent.Shading.StartColour = kv.Value; break; }
                    case "shading_end_colour": { SnarlGlobals.MasterSettings.OsdContent.Shading.EndColour = kv.Value; break; }

                    // glass
                    case "glass"             : { SnarlGlobals.MasterSettings.OsdContent.Glass.Size = kv.Value; break; }
                    case "glass_type"        : { SnarlGlobals.MasterSettings.OsdContent.Glass.Type = kv.Value; break; }

                    // colours
                    case "background-colour" : { SnarlGlobals.MasterSettings.OsdContent.Colours.Background = kv.Value; break; }
                    case "title-colour"      : { SnarlGlobals.MasterSettings.OsdContent.Colours.Title = kv.Value; break; }
                    case "text-colour"       : { SnarlGlobals.MasterSettings.OsdContent.Colours.Text = kv.Value; break; }

                    // separator
                    case "separator"         : { SnarlGlobals.MasterSettings.OsdContent.Separator = kv.Value; break; }
                    case "separator-colour"  : { SnarlGlobals.MasterSettings.OsdContent.SeparatorColour = kv.Value; break; }
                }
            }

            // Settings are saved before BuildOsdDotRc applies its minimums, so the saved copy
            // keeps the value as posted, for example a width of 40, until the next save.
            SnarlGlobals.WriteSettings();
            this.BuildOsdDotRc();

            // As in GuiSelectPreset, osd.rc is rewritten before "rx" is sent and the confirmation
            // notification is raised.
            OSD.Send("rx", (int)SnarlGlobals.mainWindow.hWnd);
            SnarlGlobals.DoSnarlNotification("Settings Updated", "OSD settings changed", "!system-info", "", "");
        }

        //----------------------------------------------------------------------
        //  GuiOSDPage
        //
        //  Put the form together to mirror what osd.rc stores.  The list
        //  is in the order they appear in the file.
        //----------------------------------------------------------------------
        public string GuiOSDPage()
        {
            // refresh the list of preset files
            this.getOsdPresets();

            // Two separate forms are built: the preset form posts osd_preset to
            // /settings/update/osdpreset, and the settings form posts to /settings/update/osd with
            // field names that match the switch keys in GuiUpdateOSD.
            var h = new StringBuilder();

            // preset stuff
            h.Append("<table width='90%'><form action='/settings/update/osdpreset'>");
            h.Append("<tr><th colspan='2'><b>Preset</b></th></tr>");

            // Option lists use the same "Label=value|Label=value" format that getOsdPresets
            // produces; the empty current value leaves no preset preselected.
            h.Append(ManualHtmlHelpers.DropdownList("osd_preset", "Preset", this._presetComboList, ""));
            h.Append("<tr><td colspan='2' align='right'><input type='submit' value='Choose...'></td></tr>");
            h.Append("<tr><td colspan='2'>&nbsp;</td></tr></form></table>");

            // now we get the OSD settings
            h.Append("<table width='90%'><form action='/settings/update/osd'>");

            // screen placement
            h.Append("<tr><th colspan='2'><b>Screen Placement</b></th></tr>");

            h.Append(ManualHtmlHelpers.DropdownList("default_position", "Screen location",
                "Top Left=topleft|Top Right=topright|Bottom Left=bottomleft|Bottom Right=bottomright",
                SnarlGlobals.MasterSettings.Osd.DefaultPosition.ToString()));

            // The screen values are 0 for "always use primary" and, after that, a 1-based position
            // in Screen.AllScreens.
            h.Append(ManualHtmlHelpers.DropdownList("default_screen", "Screen", this.getScreenList(), SnarlGlobals.MasterSettings.Osd.DefaultScreen.ToString()));

            // size and shape
            h.Append("<tr><th colspan='2'><b>Size and Shape</b></th></tr>");

            // The ranges in these help texts are only shown to the user; GuiUpdateOSD stores
            // whatever number is parsed.
            h.Append(ManualHtmlHelpers.NumberBox("notification_width", "Width",
                SnarlGlobals.MasterSettings.Osd.NotificationWidth.ToString(),
                "Enter a number between 80 and 800 to control how width the notification can be.  Values between 250 and 400 are recommended."));
            h.Append(ManualHtmlHelpers.NumberBox("rounding", "Rounding",
                SnarlGlobals.MasterSettings.OsdContent.Rounding.ToString(),
                "Enter a number between 0 and 40 to control how rounded the edges of the notification are."));
            h.Append(ManualHtmlHelpers.NumberBox("border_size", "Border",
                SnarlGlobals.MasterSettings.OsdContent.BorderSize.ToString(),
                "Enter a number between 1 and 16 to control the space between the notification content and the notification border."));

            // transparency
            h.Append(ManualHtmlHelpers.NumberBox("opacity", "Transparency",
                SnarlGlobals.MasterSettings.Osd.Opacity.ToString(),
                "Enter a percentage value, where 1% is most transparent and 100% is most opaque."));

            // scaling
            h.Append(ManualHtmlHelpers.NumberBox("scaling", "Scaling",
                SnarlGlobals.MasterSettings.Osd.Scaling.ToString(),
                ""));

            // lines
            h.Append(ManualHtmlHelpers.NumberBox("max_lines", "Text limiting",
                SnarlGlobals.MasterSettings.Osd.MaxLines.ToString(),
                "Enter a value between 1 and 8 to limit the notification text to that number of lines.  Enter zero to unlimit the number of lines of text allowed."));

            // icon
            h.Append("<tr><th colspan='2'><b>Icon</b></th></tr>");

            h.Append(ManualHtmlHelpers.NumberBox("icon_size", "Size",
                SnarlGlobals.MasterSettings.OsdContent.IconSize.ToString(),
                "Enter a value (in pixels) between 8 and 256."));

            h.Append(ManualHtmlHelpers.DropdownList("icon_h_align", "Horizontal Position",
                "Left=left|Right=right",
                SnarlGlobals.MasterSettings.OsdContent.IconHorizAlign));

            h.Append(ManualHtmlHelpers.DropdownList("icon_v_align", "Vertical Position",
                "Top=top|Middle=middle|Bottom=bottom",
                SnarlGlobals.MasterSettings.OsdContent.IconVertAlign));

            // shading
            h.Append("<tr><th colspan='2'><b>Shading</b></th></tr>");

            // The option values here ("none", "top", "bottom") are stored as-is in Shading.Type
            // and written to the "shading" key.
            h.Append(ManualHtmlHelpers.DropdownList("shading", "Type",
                "None=none|Top to bottom=top|Bottom to top=bottom",
                SnarlGlobals.MasterSettings.OsdContent.Shading.Type));
            h.Append(ManualHtmlHelpers.TextBox("shading_start_colour", "Start Colour",
                SnarlGlobals.MasterSettings.OsdContent.Shading.StartColour, ""));
            h.Append(ManualHtmlHelpers.TextBox("shading_end_colour", "End Colour",
                SnarlGlobals.MasterSettings.OsdContent.Shading.EndColour, ""));
            
            // glass
            h.Append("<tr><th colspan='2'><b>Glass Effect</b></th></tr>");

            // Glass.Size holds one of these option values, and BuildOsdDotRc writes it to the
            // "glass" key.
            h.Append(ManualHtmlHelpers.DropdownList("glass", "Size",
                "None=none|Very Small=xsmall|Small=small|Medium=medium|Large=large",
                SnarlGlobals.MasterSettings.OsdContent.Glass.Size));
            h.Append(ManualHtmlHelpers.DropdownList("glass_type", "Type",
                "Hard=hard|Soft=soft",
                SnarlGlobals.MasterSettings.OsdContent.Glass.Type));

            // colours
            h.Append("<tr><th colspan='2'><b>Colour</b></th></tr>");

            h.Append(ManualHtmlHelpers.TextBox("background-colour", "Background",
                SnarlGlobals.MasterSettings.OsdContent.Colours.Background, ""));
            h.Append(ManualHtmlHelpers.TextBox("title-colour", "Title",
                SnarlGlobals.MasterSettings.OsdContent.Colours.Title, ""));
            h.Append(ManualHtmlHelpers.TextBox("text-colour", "Text",
                SnarlGlobals.MasterSettings.OsdContent.Colours.Text, ""));

            // separator
            h.Append("<tr><th colspan='2'><b>Separator</b></th></tr>");
            h.Append(ManualHtmlHelpers.DropdownList("separator", "Type",
                "None=none|Single=single|Etched=etched",
                SnarlGlobals.MasterSettings.OsdContent.Separator));
            
            // Separator colour is a free text box with no format check before it reaches osd.rc.
            h.Append(ManualHtmlHelpers.TextBox("separator-colour", "Colour",
                SnarlGlobals.MasterSettings.OsdContent.SeparatorColour,
                "This only applies if the separator type is 'Single'"));
            
            // font
            h.Append("<tr><th colspan='2'><b>Font</b></th></tr>");
            // Each picker emits repeated title-font or text-font fields in a fixed order, which
            // GuiUpdateOSD decodes by position.
            h.Append(fontPicker("title", "Title", ""));
            h.Append(fontPicker("text", "Text", ""));
            
            // the end
            return h.ToString();
        }

        //----------------------------------------------------------------------
        //  getScreenList
        //
        //  Format an option list of all the available screens.
        //----------------------------------------------------------------------
        private string getScreenList()
        {
            // The first option is added by hand so that value 0 is always present, even when no
            // screens are reported.
            var opz = new StringBuilder();
            opz.Append("(Always use primary screen)=0|");
            int count = 0;
        
            // Screen details are traced every time the settings page is built.
            Trace.WriteLine("-Screen details----");
            foreach (Screen scrn in Screen.AllScreens)
            {
                count++;
                // Screens are numbered in enumeration order; with two screens where the second is
                // primary, the list becomes "(Always use primary screen)=0|Screen 1=1|Screen 2
                // (Primary)=2".
                opz.AppendFormat("Screen {0}{1}={0}|", count.ToString(), scrn.Primary ? " (Primary)" : "");

                Trace.WriteLine("Device Name: " + scrn.DeviceName);
                Trace.WriteLine("Bounds: " + scrn.Bounds.ToString());
                Trace.WriteLine("Type: " + scrn.GetType().ToString());
                Trace.WriteLine("Working Area: " + scrn.WorkingArea.ToString());
                Trace.WriteLine("Primary Screen: " + scrn.Primary.ToString());
            }
            Trace.WriteLine("-------------------");

            // Removes the '|' left after the last entry, which is always there because the first
            // option ends with one.
            return opz.ToString().TrimEnd(new char[] { '|' });
        }

        //----------------------------------------------------------------------
        //  fontPicker
        //----------------------------------------------------------------------
        private string fontPicker(string setting, string text, string subText)
        {
            var html = new StringBuilder();
            html.AppendFormat("<tr><td>{0}", text);
            // Both callers pass an empty subText, so the note paragraph is never emitted from this
            // class.
            if (subText != "")
            {
                html.AppendFormat("<p class='small'><b>{0}</b></p>", subText);
            }

            html.Append("</td>");

            string fontSetting = "";
            var fontList = new List<string>();
            // Installed font families are enumerated again on every call, so the list reflects
            // fonts present at render time.
            InstalledFontCollection installedFonts = new InstalledFontCollection();

            foreach (System.Drawing.FontFamily font in installedFonts.Families)
            {
                fontList.Add(font.Name);
            }

            html.Append("<td><table width='100%'>");

            OsdContentFontPack fonts;
            if (setting == "title")
            {
                fonts = SnarlGlobals.MasterSettings.OsdContent.TitleFont;
            }
            else
            {
                fonts = SnarlGlobals.MasterSettings.OsdContent.TextFont;
            }

            fontSetting = setting + "-font";
            // Name must be non-null; both sides are lowercased so the saved font is preselected
            // whatever its case.
            var curFont = fonts.Name.ToLower();
            
            // name
            html.AppendFormat("<tr><td colspan='2'><select name='{0}'>", fontSetting);
            foreach (var font in fontList)
            {
                // Option values are lowercased names, which is why GuiUpdateOSD stores font names
                // in lowercase.
                html.AppendFormat("<option value='{0}'{1}>{2}</option>", font.ToLower(), (font.ToLower() == curFont ? " selected" : ""), font);
            }
            html.Append("</select></td></tr>");

            // point size
            html.AppendFormat("<tr><td colspan='2'><input type='text' size='2' name='{0}' value='{1}'></td></tr>", fontSetting, fonts.PointSize.ToString());
             
            // bold
            html.AppendFormat("<tr><td><input type='hidden' value='0' name='{0}'>", fontSetting);
            html.AppendFormat("<input type='checkbox' name='{0}' value='1'{1}></td><td width='95%'><b>Bold</b></td></tr>", fontSetting, fonts.Bold ? " checked" : "");

            // italic
            html.AppendFormat("<tr><td><input type='hidden' value='0' name='{0}'>", fontSetting);
            html.AppendFormat("<input type='checkbox' name='{0}' value='1'{1}></td><td width='95%'><b>Italic</b></td></tr>", fontSetting, fonts.Italic ? " checked" : "");

            // all caps
            html.AppendFormat("<tr><td><input type='hidden' value='0' name='{0}'>", fontSetting);
            html.AppendFormat("<input type='checkbox' name='{0}' value='1'{1}></td><td width='95%'><b>All Caps</b></td></tr>", fontSetting, fonts.AllCaps ? " checked" : "");

            html.Append("</table>");
            html.Append("</td></tr>");

            return html.ToString();
        }

        //======================================================================
        //  Notification list services
        //======================================================================
        private List<Notification> _notifications = new List<Notification>();
        /// <summary>
        /// Returns the live list instance, so callers see and can change the same entries this
        /// class searches.
        /// </summary>
        public List<Notification> Notifications { get { return _notifications; } }
        /// <summary>
        /// Set by Start; stays empty until then, and the preset scan fails on an empty path.
        /// </summary>
        private string _presetPath = "";
        /// <summary>
        /// Rebuilt by getOsdPresets on each call and rendered by GuiOSDPage.
        /// </summary>
        private string _presetComboList = "";
        private string _settingsPath = "";

        /// <summary>
        /// Add a notification to the collection
        /// </summary>
        /// <param name="notification"></param>
        public SnarlResult Add(Notification notification)
        {
            // handle UID replacement
            if (!String.IsNullOrEmpty(notification.UidToReplace) && !notification.App.IsProtected)
            {
                // Replacement applies only when UidToReplace is set and the app is not protected.
                // It hides the active notification with the same app signature and UID, gives the
                // new one that UID if it has none, and then goes on to the normal add below; a
                // protected app falls through to the UID branch.
                Notification target = this._notifications.Find(r => r.App.Signature == notification.App.Signature && r.Uid == notification.UidToReplace && r.IsActive);
                if (target != null)
                {
                    this.Hide(target);
                    if (String.IsNullOrEmpty(notification.Uid))
                    {
                        notification.Uid = notification.UidToReplace;
                    }
                }
            }
            // handle coalesced updates
            else if (!String.IsNullOrEmpty(notification.Uid))
            {
                // An active notification from the same app with the same UID has its content
                // updated in place, and the result carries that existing target; the incoming
                // object is never added to the list.
                Notification target = this._notifications.Find(r => r.App.Signature == notification.App.Signature && r.Uid == notification.Uid && r.IsActive);
                if (target != null)
                {
                    target.Update(notification.ContentPrivate);
                    return new SnarlResult(SnarlStatusCodes.Updated, "Notification updated", target);
                }
            }
            else if (String.IsNullOrEmpty(notification.Uid))
            {
                // This branch is reached only when Uid is empty. An active notification from the
                // same app with the same event id absorbs the new one through SetCoalesced, and
                // the result carries the incoming notification, not the target. Event must be
                // non-null on both.
                Notification target = this._notifications.Find(r => r.App.Signature == notification.App.Signature && r.Event.Id == notification.Event.Id && r.IsActive);
                if (target != null)
                {
                    target.SetCoalesced(notification);
                    return new SnarlResult(SnarlStatusCodes.CoalescedExisting, "Existing notification still on-screen", notification);
                }
            }

            // Contains uses Notification equality, so submitting an object already in the list
            // refreshes it when active instead of adding it twice; the sound plays only for newly
            // added entries.
            if (this._notifications.Contains(notification))
            {
                if (notification.IsActive)
                {
                    notification.Update(notification.ContentPrivate);
                }
            }
            else
            {
                this._notifications.Add(notification);
                notification.PlaySound();
            }

            // The notification stays in the list even when sending to the OSD fails, and in that
            // case the failure result is returned unchanged; success is reported as Created.
            SnarlResult result = notification.SendToOSD();
            if (result.Success)
            {
                result = new SnarlResult(SnarlSupport.SnarlStatusCodes.Created, "Notification created", notification);
            }

            return result;
        }

        public SnarlStatusCodes IsVisible(Request request)
        {
            Notification n = null;
            SnarlStatusCodes result = this.Find(request, out n);
            if (result == SnarlStatusCodes.Success)
            {
                // The OSD is queried with the private GUID, never the public one, and its integer
                // reply is cast straight to a status code.
                result = (SnarlStatusCodes)OSD.Send("nv?guid=" + n.PrivateGuid, (int)SnarlGlobals.mainWindow.hWnd);
            }
            return result;
        }

        /// <summary>
        /// Find a Notification by GUID
        /// </summary>
        public SnarlResult Find(string guid, string password, out Notification notification)
        {
            notification = null;
            // Unlike the Request-based lookup, this matches inactive notifications too; the first
            // match in insertion order wins.
            Notification target = this._notifications.Find(r => r.PublicGuid == guid);
            if (target == null)
            {
                return new SnarlResult(SnarlStatusCodes.NotificationNotFound, String.Format("Notification '{0}' not found", guid));
            }

            // The out parameter is set only when the password matches, so callers can test it to
            // tell success from authentication failure.
            if (target.PasswordMatches(password))
            {
                notification = target;
                return new SnarlResult(SnarlStatusCodes.Success, "");
            }
            return new SnarlResult(SnarlStatusCodes.AuthenticationFailure, "Incorrect password provided");
        }
        /// <summary>
        /// Find a Notification by UID
        /// </summary>
        public SnarlResult Find(string appId, string uid, string password, out Notification notification)
        {
            notification = null;
            // The search also ignores IsActive, so an older inactive entry with the same UID and
            // app is returned before a newer one.
            Notification target = this._notifications.Find(r => r.Uid == uid && r.App.Signature == appId);
            {
                if (target == null)
                {
                    return new SnarlResult(SnarlStatusCodes.NotificationNotFound, String.Format("Notification '{0}/{1}' not found", appId, uid));
                }
            }

            if (target.PasswordMatches(password))
            {
                notification = target;
                return new SnarlResult(SnarlStatusCodes.Success, "");
            }
            return new SnarlResult(SnarlStatusCodes.AuthenticationFailure, "Incorrect password provided");
        }

        /// <summary>
        /// Find a Notification based upon a Request object
        /// </summary>
        public SnarlStatusCodes Find(Request request, out Notification notification)
        {
            notification = null;
            // The guid key wins over uid, and uid wins over token; only active notifications
            // match, and a request with none of the three keys returns ArgMissing.
            if (request.ContainsKey("guid"))
            {
                notification = this._notifications.Find(r => r.PublicGuid == request.SafeGetValue("guid", "") && r.IsActive);
            }
            else if (request.ContainsKey("uid"))
            {
                // A request without an app id is matched against the SpecialSignatures.Snarl
                // signature.
                string sig = request.AppIdMissing ? SpecialSignatures.Snarl : request.AppSignature;
                notification = this._notifications.Find(r => r.Uid == request.UID && r.App.Signature == sig && r.IsActive);
            }
            else if (request.ContainsKey("token"))
            {
                notification = this._notifications.Find(r => r.Token == request.Token && r.IsActive);
            }
            else
            {
                return SnarlStatusCodes.ArgMissing;
            }

            // do the find
            if (notification != null)
            {
                // The password check is a plain string equality against the password of the
                // notification's original request, so two null passwords match.
                if (notification.Request.Password == request.Password)
                {
                    return SnarlStatusCodes.Success;
                }
                return SnarlStatusCodes.AuthenticationFailure;
            }

            return SnarlStatusCodes.NotificationNotFound;
        }

        public SnarlStatusCodes LegacyUpdate(Request request)
        {
            Notification notification = null;
            SnarlStatusCodes result = this.Find(request, out notification);
            if (result == SnarlStatusCodes.Success)
            {
                // The command is "nu?guid=" plus the private GUID, followed by each content pair
                // passed through MakeSnarlFriendly; content title=Hi on guid abc gives
                // "nu?guid=abc&title=Hi".
                result = (SnarlStatusCodes)OSD.Send(String.Format("nu?guid={0}&{1}", notification.PrivateGuid, String.Join("&", request.ContentUseWithCare.ConvertAll(e => e.Key + "=" + General.MakeSnarlFriendly(e.Value)))), (int)SnarlGlobals.mainWindow.hWnd);
            }
            return result;
        }

        /// <summary>
        /// Hide a notification
        /// </summary>
        public SnarlResult Hide(string guid, string password)
        {
            Notification target = null;
            SnarlResult result = this.Find(guid, password, out target);
            // target is non-null only when Find succeeded, so a not-found or password failure
            // result is returned unchanged; on success the status code is replaced with the OSD
            // reply to "xn".
            if (target != null)
            {
                result.StatusCode = (SnarlStatusCodes)OSD.Send("xn?guid=" + target.PrivateGuid, (int)SnarlGlobals.mainWindow.hWnd);
            }
            return result;
        }
        public SnarlResult Hide(string appId, string uid, string password)
        {
            Notification target = null;
            SnarlResult result = this.Find(appId, uid, password, out target);
            if (target != null)
            {
                // Same as the GUID overload, except the lookup is by UID and app id and also
                // matches inactive notifications.
                result.StatusCode = (SnarlStatusCodes)OSD.Send("xn?guid=" + target.PrivateGuid, (int)SnarlGlobals.mainWindow.hWnd);
            }
            return result;
        }

        public SnarlStatusCodes Hide(Request request)
        {
            Notification n = null;
            SnarlStatusCodes result = this.Find(request, out n);
            if (result == SnarlStatusCodes.Success)
            {
                // This overload hides through Notification.Hide, while the string overloads send
                // "xn" to the OSD themselves.
                result = this.Hide(n);
            }
            return result;
        }
        public SnarlStatusCodes Hide(Notification n)
        {
            return n.Hide();
        }

        public void HideAll()
        {
            // A single "xa" message goes to the OSD; the list and each notification's state are
            // not touched here.
            OSD.Send("xa", (int)SnarlGlobals.mainWindow.hWnd);
        }

        //----------------------------------------------------------------------
        //  Replay
        //----------------------------------------------------------------------
        public SnarlStatusCodes Replay(string guid)
        {
            SnarlStatusCodes code = SnarlStatusCodes.NotificationNotFound;
            // Replay by public GUID checks neither the password nor IsActive, and runs the
            // notification through the rules roster again.
            Notification n = this.Notifications.Find(r => r.PublicGuid == guid);
            if (n != null)
            {
                code = SnarlGlobals.RulesRoster.Process(n).CompatibleStatusCode;
            }
            return code;
        }

        public SnarlStatusCodes Replay(Request request)
        {
            Notification n = null;
            // Unlike the GUID overload, this goes through the Request-based Find, so the
            // notification must be active and the password must match.
            SnarlStatusCodes code = this.Find(request, out n);
            if (code == SnarlStatusCodes.Success)
            {
                code = SnarlGlobals.RulesRoster.Process(n).CompatibleStatusCode;
            }
            return code;
        }

        //----------------------------------------------------------------------
        //  OSD
        //----------------------------------------------------------------------

        public void HandleOSDCallback(OSDNotificationCodes callback, int token, int extra)
        {
            // The first notification with the OSD token gets the converted callback code and the
            // extra value; a callback for an unknown token is ignored.
            Notification n = this._notifications.Find(r => r.Token == token);
            if (n != null)
            {
                n.HandleCallback(OSD.ConvertToStatusCode(callback), extra);
            }
        }
    }
}
