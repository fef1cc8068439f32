using System;
using System.Windows.Controls;
using OBNELIN.Marker.Common.TextGenerator;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using OBNELIN.Marker.VectorGraphicElement.Barcode;

namespace OBNELIN.MarkerPlugin.JobElements
{
    /// <summary>
    /// A markable barcode: the geometry is the barcode the profile describes for its Data. With a
    /// Source, each run takes the next value of that generator as the data.
    /// </summary>
    [PluginMetadata("Barcode", "Barcode or matrix code of a text")]
    public class MarkableBarcode : BaseMarkableVectorGraphic
    {
        private BaseBarcodeProfile _barcodeProfile = new QrCodeProfile();
        private BaseTextGenerator _textGenerator;

        public BaseBarcodeProfile BarcodeProfile
        {
            get => _barcodeProfile;
            set => UpdateField(ref _barcodeProfile, value);
        }

        public BaseTextGenerator Source
        {
            get => _textGenerator;
            set
            {
                UpdateField(ref _textGenerator, value);
                IsDynamic = value is not null;
            }
        }

        public override void Initialize() => BuildContent();

        protected override void BuildContent()
        {
            lock (DirtyFlagLocker)
            {
                // Empty data builds nothing.
                if (string.IsNullOrEmpty(BarcodeProfile?.Data)) return;
                VectorGraphicEngine.CreateBarcode(BarcodeProfile, out _, out _);
            }
        }

        protected override void DoUpdateDynamicContent(bool preUpdate, Guid? simulationID)
        {
            if (_textGenerator == null) return;
            BarcodeProfile.Data = _textGenerator.GetNextValue(false, preUpdate, simulationID);
            IsDirty = true;
        }

        /// <summary>The barcode has no settings view of its own.</summary>
        protected override Control DoShowUI(JobElementHolder jobElementHolder, string id) => null;

        protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
        {
        }
    }
}
