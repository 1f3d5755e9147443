// Replaces MvvmCross for this project: the JSON (de)serializer that the app registers.
namespace MvvmCross.Base
{
    public interface IMvxJsonConverter
    {
        string SerializeObject(object toSerialise);

        T DeserializeObject<T>(string inputText);
    }
}
