/*
 * Plain holder for one application setting: name, label, hint, default and current value, a type
 * and an extra data string. Constructors fill the fields, and callers can also set them directly
 * because all of them are public.
 */
namespace syvodex.Snarl.AppSettings
{
    using System;

    public class Setting
    {
        public string Name = "";
        public string Label = "";
        public string Hint = "";
        public string Data = "";
        public string DefaultValue = "";
        public string Value = "";
        public SettingType Type;

        public Setting() { }

        /// <summary>
        /// Same as the full constructor, with Data set to "".
        /// </summary>
        public Setting(SettingType type, string name, string label, string hint, string defaultValue, string currentValue)
            : this(type, name, label, hint, defaultValue, currentValue, "")
        {
        }

        public Setting(SettingType type, string name, string label, string hint, string defaultValue, string currentValue, string data)
        {
            this.Type = type;
            this.Name = name;
            this.Label = label;
            this.Hint = hint;
            this.Data = data;
            this.DefaultValue = defaultValue;
            this.Value = currentValue;
        }
    }
}
