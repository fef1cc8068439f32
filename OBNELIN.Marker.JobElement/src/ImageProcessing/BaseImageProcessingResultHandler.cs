/*
 * Searcher element that also carries a success write-port automation and a success serial
 * write-port automation; it adds no logic of its own.
 */
namespace OBNELIN.Marker.JobElement.ImageProcessing
{
    public abstract class BaseImageProcessingResultHandler : BaseImageProcessingSearcherElement
    {
        protected BaseImageProcessingResultHandler(BaseImageProcessingAutomation imageProcessingAutomation) : base(imageProcessingAutomation)
        {
        }

        public BaseWritePortAutomation SuccessWritePortAutomation { get; set; }
        public BaseWriteSerialPortAutomation SuccessWriteSerialPortAutomation { get; set; }
    }
}
