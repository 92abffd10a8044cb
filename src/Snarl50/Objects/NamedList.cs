/*
 * A string-to-string map that serialises as a JSON object. It offers a lookup that falls back to a
 * default, and it can copy string-valued properties from any object into itself.
 */
using System;
using System.Collections.Generic;
using Melon;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SnarlSupport;

namespace Snarl50.Objects {

    /*	inherits from Dictionary so it can be serialised as an object
     */

    public class NamedList : Dictionary<string,string> {

	    public NamedList() {
	    }

	    public string ValueOf(string key,string alt = "") {
		    string value = alt;
            if (ContainsKey(key)) value = this[key];
            return value;
        }

        /// <summary>
        /// Only top-level string properties are copied, overwriting keys with the same name; for
        /// example, { a: "x", b: 5 } sets only a. A null argument leaves the map unchanged.
        /// </summary>
        public void UpdateFrom(object o) {
            if (o == null) return;
            JObject  jo = JObject.FromObject(o);
            foreach (KeyValuePair<string,JToken> pair in jo) {
                if (pair.Value.Type == JTokenType.String) this[pair.Key] = pair.Value.ToString();
            }
        }

	    public override string ToString() {
            return JsonConvert.SerializeObject(this,Newtonsoft.Json.Formatting.Indented);
	    }
    }

}
