/*
 * Declares what an image source must provide: a name and editable label, a setup control, string
 * configuration, device calibration storage, and acquisition of an ImageContainer from an
 * AcquisitionConfig, with cancellation and an Acquired event.
 */
using System;
using System.Windows.Controls;

namespace OBNELIN.ScanfieldManager
{
    public interface IImageProvider
    {
        // info
        string Name { get; }
        string Label { set; get; }
        UserControl SetupControl { get; }

        // acquisition
        event EventHandler Acquired;
        void Init();
        void Shutdown();
        void Reset();
        string GetConfig();
        void SetConfig(string configuration);
        DeviceCalibration RetrieveDeviceCalibration();
        void StoreDeviceCalibration(DeviceCalibration calibration);
        ImageContainer Acquire(AcquisitionConfig config);		
        void Cancel();
    }
}
