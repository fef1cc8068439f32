/*
 * Turns JSON into the concrete barcode profile named by its Type property. The enum value picks
 * which subclass to create, and the serializer then fills that instance from the same JSON. It
 * only reads, since CanWrite is false and writing uses the serializer's default.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OBNELIN.Marker.VectorGraphicElement.Barcode;

namespace OBNELIN.Marker.Job.Serialization
{
    internal class BarcodeProfileJsonConverter : JsonConverter
    {
        public override bool CanWrite => false;

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;

            var jobject = JObject.Load(reader);

            // Type must be present; it is read with the default serializer, not the one passed in.
            BarcodeType type = jobject["Type"].ToObject<BarcodeType>();
            // Any BarcodeType value not listed here falls back to GenericBarcodeProfile instead of
            // failing.
            BaseBarcodeProfile barcodeProfile = type switch
            {
                BarcodeType.DataMatrix => new DataMatrixProfile(),
                BarcodeType.MicroQr => new MicroQrCodeProfile(),
                BarcodeType.QrCode => new QrCodeProfile(),
                BarcodeType.Code128 => new Code128Profile(),
                BarcodeType.CodablockF => new CodablockFProfile(),
                BarcodeType.Code2Of5Interleaved => new Code2Of5Profile(),
                BarcodeType.Code39 => new CodeProfile(),
                BarcodeType.Ean => new EanProfile(),
                BarcodeType.Gs1DataBar => new Gs1DataBarProfile(),
                BarcodeType.Pdf417 => new Pdf417Profile(),
                BarcodeType.MicroPdf417 => new MicroPdf417Profile(),
                BarcodeType.PostalIndicia => new PostalCodeProfile(),
                BarcodeType.Upc => new UpcProfile(),
                _ => new GenericBarcodeProfile()
            };

            // Populate fills the created object directly; deserializing it as its own type would
            // come back into this converter, since CanConvert accepts every subclass.
            serializer.Populate(jobject.CreateReader(), barcodeProfile);
            return barcodeProfile;
        }

        /// <summary>
        /// Also matches the concrete profile types, so a property typed as a subclass is still
        /// routed through the Type switch.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return typeof(BaseBarcodeProfile).IsAssignableFrom(objectType);
        }
    }
}
