using MvvmCross.Base;
using Newtonsoft.Json;

namespace LannoDor.Client.Helpers
{
    /// <summary>
    /// The app's JSON converter (Newtonsoft.Json), registered as IMvxJsonConverter and called
    /// statically where a stored JSON field is read or written.
    /// </summary>
    public class LannoDorMvxJsonConverter : IMvxJsonConverter
    {
        public static string Serialize(object toSerialise)
        {
            return JsonConvert.SerializeObject(toSerialise);
        }

        /// <summary>
        /// Empty input gives default(T).
        /// </summary>
        public static T Deserialize<T>(string inputText)
        {
            return string.IsNullOrEmpty(inputText) ? default : JsonConvert.DeserializeObject<T>(inputText);
        }

        public string SerializeObject(object toSerialise)
        {
            return Serialize(toSerialise);
        }

        public T DeserializeObject<T>(string inputText)
        {
            return Deserialize<T>(inputText);
        }
    }
}
