/*
 * Exposes a scan head's model name and numeric article number as bindable properties, raising
 * change notifications only for new values; ToString joins both values.
 */
namespace OBNELIN.MarkerPlugin.Devices.ScanHead
{
    using Prism.Mvvm;

    public class ScanHeadInformationViewModel : BindableBase
    {
        private string _model;
        private uint _articleNumber;

        public string Model
        {
            get => _model;
            set => SetProperty(ref _model, value);
        }

        public uint ArticleNumber
        {
            get => _articleNumber;
            set => SetProperty(ref _articleNumber, value);
        }

        public override string ToString()
        {
            return string.Format("{0}, {1}", Model, ArticleNumber);
        }
    }
}
