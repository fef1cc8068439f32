#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace OBNELIN.PDA.API {

  #region Messages
  /// <summary>
  /// Static holder whose only state is the file descriptor. Because the class declares an explicit
  /// static constructor, the runtime runs that constructor at the first access to any of its static
  /// members rather than at some earlier point. That makes reading Descriptor the moment the whole
  /// descriptor, and its dependencies, gets built.
  /// </summary>
  public static class ConfigurationReflection {

    #region Descriptor
    /// <summary>
    /// Holds the built descriptor; it stays null only until the static constructor finishes and is
    /// never reassigned afterwards. No other member writes to it, so the reference handed out by
    /// Descriptor is fixed for the life of the application domain.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// Public entry point for protobuf reflection over this file's messages, such as looking up
    /// message types, field names or oneofs by descriptor. The first read runs the static
    /// constructor, which decodes the bytes and builds the descriptor. Later reads just return the
    /// stored reference with no further work.
    /// </summary>
    public static pbr::FileDescriptor Descriptor {
      // Returns the field without a lock or null check. The runtime finishes the static
      // constructor before any thread's access to this getter continues, so a caller never sees
      // the field before it is assigned. If construction threw, the getter is never reached and
      // the access fails with a TypeInitializationException instead.
      get { return descriptor; }
    }

    /// <summary>
    /// Runs once per application domain, at the first access to Descriptor. It first decodes the
    /// descriptor bytes and then builds the FileDescriptor from them, and that order is required
    /// because the build call consumes the decoded array. If either step throws, the runtime wraps
    /// the error in a TypeInitializationException. The class then stays unusable for the rest of
    /// the process, and every later access rethrows that same error.
    /// </summary>
    static ConfigurationReflection() {
      // string.Concat joins all the pieces into one Base64 text before anything is decoded, so
      // only the joined text has to be valid Base64. The split points between pieces carry no
      // meaning. If the joined text has an invalid length or character, Convert.FromBase64String
      // throws a FormatException, which surfaces as a type-initialization failure. Changing any
      // piece changes the serialized descriptor that the class table below must line up with.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChNjb25maWd1cmF0aW9uLnByb3RvEg9SQVlMQVNFLlBEQS5BUEkaHmdvb2ds",
            "ZS9wcm90b2J1Zi93cmFwcGVycy5wcm90bxoKYmFzZS5wcm90bxoVYnVpbHRf",
            "aW5fc2lnbmFsLnByb3RvGhZjYWxjdWxhdGlvbl90eXBlLnByb3RvGhd0cmln",
            "Z2VyX29uX3NpZ25hbC5wcm90bxoYdHJpZ2dlcl9vZmZfc2lnbmFsLnByb3Rv",
            "GhJ0cmlnZ2VyX21vZGUucHJvdG8aC2Vycm9yLnByb3RvGh5jdXN0b21fdHJp",
            "Z2dlcl9jb25kaXRpb24ucHJvdG8iFQoTR2V0UGRhQ29uZmlnUmVxdWVzdCIU",
            "ChJTYXZlUGRhQ29uZmlnUmVwbHkiFAoSRW5hYmxlU2lnbmFsc1JlcGx5IhUK",
            "E0Rpc2FibGVTaWduYWxzUmVwbHkiFgoUQ2FsaWJyYXRlVGltaW5nUmVwbHki",
            "HQobUmVzZXRUaW1pbmdDYWxpYnJhdGlvblJlcGx5IhoKGEdldFNlcnZpY2VE",
            "ZXRhaWxzUmVxdWVzdCKOAQoXR2V0U2VydmljZURldGFpbHNSZXBsYXkSRAoG",
            "VmFsdWVzGAEgAygLMjQuUkFZTEFTRS5QREEuQVBJLkdldFNlcnZpY2VEZXRh",
            "aWxzUmVwbGF5LlZhbHVlc0VudHJ5Gi0KC1ZhbHVlc0VudHJ5EgsKA2tleRgB",
            "IAEoCRINCgV2YWx1ZRgCIAEoCToCOAEiOgoNVmlydHVhbFNpZ25hbBIpCgNr",
            "ZXkYASABKAsyHC5nb29nbGUucHJvdG9idWYuU3RyaW5nVmFsdWUi0gEKE1Zp",
            "cnR1YWxTaWduYWxDb25maWcSNQoLY2FsY3VsYXRpb24YASABKA4yIC5SQVlM",
            "QVNFLlBEQS5BUEkuQ2FsY3VsYXRpb25UeXBlEi4KDWlucHV0X3NpZ25hbHMY",
            "AiADKAsyFy5SQVlMQVNFLlBEQS5BUEkuU2lnbmFsEj8KEGlucHV0X3BhcmFt",
            "ZXRlcnMYAyABKAsyIC5SQVlMQVNFLlBEQS5BUEkuSW5wdXRQYXJhbWV0ZXJz",
            "SACIAQFCEwoRX2lucHV0X3BhcmFtZXRlcnMiJQoPSW5wdXRQYXJhbWV0ZXJz",
            "EhIKCnBhcmFtZXRlcnMYASADKAEihwEKBlNpZ25hbBI5Cg9idWlsdF9pbl9z",
            "aWduYWwYASABKA4yHi5SQVlMQVNFLlBEQS5BUEkuQnVpbHRJblNpZ25hbEgA",
            "EjgKDnZpcnR1YWxfc2lnbmFsGAIgASgLMh4uUkFZTEFTRS5QREEuQVBJLlZp",
            "cnR1YWxTaWduYWxIAEIICgZzaWduYWwiLAoLU2NhbGVPZmZzZXQSDQoFc2Nh",
            "bGUYASABKAESDgoGb2Zmc2V0GAIgASgBIosDCgxTaWduYWxUaW1pbmcSMAoR",
            "cHJvcGFnYXRpb25fZGVsYXkYASABKAsyFS5SQVlMQVNFLlBEQS5BUEkuVGlt",
            "ZRItCg50cmFja2luZ19lcnJvchgCIAEoCzIVLlJBWUxBU0UuUERBLkFQSS5U",
            "aW1lEi0KDnRyYW5zZmVyX2RlbGF5GAMgASgLMhUuUkFZTEFTRS5QREEuQVBJ",
            "LlRpbWUSMAoRbWVhc3VyZW1lbnRfZGVsYXkYBCABKAsyFS5SQVlMQVNFLlBE",
            "QS5BUEkuVGltZRIlCgZvZmZzZXQYBSABKAsyFS5SQVlMQVNFLlBEQS5BUEku",
            "VGltZRIuCg9tZWFzdXJlZF90dW5pbmcYBiABKAsyFS5SQVlMQVNFLlBEQS5B",
            "UEkuVGltZRIwChF0eF90cmFuc2Zlcl9kZWxheRgHIAEoCzIVLlJBWUxBU0Uu",
            "UERBLkFQSS5UaW1lEjAKEXJ4X3RyYW5zZmVyX2RlbGF5GAggASgLMhUuUkFZ",
            "TEFTRS5QREEuQVBJLlRpbWUi3gIKDFNpZ25hbENvbmZpZxInCgZzaWduYWwY",
            "ASABKAsyFy5SQVlMQVNFLlBEQS5BUEkuU2lnbmFsEkMKFXZpcnR1YWxfc2ln",
            "bmFsX2NvbmZpZxgCIAEoCzIkLlJBWUxBU0UuUERBLkFQSS5WaXJ0dWFsU2ln",
            "bmFsQ29uZmlnEjEKC2N1c3RvbV9uYW1lGAMgASgLMhwuZ29vZ2xlLnByb3Rv",
            "YnVmLlN0cmluZ1ZhbHVlEhIKCmlzX2VuYWJsZWQYBCABKAgSMgoMc2NhbGVf",
            "b2Zmc2V0GAUgASgLMhwuUkFZTEFTRS5QREEuQVBJLlNjYWxlT2Zmc2V0EioK",
            "BHVuaXQYBiABKAsyHC5nb29nbGUucHJvdG9idWYuU3RyaW5nVmFsdWUSOQoV",
            "aXNfdXNlcl9pbnRlcnBvbGF0aW5nGAcgASgLMhouZ29vZ2xlLnByb3RvYnVm",
            "LkJvb2xWYWx1ZSKHAwoKQ2FyZENvbmZpZxIzCg1jb25uZWN0aW9uX2lkGAEg",
            "ASgLMhwuZ29vZ2xlLnByb3RvYnVmLlN0cmluZ1ZhbHVlEi4KB3NpZ25hbHMY",
            "AiADKAsyHS5SQVlMQVNFLlBEQS5BUEkuU2lnbmFsQ29uZmlnEjsKDnRyaWdn",
            "ZXJfY29uZmlnGAMgASgLMh4uUkFZTEFTRS5QREEuQVBJLlRyaWdnZXJDb25m",
            "aWdIAIgBARI0Cg10aW1pbmdfY29uZmlnGAQgAygLMh0uUkFZTEFTRS5QREEu",
            "QVBJLlRpbWluZ0NvbmZpZxIwCgtwbG90X2NvbmZpZxgFIAMoCzIbLlJBWUxB",
            "U0UuUERBLkFQSS5QbG90Q29uZmlnEhMKBmRvbWFpbhgGIAEoCUgBiAEBEiIK",
            "FWFwcGx5X3RpbWluZ19pbl90cmFjZRgHIAEoCEgCiAEBQhEKD190cmlnZ2Vy",
            "X2NvbmZpZ0IJCgdfZG9tYWluQhgKFl9hcHBseV90aW1pbmdfaW5fdHJhY2Ui",
            "fQoMVGltaW5nQ29uZmlnEjcKD2J1aWxkX2luX3NpZ25hbBgBIAEoDjIeLlJB",
            "WUxBU0UuUERBLkFQSS5CdWlsdEluU2lnbmFsEjQKDXNpZ25hbF90aW1pbmcY",
            "AiABKAsyHS5SQVlMQVNFLlBEQS5BUEkuU2lnbmFsVGltaW5nIlMKClBsb3RD",
            "b25maWcSNwoPYnVpbGRfaW5fc2lnbmFsGAEgASgOMh4uUkFZTEFTRS5QREEu",
            "QVBJLkJ1aWx0SW5TaWduYWwSDAoEcGxvdBgCIAEoCSKrBgoNVHJpZ2dlckNv",
            "bmZpZxIzCglvbl9zaWduYWwYASABKA4yIC5SQVlMQVNFLlBEQS5BUEkuVHJp",
            "Z2dlck9uU2lnbmFsEjUKCm9mZl9zaWduYWwYAiABKA4yIS5SQVlMQVNFLlBE",
            "QS5BUEkuVHJpZ2dlck9mZlNpZ25hbBIuCghvbl92YWx1ZRgDIAEoCzIcLmdv",
            "b2dsZS5wcm90b2J1Zi5Eb3VibGVWYWx1ZRIvCglvZmZfdmFsdWUYBCABKAsy",
            "HC5nb29nbGUucHJvdG9idWYuRG91YmxlVmFsdWUSMAoRdHJpZ2dlcl9vZmZf",
            "ZGVsYXkYBSABKAsyFS5SQVlMQVNFLlBEQS5BUEkuVGltZRIqCgRtb2RlGAYg",
            "ASgOMhwuUkFZTEFTRS5QREEuQVBJLlRyaWdnZXJNb2RlEioKC3ByZV90cmln",
            "Z2VyGAcgASgLMhUuUkFZTEFTRS5QREEuQVBJLlRpbWUSKwoMcG9zdF90cmln",
            "Z2VyGAggASgLMhUuUkFZTEFTRS5QREEuQVBJLlRpbWUSNQoWc3RvcF9hZnRl",
            "cl90cmlnZ2VyX29mZhgJIAEoCzIVLlJBWUxBU0UuUERBLkFQSS5UaW1lEhkK",
            "EUNvbnRpbnVvdXNTZWdtZW50GAogASgIEj8KCWN1c3RvbV9vbhgLIAEoCzIn",
            "LlJBWUxBU0UuUERBLkFQSS5DdXN0b21UcmlnZ2VyQ29uZGl0aW9uSACIAQES",
            "QAoKY3VzdG9tX29mZhgMIAEoCzInLlJBWUxBU0UuUERBLkFQSS5DdXN0b21U",
            "cmlnZ2VyQ29uZGl0aW9uSAGIAQESGgoSdXNlX2N1c3RvbV90cmlnZ2VyGA0g",
            "ASgIEh0KFXVzZV9jdXN0b21fdHJpZ2dlcl9vbhgOIAEoCBIeChZ1c2VfY3Vz",
            "dG9tX3RyaWdnZXJfb2ZmGA8gASgIEiMKG3VzZV9zZWdlbWVudF9maWxlX3Nw",
            "bGl0dGluZxgQIAEoCBIkChxzZWdlbWVudF9maWxlX3NwbGl0dGluZ19wYXRo",
            "GBEgASgJQgwKCl9jdXN0b21fb25CDQoLX2N1c3RvbV9vZmYimwEKFERlZmxl",
            "Y3Rpb25Vbml0Q29uZmlnEhUKDXNlcmlhbF9udW1iZXIYASABKAUSFgoOYXJ0",
            "aWNsZV9udW1iZXIYAiABKAUSKQoKcnhfeF9kZWxheRgDIAEoCzIVLlJBWUxB",
            "U0UuUERBLkFQSS5UaW1lEikKCnJ4X3lfZGVsYXkYBCABKAsyFS5SQVlMQVNF",
            "LlBEQS5BUEkuVGltZSKPAQoSQ2FyZENvbmZpZ3VyYXRpb25zEjEKDGNhcmRf",
            "Y29uZmlncxgBIAMoCzIbLlJBWUxBU0UuUERBLkFQSS5DYXJkQ29uZmlnEkYK",
            "F2RlZmxlY3Rpb25fdW5pdF9jb25maWdzGAIgAygLMiUuUkFZTEFTRS5QREEu",
            "QVBJLkRlZmxlY3Rpb25Vbml0Q29uZmlnIpUBChFHZXRQZGFDb25maWdSZXBs",
            "eRI4ChNjYXJkX2NvbmZpZ3VyYXRpb25zGAEgAygLMhsuUkFZTEFTRS5QREEu",
            "QVBJLkNhcmRDb25maWcSRgoXZGVmbGVjdGlvbl91bml0X2NvbmZpZ3MYAiAD",
            "KAsyJS5SQVlMQVNFLlBEQS5BUEkuRGVmbGVjdGlvblVuaXRDb25maWcirQEK",
            "E1NldFBkYUNvbmZpZ1JlcXVlc3QSQgoTY2FyZF9jb25maWd1cmF0aW9ucxgB",
            "IAEoCzIjLlJBWUxBU0UuUERBLkFQSS5DYXJkQ29uZmlndXJhdGlvbnNIABIO",
            "CgRwYXRoGAIgASgJSAASOAoOdHJpZ2dlcl9jb25maWcYAyABKAsyHi5SQVlM",
            "QVNFLlBEQS5BUEkuVHJpZ2dlckNvbmZpZ0gAQggKBmNvbmZpZyJCChFTZXRQ",
            "ZGFDb25maWdSZXBseRItCgZzdGF0dXMYASABKAsyHS5SQVlMQVNFLlBEQS5B",
            "UEkuRXJyb3IuU3RhdHVzIiQKFExvYWRQZGFDb25maWdSZXF1ZXN0EgwKBHBh",
            "dGgYASABKAkijgEKEkxvYWRQZGFDb25maWdSZXBseRJAChNjYXJkX2NvbmZp",
            "Z3VyYXRpb25zGAEgASgLMiMuUkFZTEFTRS5QREEuQVBJLkNhcmRDb25maWd1",
            "cmF0aW9ucxI2Cg50cmlnZ2VyX2NvbmZpZxgCIAEoCzIeLlJBWUxBU0UuUERB",
            "LkFQSS5UcmlnZ2VyQ29uZmlnIiQKFFNhdmVQZGFDb25maWdSZXF1ZXN0EgwK",
            "BHBhdGgYASABKAkiZQoURW5hYmxlU2lnbmFsc1JlcXVlc3QSIwoEY2FyZBgB",
            "IAEoCzIVLlJBWUxBU0UuUERBLkFQSS5DYXJkEigKB3NpZ25hbHMYAiADKAsy",
            "Fy5SQVlMQVNFLlBEQS5BUEkuU2lnbmFsImYKFURpc2FibGVTaWduYWxzUmVx",
            "dWVzdBIjCgRjYXJkGAEgASgLMhUuUkFZTEFTRS5QREEuQVBJLkNhcmQSKAoH",
            "c2lnbmFscxgCIAMoCzIXLlJBWUxBU0UuUERBLkFQSS5TaWduYWwiZwoWQ2Fs",
            "aWJyYXRlVGltaW5nUmVxdWVzdBIjCgRjYXJkGAEgASgLMhUuUkFZTEFTRS5Q",
            "REEuQVBJLkNhcmQSDQoFZm9yY2UYAiABKAgSGQoRc2hvd19kZWJ1Z19vdXRw",
            "dXQYAyABKAgiRAodUmVzZXRUaW1pbmdDYWxpYnJhdGlvblJlcXVlc3QSIwoE",
            "Y2FyZBgBIAEoCzIVLlJBWUxBU0UuUERBLkFQSS5DYXJkMv8GCg1Db25maWd1",
            "cmF0aW9uElgKDEdldFBkYUNvbmZpZxIkLlJBWUxBU0UuUERBLkFQSS5HZXRQ",
            "ZGFDb25maWdSZXF1ZXN0GiIuUkFZTEFTRS5QREEuQVBJLkdldFBkYUNvbmZp",
            "Z1JlcGx5ElgKDFNldFBkYUNvbmZpZxIkLlJBWUxBU0UuUERBLkFQSS5TZXRQ",
            "ZGFDb25maWdSZXF1ZXN0GiIuUkFZTEFTRS5QREEuQVBJLlNldFBkYUNvbmZp",
            "Z1JlcGx5ElsKDUxvYWRQZGFDb25maWcSJS5SQVlMQVNFLlBEQS5BUEkuTG9h",
            "ZFBkYUNvbmZpZ1JlcXVlc3QaIy5SQVlMQVNFLlBEQS5BUEkuTG9hZFBkYUNv",
            "bmZpZ1JlcGx5ElsKDVNhdmVQZGFDb25maWcSJS5SQVlMQVNFLlBEQS5BUEku",
            "U2F2ZVBkYUNvbmZpZ1JlcXVlc3QaIy5SQVlMQVNFLlBEQS5BUEkuU2F2ZVBk",
            "YUNvbmZpZ1JlcGx5ElsKDUVuYWJsZVNpZ25hbHMSJS5SQVlMQVNFLlBEQS5B",
            "UEkuRW5hYmxlU2lnbmFsc1JlcXVlc3QaIy5SQVlMQVNFLlBEQS5BUEkuRW5h",
            "YmxlU2lnbmFsc1JlcGx5El4KDkRpc2FibGVTaWduYWxzEiYuUkFZTEFTRS5Q",
            "REEuQVBJLkRpc2FibGVTaWduYWxzUmVxdWVzdBokLlJBWUxBU0UuUERBLkFQ",
            "SS5EaXNhYmxlU2lnbmFsc1JlcGx5EmEKD0NhbGlicmF0ZVRpbWluZxInLlJB",
            "WUxBU0UuUERBLkFQSS5DYWxpYnJhdGVUaW1pbmdSZXF1ZXN0GiUuUkFZTEFT",
            "RS5QREEuQVBJLkNhbGlicmF0ZVRpbWluZ1JlcGx5EnYKFlJlc2V0VGltaW5n",
            "Q2FsaWJyYXRpb24SLi5SQVlMQVNFLlBEQS5BUEkuUmVzZXRUaW1pbmdDYWxp",
            "YnJhdGlvblJlcXVlc3QaLC5SQVlMQVNFLlBEQS5BUEkuUmVzZXRUaW1pbmdD",
            "YWxpYnJhdGlvblJlcGx5EmgKEUdldFNlcnZpY2VEZXRhaWxzEikuUkFZTEFT",
            "RS5QREEuQVBJLkdldFNlcnZpY2VEZXRhaWxzUmVxdWVzdBooLlJBWUxBU0Uu",
            "UERBLkFQSS5HZXRTZXJ2aWNlRGV0YWlsc1JlcGxheWIGcHJvdG8z"));
      // Builds the descriptor from the bytes, the dependency array and a type table. Reading each
      // dependency's Descriptor property runs that class's own static constructor first, so those
      // descriptors exist before this one is built. The outer GeneratedClrTypeInfo passes null for
      // enums and extensions and then lists 31 message entries. The table is matched by position:
      // the first entry, GetPdaConfigRequest, binds to the first message in the serialized
      // descriptor, and so on in order. Reordering, adding or removing entries without matching
      // the bytes therefore binds classes to the wrong messages.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Google.Protobuf.WellKnownTypes.WrappersReflection.Descriptor, global::OBNELIN.PDA.API.BaseReflection.Descriptor, global::OBNELIN.PDA.API.BuiltInSignalReflection.Descriptor, global::OBNELIN.PDA.API.CalculationTypeReflection.Descriptor, global::OBNELIN.PDA.API.TriggerOnSignalReflection.Descriptor, global::OBNELIN.PDA.API.TriggerOffSignalReflection.Descriptor, global::OBNELIN.PDA.API.TriggerModeReflection.Descriptor, global::OBNELIN.PDA.API.Error.ErrorReflection.Descriptor, global::OBNELIN.PDA.API.CustomTriggerConditionReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::OBNELIN.PDA.API.GetPdaConfigRequest), global::OBNELIN.PDA.API.GetPdaConfigRequest.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::OBNELIN.PDA.API.SavePdaConfigReply), global::OBNELIN.PDA.API.SavePdaConfigReply.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::OBNELIN.PDA.API.EnableSignalsReply), global::OBNELIN.PDA.API.EnableSignalsReply.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::OBNELIN.PDA.API.DisableSignalsReply), global::OBNELIN.PDA.API.DisableSignalsReply.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::OBNELIN.PDA.API.CalibrateTimingReply), global::OBNELIN.PDA.API.CalibrateTimingReply.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::OBNELIN.PDA.API.ResetTimingCalibrationReply), global::OBNELIN.PDA.API.ResetTimingCalibrationReply.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::OBNELIN.PDA.API.GetServiceDetailsRequest), global::OBNELIN.PDA.API.GetServiceDetailsRequest.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::OBNELIN.PDA.API.GetServiceDetailsReplay), global::OBNELIN.PDA.API.GetServiceDetailsReplay.Parser, new[]{ "Values" }, null, null, null, new pbr::GeneratedClrTypeInfo[] { null, }),
            new pbr::GeneratedClrTypeInfo(typeof(global::OBNELIN.PDA.API.VirtualSignal), global::OBNELIN.PDA.API.VirtualSignal.Parser, new[]{ "Key" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::OBNELIN.PDA.API.VirtualSignalConfig), global::OBNELIN.PDA.API.VirtualSignalConfig.Parser, new[]{ "Calculation", "InputSignals", "InputParameters" }, new[]{ "InputParameters" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::OBNELIN.PDA.API.InputParameters), global::OBNELIN.PDA.API.InputParameters.Parser, new[]{ "Parameters" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::OBNELIN.PDA.API.Signal), global::OBNELIN.PDA.API.Signal.Parser, new[]{ "BuiltInSignal", "VirtualSignal" }, new[]{ "Signal" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::OBNELIN.PDA.API.ScaleOffset), global::OBNELIN.PDA.API.ScaleOffset.Parser, new[]{ "Scale", "Offset" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::OBNELIN.PDA.API.SignalTiming), global::OBNELIN.PDA.API.SignalTiming.Parser, new[]{ "PropagationDelay", "TrackingError", "TransferDelay", "MeasurementDelay", "Offset", "MeasuredTuning", "TxTransferDelay", "RxTransferDelay" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::OBNELIN.PDA.API.SignalConfig), global::OBNELIN.PDA.API.SignalConfig.Parser, new[]{ "Signal", "VirtualSignalConfig", "CustomName", "IsEnabled", "ScaleOffset", "Unit", "IsUserInterpolating" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::OBNELIN.PDA.API.CardConfig), global::OBNELIN.PDA.API.CardConfig.Parser, new[]{ "ConnectionId", "Signals", "TriggerConfig", "TimingConfig", "PlotConfig", "Domain", "ApplyTimingInTrace" }, new[]{ "TriggerConfig", "Domain", "ApplyTimingInTrace" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::OBNELIN.PDA.API.TimingConfig), global::OBNELIN.PDA.API.TimingConfig.Parser, new[]{ "BuildInSignal", "SignalTiming" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::OBNELIN.PDA.API.PlotConfig), global::OBNELIN.PDA.API.PlotConfig.Parser, new[]{ "BuildInSignal", "Plot" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::OBNELIN.PDA.API.TriggerConfig), global::OBNELIN.PDA.API.TriggerConfig.Parser, new[]{ "OnSignal", "OffSignal", "OnValue", "OffValue", "TriggerOffDelay", "Mode", "PreTrigger", "PostTrigger", "StopAfterTriggerOff", "ContinuousSegment", "CustomOn", "CustomOff", "UseCustomTrigger", "UseCustomTriggerOn", "UseCustomTriggerOff", "UseSegementFileSplitting", "SegementFileSplittingPath" }, new[]{ "CustomOn", "CustomOff" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::OBNELIN.PDA.API.DeflectionUnitConfig), global::OBNELIN.PDA.API.DeflectionUnitConfig.Parser, new[]{ "SerialNumber", "ArticleNumber", "RxXDelay", "RxYDelay" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::OBNELIN.PDA.API.CardConfigurations), global::OBNELIN.PDA.API.CardConfigurations.Parser, new[]{ "CardConfigs", "DeflectionUnitConfigs" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::OBNELIN.PDA.API.GetPdaConfigReply), global::OBNELIN.PDA.API.GetPdaConfigReply.Parser, new[]{ "CardConfigurations", "DeflectionUnitConfigs" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::OBNELIN.PDA.API.SetPdaConfigRequest), global::OBNELIN.PDA.API.SetPdaConfigRequest.Parser, new[]{ "CardConfigurations", "Path", "TriggerConfig" }, new[]{ "Config" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::OBNELIN.PDA.API.SetPdaConfigReply), global::OBNELIN.PDA.API.SetPdaConfigReply.Parser, new[]{ "Status" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::OBNELIN.PDA.API.LoadPdaConfigRequest), global::OBNELIN.PDA.API.LoadPdaConfigRequest.Parser, new[]{ "Path" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::OBNELIN.PDA.API.LoadPdaConfigReply), global::OBNELIN.PDA.API.LoadPdaConfigReply.Parser, new[]{ "CardConfigurations", "TriggerConfig" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::OBNELIN.PDA.API.SavePdaConfigRequest), global::OBNELIN.PDA.API.SavePdaConfigRequest.Parser, new[]{ "Path" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::OBNELIN.PDA.API.EnableSignalsRequest), global::OBNELIN.PDA.API.EnableSignalsRequest.Parser, new[]{ "Card", "Signals" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::OBNELIN.PDA.API.DisableSignalsRequest), global::OBNELIN.PDA.API.DisableSignalsRequest.Parser, new[]{ "Card", "Signals" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::OBNELIN.PDA.API.CalibrateTimingRequest), global::OBNELIN.PDA.API.CalibrateTimingRequest.Parser, new[]{ "Card", "Force", "ShowDebugOutput" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::OBNELIN.PDA.API.ResetTimingCalibrationRequest), global::OBNELIN.PDA.API.ResetTimingCalibrationRequest.Parser, new[]{ "Card" }, null, null, null, null)
          }));
    }
    #endregion
  }
  #endregion

}

#endregion Designer generated code
