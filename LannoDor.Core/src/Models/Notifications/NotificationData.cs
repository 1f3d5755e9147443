/*
 * Reads notification fields from a string dictionary. Destination parses the "destination" entry
 * into NotificationDestination, GetPayload unescapes the "payload" entry and deserializes it into
 * a requested class type, and Payload returns that entry's raw text. Payload alone checks Data for
 * null and gives the empty string when Data is null or lacks the key.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace LannoDor.Core.Models.Notifications
{
    public class NotificationData
    {
        public IDictionary<string, string> Data { get; set; }

        public NotificationDestination Destination
        {
            get
            {
                string valueName = "destination";
                // A missing key, or a value that TryParse cannot turn into the enum, falls through
                // to NotificationDestination.None; the parse is case-sensitive here.
                if (Data.ContainsKey(valueName) && Enum.TryParse(Data[valueName], out NotificationDestination destination))
                    return destination;

                return NotificationDestination.None;
            }
        }

        public T GetPayload<T>() where T : class
        {
            string valueName = "payload";
            // Without a "payload" key no parsing is attempted, and the method returns default(T),
            // which is null because T is a class.
            if (Data.ContainsKey(valueName))
            {
                // Regex.Unescape first turns escape sequences back into plain characters, so a
                // stored {\"id\":1} is parsed as {"id":1}; NullValueHandling.Ignore leaves
                // properties whose JSON value is null at their defaults.
                T deserializedPayload = JsonConvert.DeserializeObject<T>(Regex.Unescape(Data[valueName]), new JsonSerializerSettings
                                                                                                            {
                                                                                                                NullValueHandling = NullValueHandling.Ignore,
                                                                                                                Error = (sender, args) =>
                                                                                                                        {
                                                                                                                            // Marking each error as handled lets Json.NET skip
                                                                                                                            // the failing member and go on instead of throwing,
                                                                                                                            // so the result can be partly filled or null.
                                                                                                                            sender = null;
                                                                                                                            args.ErrorContext.Handled = true;
                                                                                                                        }
                                                                                                            });
                return deserializedPayload;
            }

            return default(T);
        }

        /// <summary>
        /// Unlike GetPayload, this returns the stored text as is, without unescaping.
        /// </summary>
        public string Payload => (Data != null && Data.ContainsKey("payload")) ? Data["payload"] : string.Empty;
    }
}
