/*
 * Plain data model for the firmware description JSON, filled by Open through Json.NET.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Text;

namespace GCHawkFirmwareUpgrader.Models
{
    public class FirmwareConfig
    {        
        public int Version { get; set; }
        public string MainVersion { get; set; }
        public string FileName { get; set; }
        public string BuildConfiguration { get; set; }
        public string BuildDate { get; set; }
        public string DeviceModelNumber { get; set; }
        public string DevUpgradeVersion { get; set; }
        public string DevUpdateFileName { get; set; }

        public static FirmwareConfig Open(Stream stream)
        {
            var serializer = new JsonSerializer();

            // leaveOpen keeps the stream usable afterwards and leaves its disposal to the caller.
            // Text is read as UTF-8 unless a byte order mark selects another encoding, for example
            // UTF-16.
            using (var sr = new StreamReader(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
               detectEncodingFromByteOrderMarks: true, bufferSize: 1024, leaveOpen: true))
            using (JsonReader reader = new JsonTextReader(sr))
            {
                // Properties absent from the JSON keep their defaults, 0 or null.
                return serializer.Deserialize<FirmwareConfig>(reader);
            }
        }
    }
}
