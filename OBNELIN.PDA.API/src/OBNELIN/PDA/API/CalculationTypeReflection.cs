/*
 * Builds the protobuf file descriptor for calculation_type.proto once, from an embedded serialized
 * form, and exposes it through Descriptor. The file declares only the CalculationType enum, with
 * no message classes, and it imports no other descriptor.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace OBNELIN.PDA.API {

    /// <summary>Holder for reflection information generated from calculation_type.proto</summary>
    public static class CalculationTypeReflection {

        #region Descriptor
        /// <summary>File descriptor for calculation_type.proto</summary>
        public static pbr::FileDescriptor Descriptor {
            // Reading this property is what runs the static constructor, so the first read pays
            // the decoding cost and every later read returns the same instance.
            get { return descriptor; }
        }
        private static pbr::FileDescriptor descriptor;

        static CalculationTypeReflection() {
            // string.Concat rejoins the pieces into one Base64 text before decoding; the pieces
            // mean nothing apart, and changing any one of them breaks parsing of the whole
            // descriptor.
            byte[] descriptorData = global::System.Convert.FromBase64String(
                string.Concat(
                  "ChZjYWxjdWxhdGlvbl90eXBlLnByb3RvEg9SQVlMQVNFLlBEQS5BUEkqwQMK",
                  "D0NhbGN1bGF0aW9uVHlwZRISCg5DVF9VTlNQRUNJRklFRBAAEhIKDkNUX1ZF",
                  "TE9DSVRZXzJEEAESEgoOQ1RfVkVMT0NJVFlfM0QQAhISCg5DVF9TVUJUUkFD",
                  "VElPThADEg8KC0NUX0FERElUSU9OEAQSFQoRQ1RfTVVMVElQTElDQVRJT04Q",
                  "BRIPCgtDVF9ESVZJU0lPThAGEhEKDUNUX0RFUklWQVRJT04QBxILCgdDVF9D",
                  "T1BZEAgSFgoSQ1RfVElNRVNISUZUX0VER0VTEAkSEAoMQ1RfU1VNTUFUSU9O",
                  "EAoSDgoKQ1RfQVZFUkFHRRALEhMKD0NUX0FDQ0VMRVJBVElPThAMEgsKB0NU",
                  "X0pFUksQDRISCg5DVF9YWURFVklBVElPThAOEgoKBkNUX1BUNhAPEhYKEkNU",
                  "X1NJR05BTF9CSVRfTUFTSxAQEhUKEUNUX01PVklOR19BVkVSQUdFEBESFAoQ",
                  "Q1RfWFlERVZJQVRJT05fMRAUEhUKEUNUX1pFUk9fUEhBU0VfUFQyEBUSDAoI",
                  "Q1RfQ09VTlQQFhIPCgtDVF9JTl9SQU5HRRAXEg4KCkNUX1VOS05PV04QY2IG",
                  "cHJvdG8z"));
            // The empty array means no imported descriptors, and the type info binds the
            // CalculationType enum with no extensions and no message classes.
            descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
                new pbr::FileDescriptor[] { },
                new pbr::GeneratedClrTypeInfo(new[] {typeof(global::OBNELIN.PDA.API.CalculationType), }, null, null));
        }
        #endregion

    }
}

#endregion Designer generated code
