/*
 * Holds an application's title, ID and secret read from a JSON object's "title", "appID" and
 * "appSecret" keys; each field stays an empty string unless its read succeeds.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Snarl50.Redirects
{
    class InstapushApp
    {
        public string Title = "";
        public string ID = "";
        public string Secret = "";
        public InstapushApp(string successMessage,string title)
        {
            try
            {
                JObject list = JObject.Parse(successMessage); 
            }
            catch (Exception)
            {
                
             }
        }

        public InstapushApp(JObject app)
        {
            try
            {
                // A missing key throws here and ends the reads, so any fields after it keep their
                // empty defaults.
                Title = app["title"].ToString();
                ID = app["appID"].ToString();
                Secret = app["appSecret"].ToString();
            }
            catch (Exception)
            {

            }
        }

    }
}
