/*
 * Holds the database connection string section of the settings and rebuilds it from the settings
 * JSON.
 */
using System;
using Newtonsoft.Json.Linq;

namespace AccessControlUI.Settings
{
    public class ConnectionStrings
    {
        /// <summary>
        /// Default for a local SQL Server Express instance using Windows authentication. It applies
        /// whenever the JSON lacks the key or holds a non-string there.
        /// </summary>
        private string _globalConnectionString = "data source=localhost\\sqlexpress;Integrated Security=True;";
        public string GlobalConnectionString
        {
            get { return _globalConnectionString; }
            set
            {
                _globalConnectionString = value;

            }
        }

        /// <summary>
        /// JObject.Parse throws on text that is not a JSON object; AppSettings.Load catches that.
        /// </summary>
        public static ConnectionStrings Parse(string json)
        {
            ConnectionStrings oRet = new ConnectionStrings();

            JObject joSettings = JObject.Parse(json);
            if (joSettings != null)
            {
                JToken jtLayout = joSettings["ConnectionStrings"];
                if (jtLayout != null)
                {
                    JToken jtValue = jtLayout["GlobalConnectionString"];
                    if (jtValue != null && jtValue.Type == JTokenType.String)
                        oRet.GlobalConnectionString = (string)jtValue;
                }
            }

            return oRet;
        }
    }
}
