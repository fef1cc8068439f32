/*
 * Reads a System.Version stored as an object of integer fields named Major, Minor, Build and
 * Revision, choosing the Version constructor according to which trailing parts are negative.
 * Writing is not supported.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace OBNELIN.Marker.Job.Serialization
{
    class VersionJsonConverter : JsonConverter
    {
        public override bool CanWrite
            => false;

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotImplementedException();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A version of two or three parts stores -1 for the missing ones, which the Version
            // constructor refuses, so they are left out.
            var dictionary = serializer.Deserialize<Dictionary<String, int>>(reader);
            // Build -1 gives 1.2 whatever Revision holds; Build 3 with Revision -1 gives 1.2.3;
            // four non-negative parts give 1.2.3.4. Major, Minor and Build must be present, and
            // Revision too unless Build is negative, or the indexer throws KeyNotFoundException.
            var version = dictionary["Build"] < 0
                ? new Version(dictionary["Major"], dictionary["Minor"])
                : dictionary["Revision"] < 0
                    ? new Version(dictionary["Major"], dictionary["Minor"], dictionary["Build"])
                    : new Version(dictionary["Major"], dictionary["Minor"], dictionary["Build"], dictionary["Revision"]);
            return version;
        }

        public override bool CanConvert(Type objectType)
        {
            return typeof(Version) == objectType;
        }
    }
}
