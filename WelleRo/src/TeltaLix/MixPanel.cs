/*
 * Builds one analytics event when constructed, with the token, the current Unix time in whole
 * seconds, and the IP and realm when they are not null. Callers may add to the public properties
 * before calling Execute. Execute serializes the event name and the properties as JSON,
 * Base64-encodes its UTF-8 bytes and uploads that as the form field "data".
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace WelleRo.TeltaLix
{
    /// <summary>
    /// One analytics event for MixPanel's track endpoint; callers add to its properties before it
    /// is executed.
    /// </summary>
    public class MixPanel : IExecutable
    {
        private const string TrackUrl = "https://api.mixpanel.com/track";
        private readonly string eventName;

        public readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public MixPanel(string eventName, string token, IPAddress ip, string realm)
        {
            this.eventName = eventName;
            properties.Add("token", token);
            // Seconds since 1970-01-01 UTC, cut to a whole number; for example, 1.9 s after that
            // moment gives 1.
            properties.Add("time", (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds);
            if (ip != null)
                properties.Add("ip", ip.ToString());
            if (realm != null)
                properties.Add("realm", realm);
        }

        /// <summary>
        /// The endpoint answers 1 when it accepted the event and 0 when not.
        /// </summary>
        public async Task<bool> Execute()
        {
            var json = JsonConvert.SerializeObject(new Dictionary<string, object> { { "event", eventName }, { "properties", properties } });
            using (var client = new System.Net.WebClient())
            {
                var answer = await client.UploadValuesTaskAsync(TrackUrl, new NameValueCollection { { "data", Convert.ToBase64String(Encoding.UTF8.GetBytes(json)) } }).ConfigureAwait(false);
                // Trim drops whitespace around the answer, so "1\n" still counts as accepted.
                return Encoding.UTF8.GetString(answer).Trim() == "1";
            }
        }

        public override string ToString()
        {
            return eventName;
        }
    }
}
