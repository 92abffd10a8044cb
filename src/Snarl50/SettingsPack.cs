/*
 * Binds an object to an IniFile under an id: the constructors store the object, the file and the
 * id, then read the object's public instance members by reflection.
 */
namespace Snarl50
{
    using System.Reflection;

    public class SettingsPack
    {
        private IniFile _ini;
        private object _object;

        public SettingsPack(object obj, string filename, string guid) : this(obj, new IniFile(filename), guid) { }

        private string _guid = "";
        /// <summary>
        /// A null object or file returns at once and leaves every field unset.
        /// </summary>
        public SettingsPack(object obj, IniFile iniFile, string guid)
        {
            if (obj == null || iniFile == null)
            {
                return;
            }

            this._ini = iniFile;
            this._object = obj;
            this._guid = guid;

            MemberInfo[] members = obj.GetType().GetMembers(BindingFlags.Instance | BindingFlags.Public);

            foreach (MemberInfo info in members)
            {
            }
        }
    }
}
