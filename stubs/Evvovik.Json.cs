// Stand-in for the maker's Evvovik.Json.IJsonUtility (not to be fetched): JSON over an IStream with
// Newtonsoft.Json.
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Thinktecture;
using Thinktecture.IO;

namespace Evvovik.Json
{
    public interface IJsonUtility
    {
        void Serialize(IStream stream, object value, JsonSerializerSettings settings, bool keepStreamOpen);
        T Deserialize<T>(IStream stream, JsonSerializerSettings settings);
    }

    public class JsonUtility : IJsonUtility
    {
        private static readonly Encoding _encoding = new UTF8Encoding(false);

        public void Serialize(IStream stream, object value, JsonSerializerSettings settings, bool keepStreamOpen)
        {
            using (var writer = new StreamWriter(stream.ToImplementation(), _encoding, 4096, keepStreamOpen))
            {
                JsonSerializer.Create(settings).Serialize(writer, value);
            }
        }

        public T Deserialize<T>(IStream stream, JsonSerializerSettings settings)
        {
            using (var reader = new StreamReader(stream.ToImplementation(), _encoding, false, 4096, true))
            using (var jsonReader = new JsonTextReader(reader))
            {
                return JsonSerializer.Create(settings).Deserialize<T>(jsonReader);
            }
        }
    }
}
