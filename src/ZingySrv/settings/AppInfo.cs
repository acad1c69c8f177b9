/*
 * Holds the node's persisted identity: type, a generated id and a creation time, written to disk
 * as BSON encoded in Base64 text and read back the same way. Deserialize overwrites the
 * initializer values with the stored ones, so the id created on first save persists; both
 * directions use TypeNameHandling.Auto.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using System;
using System.IO;

namespace ZingySrv.settings
{
    public class AppInfo
    {
        public AppType appType { get; set; }

        /// <summary>
        /// Format D gives the 36-character hyphenated GUID form.
        /// </summary>
        public string id { get; set; } = System.Guid.NewGuid().ToString("D");

        /// <summary>
        /// Local time, set when the object is constructed.
        /// </summary>
        public DateTime createDate { get; set; } = DateTime.Now;


        public static AppInfo Deserialize(string path)
        {
            // The whole file must be valid Base64, otherwise Convert.FromBase64String throws.
            var allbytes = Convert.FromBase64String(File.ReadAllText(path));
            AppInfo app;

            using (var stream = new MemoryStream(allbytes))
            using (var reader = new BsonDataReader(stream))
            {
                var serializer = new JsonSerializer();
                serializer.TypeNameHandling = TypeNameHandling.Auto;

                app = serializer.Deserialize<AppInfo>(reader);
            }

            return app;
        }

        public void SerializeAndSave(string path)
        {
            // File.CreateText replaces any existing file.
            using (StreamWriter writetext = File.CreateText(path ?? ""))
            using (MemoryStream memoryStream = new MemoryStream())
            using (BsonDataWriter writer = new BsonDataWriter(memoryStream))
            {
                var serializer = new JsonSerializer();
                serializer.TypeNameHandling = TypeNameHandling.Auto;
                serializer.Serialize(writer, this);

                // The BSON bytes become a single Base64 line, the format Deserialize expects.
                var str64 = Convert.ToBase64String(memoryStream.ToArray());
                writetext.Write(str64);
                writetext.Flush();
            }


        }
    }
}
