/*
 * Converts [DataContract] objects to and from UTF-8 JSON, as strings or files, with
 * DataContractJsonSerializer. The desktop app and the worker both use it, so job data and results
 * written by one are read back by the other.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace RevitDowngrader.Shared {

    /// <summary>JSON классов [DataContract] в UTF-8: файлы model.json, сопоставления, итога задания и текст задания.</summary>
    public static class Json {

        /// <summary>
        /// Written as UTF-8 without a byte-order mark.
        /// </summary>
        public static void Save<T>(string path, T value) => File.WriteAllText(path, ToText(value), new UTF8Encoding(false));

        public static T Load<T>(string path) => FromText<T>(File.ReadAllText(path, Encoding.UTF8));

        public static string ToText<T>(T value) {
            using (var ms = new MemoryStream()) {
                new DataContractJsonSerializer(typeof(T)).WriteObject(ms, value);
                // DataContractJsonSerializer writes UTF-8 bytes to the stream, and they are
                // decoded back into a string here.
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        public static T FromText<T>(string text) {
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(text)))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(ms);
        }
    }
}
