/*
 * Builds the protobuf file descriptor for streaming.proto on first use and binds it to the C#
 * types that carry its data: the StreamingMode enum and thirteen message classes, from
 * InitializeRequest through Frame and Sample. The static constructor decodes the embedded
 * descriptor bytes and resolves them against the descriptors for the protobuf wrapper types and
 * the Trace file. It then attaches each class's parser and property names so reflection can map
 * descriptor fields to C# properties. Callers only read Descriptor; all the building work runs
 * once, inside the constructor.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace OBNELIN.PDA.API {

    /// <summary>Holder for reflection information generated from streaming.proto</summary>
    public static class StreamingReflection {

        #region Descriptor
        /// <summary>File descriptor for streaming.proto</summary>
        public static pbr::FileDescriptor Descriptor {
            // The first read runs the static constructor, which also forces the wrapper and Trace
            // descriptors to be built, because their Descriptor properties are read as arguments
            // there.
            get { return descriptor; }
        }
        /// <summary>
        /// Set once by the static constructor and never reassigned afterwards, so every caller
        /// shares one descriptor instance.
        /// </summary>
        private static pbr::FileDescriptor descriptor;

        /// <summary>
        /// If decoding or building throws here, the runtime wraps the error in a
        /// TypeInitializationException and leaves the type unusable for the rest of the process, so
        /// every later Descriptor read fails the same way.
        /// </summary>
        static StreamingReflection() {
            // string.Concat joins the Base64 pieces into one text before decoding; the pieces have
            // no meaning apart, and changing any single piece breaks parsing of the whole
            // descriptor.
            byte[] descriptorData = global::System.Convert.FromBase64String(
                string.Concat(
                  "Cg9zdHJlYW1pbmcucHJvdG8SD1JBWUxBU0UuUERBLkFQSRoeZ29vZ2xlL3By",
                  "b3RvYnVmL3dyYXBwZXJzLnByb3RvGgt0cmFjZS5wcm90byLfBAoRSW5pdGlh",
                  "bGl6ZVJlcXVlc3QSEQoJZGV2aWNlX2lkGAEgASgJEjsKDnN0cmVhbWluZ19t",
                  "b2RlGAIgASgOMh4uUkFZTEFTRS5QREEuQVBJLlN0cmVhbWluZ01vZGVIAIgB",
                  "ARI6ChRzdHJlYW1pbmdfdHJhY2VfcGF0aBgDIAEoCzIcLmdvb2dsZS5wcm90",
                  "b2J1Zi5TdHJpbmdWYWx1ZRI1ChBmcmFtZXNfcGVyX3RyYWNlGAQgASgLMhsu",
                  "Z29vZ2xlLnByb3RvYnVmLkludDMyVmFsdWUSOQoUZnJhbWVzX2FmdGVyX3Ry",
                  "aWdnZXIYBSABKAsyGy5nb29nbGUucHJvdG9idWYuSW50MzJWYWx1ZRI9Chht",
                  "YXhfc2ltdWx0YW5lb3VzX3RyaWdnZXIYBiABKAsyGy5nb29nbGUucHJvdG9i",
                  "dWYuSW50MzJWYWx1ZRIaChJjb25kaXRpb25fZGxsX3BhdGgYByABKAkSNAoH",
                  "b3B0aW9ucxgIIAEoCzIeLlJBWUxBU0UuUERBLkFQSS5UcmFjZS5PcHRpb25z",
                  "SAGIAQESUQoQY3VzdG9tX3BhcmFtZXRlchgJIAMoCzI3LlJBWUxBU0UuUERB",
                  "LkFQSS5Jbml0aWFsaXplUmVxdWVzdC5DdXN0b21QYXJhbWV0ZXJFbnRyeRIR",
                  "Cglrbm93bl9rZXkYCiABKAkaNgoUQ3VzdG9tUGFyYW1ldGVyRW50cnkSCwoD",
                  "a2V5GAEgASgJEg0KBXZhbHVlGAIgASgJOgI4AUIRCg9fc3RyZWFtaW5nX21v",
                  "ZGVCCgoIX29wdGlvbnMiEQoPSW5pdGlhbGl6ZVJlcGx5IiwKF1RyaWdnZXJU",
                  "cmFjZVNhdmVSZXF1ZXN0EhEKCWRldmljZV9pZBgBIAEoCSIXChVUcmlnZ2Vy",
                  "VHJhY2VTYXZlUmVwbHkiJgoRU3RhdGlzdGljc1JlcXVlc3QSEQoJZGV2aWNl",
                  "X2lkGAEgASgJIiAKC1dhaXRSZXF1ZXN0EhEKCWRldmljZV9pZBgBIAEoCSIL",
                  "CglXYWl0UmVwbHkiNQogV2FpdEZvckN1cnJlbnRTZWdtZW50U2VudFJlcXVl",
                  "c3QSEQoJZGV2aWNlX2lkGAEgASgJIiAKHldhaXRGb3JDdXJyZW50U2VnbWVu",
                  "dFNlbnRSZXBseSJ4Cg9TdGF0aXN0aWNzUmVwbHkSHgoWZnJhbWVzX3BlbmRp",
                  "bmdfcHJvY2VzcxgBIAEoBBIYChBmcmFtZXNfcHJvY2Vzc2VkGAIgASgEEhMK",
                  "C2ZyYW1lc19zZW50GAMgASgEEhYKDmZyYW1lc19vbl93YWl0GAQgASgEIuoB",
                  "Cg9HZXRGcmFtZVJlcXVlc3QSEQoJZGV2aWNlX2lkGAEgASgJEh8KEnRpbWVz",
                  "dGFtcF9pbl90aWNrcxgCIAEoCEgAiAEBEicKGmluY2x1ZGVfdHJpZ2dlcmVk",
                  "X29mZl9lZGdlGAMgASgISAGIAQESJgoZaW5jbHVkZV90cmlnZ2VyZWRfb25f",
                  "ZWRnZRgEIAEoCEgCiAEBQhUKE190aW1lc3RhbXBfaW5fdGlja3NCHQobX2lu",
                  "Y2x1ZGVfdHJpZ2dlcmVkX29mZl9lZGdlQhwKGl9pbmNsdWRlX3RyaWdnZXJl",
                  "ZF9vbl9lZGdlIkkKBUZyYW1lEigKB3NhbXBsZXMYASADKAsyFy5SQVlMQVNF",
                  "LlBEQS5BUEkuU2FtcGxlEhYKDnNlZ21lbnRfbnVtYmVyGAIgASgEIpIBCgZT",
                  "YW1wbGUSFgoJdGltZXN0YW1wGAEgASgBSACIAQESMwoGdmFsdWVzGAIgAygL",
                  "MiMuUkFZTEFTRS5QREEuQVBJLlNhbXBsZS5WYWx1ZXNFbnRyeRotCgtWYWx1",
                  "ZXNFbnRyeRILCgNrZXkYASABKAUSDQoFdmFsdWUYAiABKAE6AjgBQgwKCl90",
                  "aW1lc3RhbXAqrAEKDVN0cmVhbWluZ01vZGUSCwoHU01fTk9ORRAAEgsKB1NN",
                  "X0ZJTEUQARIOCgpTTV9UUklHR0VSEAISGAoUU01fQ09ORElUSU9OX1RPX0ZJ",
                  "TEUQAxIaChZTTV9DT05ESVRJT05fVE9fU1RSRUFNEAQSIwofU01fQ09ORElU",
                  "SU9OX1RPX0ZJTEVfQU5EX1NUUkVBTRAFEhYKElNNX0ZJTEVfQU5EX1NUUkVB",
                  "TRAGMqcECglTdHJlYW1pbmcSUgoKSW5pdGlhbGl6ZRIiLlJBWUxBU0UuUERB",
                  "LkFQSS5Jbml0aWFsaXplUmVxdWVzdBogLlJBWUxBU0UuUERBLkFQSS5Jbml0",
                  "aWFsaXplUmVwbHkSRgoIR2V0RnJhbWUSIC5SQVlMQVNFLlBEQS5BUEkuR2V0",
                  "RnJhbWVSZXF1ZXN0GhYuUkFZTEFTRS5QREEuQVBJLkZyYW1lMAESQAoEV2Fp",
                  "dBIcLlJBWUxBU0UuUERBLkFQSS5XYWl0UmVxdWVzdBoaLlJBWUxBU0UuUERB",
                  "LkFQSS5XYWl0UmVwbHkSfwoZV2FpdEZvckN1cnJlbnRTZWdtZW50U2VudBIx",
                  "LlJBWUxBU0UuUERBLkFQSS5XYWl0Rm9yQ3VycmVudFNlZ21lbnRTZW50UmVx",
                  "dWVzdBovLlJBWUxBU0UuUERBLkFQSS5XYWl0Rm9yQ3VycmVudFNlZ21lbnRT",
                  "ZW50UmVwbHkSZAoQVHJpZ2dlclRyYWNlU2F2ZRIoLlJBWUxBU0UuUERBLkFQ",
                  "SS5UcmlnZ2VyVHJhY2VTYXZlUmVxdWVzdBomLlJBWUxBU0UuUERBLkFQSS5U",
                  "cmlnZ2VyVHJhY2VTYXZlUmVwbHkSVQoNR2V0U3RhdGlzdGljcxIiLlJBWUxB",
                  "U0UuUERBLkFQSS5TdGF0aXN0aWNzUmVxdWVzdBogLlJBWUxBU0UuUERBLkFQ",
                  "SS5TdGF0aXN0aWNzUmVwbHliBnByb3RvMw=="));
            // The dependency array hands over the imported descriptors, which the library uses to
            // resolve the types this file refers to. Each message entry gives the class, its
            // parser, its property names in field order, and its oneof names, which here repeat
            // property names such as StreamingMode, Options, TimestampInTicks and Timestamp.
            // Entries are matched to the descriptor's messages by position, which is why
            // StatisticsReply comes after WaitForCurrentSegmentSentReply, and reordering them
            // would mismatch classes and messages. The single null nested entry on
            // InitializeRequest and Sample stands for a nested type with no class of its own.
            descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
                new pbr::FileDescriptor[] { global::Google.Protobuf.WellKnownTypes.WrappersReflection.Descriptor, global::OBNELIN.PDA.API.Trace.TraceReflection.Descriptor, },
                new pbr::GeneratedClrTypeInfo(new[] {typeof(global::OBNELIN.PDA.API.StreamingMode), }, null, new pbr::GeneratedClrTypeInfo[] {
                  new pbr::GeneratedClrTypeInfo(typeof(global::OBNELIN.PDA.API.InitializeRequest), global::OBNELIN.PDA.API.InitializeRequest.Parser, new[]{ "DeviceId", "StreamingMode", "StreamingTracePath", "FramesPerTrace", "FramesAfterTrigger", "MaxSimultaneousTrigger", "ConditionDllPath", "Options", "CustomParameter", "KnownKey" }, new[]{ "StreamingMode", "Options" }, null, null, new pbr::GeneratedClrTypeInfo[] { null, }),
                  new pbr::GeneratedClrTypeInfo(typeof(global::OBNELIN.PDA.API.InitializeReply), global::OBNELIN.PDA.API.InitializeReply.Parser, null, null, null, null, null),
                  new pbr::GeneratedClrTypeInfo(typeof(global::OBNELIN.PDA.API.TriggerTraceSaveRequest), global::OBNELIN.PDA.API.TriggerTraceSaveRequest.Parser, new[]{ "DeviceId" }, null, null, null, null),
                  new pbr::GeneratedClrTypeInfo(typeof(global::OBNELIN.PDA.API.TriggerTraceSaveReply), global::OBNELIN.PDA.API.TriggerTraceSaveReply.Parser, null, null, null, null, null),
                  new pbr::GeneratedClrTypeInfo(typeof(global::OBNELIN.PDA.API.StatisticsRequest), global::OBNELIN.PDA.API.StatisticsRequest.Parser, new[]{ "DeviceId" }, null, null, null, null),
                  new pbr::GeneratedClrTypeInfo(typeof(global::OBNELIN.PDA.API.WaitRequest), global::OBNELIN.PDA.API.WaitRequest.Parser, new[]{ "DeviceId" }, null, null, null, null),
                  new pbr::GeneratedClrTypeInfo(typeof(global::OBNELIN.PDA.API.WaitReply), global::OBNELIN.PDA.API.WaitReply.Parser, null, null, null, null, null),
                  new pbr::GeneratedClrTypeInfo(typeof(global::OBNELIN.PDA.API.WaitForCurrentSegmentSentRequest), global::OBNELIN.PDA.API.WaitForCurrentSegmentSentRequest.Parser, new[]{ "DeviceId" }, null, null, null, null),
                  new pbr::GeneratedClrTypeInfo(typeof(global::OBNELIN.PDA.API.WaitForCurrentSegmentSentReply), global::OBNELIN.PDA.API.WaitForCurrentSegmentSentReply.Parser, null, null, null, null, null),
                  new pbr::GeneratedClrTypeInfo(typeof(global::OBNELIN.PDA.API.StatisticsReply), global::OBNELIN.PDA.API.StatisticsReply.Parser, new[]{ "FramesPendingProcess", "FramesProcessed", "FramesSent", "FramesOnWait" }, null, null, null, null),
                  new pbr::GeneratedClrTypeInfo(typeof(global::OBNELIN.PDA.API.GetFrameRequest), global::OBNELIN.PDA.API.GetFrameRequest.Parser, new[]{ "DeviceId", "TimestampInTicks", "IncludeTriggeredOffEdge", "IncludeTriggeredOnEdge" }, new[]{ "TimestampInTicks", "IncludeTriggeredOffEdge", "IncludeTriggeredOnEdge" }, null, null, null),
                  new pbr::GeneratedClrTypeInfo(typeof(global::OBNELIN.PDA.API.Frame), global::OBNELIN.PDA.API.Frame.Parser, new[]{ "Samples", "SegmentNumber" }, null, null, null, null),
                  new pbr::GeneratedClrTypeInfo(typeof(global::OBNELIN.PDA.API.Sample), global::OBNELIN.PDA.API.Sample.Parser, new[]{ "Timestamp", "Values" }, new[]{ "Timestamp" }, null, null, new pbr::GeneratedClrTypeInfo[] { null, })
                }));
        }
        #endregion

    }
}

#endregion Designer generated code
