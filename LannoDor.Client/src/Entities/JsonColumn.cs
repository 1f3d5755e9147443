using Newtonsoft.Json;

namespace LannoDor.Client.Entities
{
    /// <summary>
    /// An object kept in a text column as JSON. The object read from the column is kept, so changes
    /// made to it are in the JSON the column is next written with.
    /// </summary>
    internal sealed class JsonColumn<T> where T : class
    {
        private string _json;
        private T _value;

        public string Json
        {
            get => _value != null ? JsonConvert.SerializeObject(_value) : _json;
            set
            {
                _json = value;
                _value = null;
            }
        }

        public T Value
        {
            get => _value ??= string.IsNullOrEmpty(_json) ? null : JsonConvert.DeserializeObject<T>(_json);
            set
            {
                _value = value;
                _json = null;
            }
        }
    }
}
