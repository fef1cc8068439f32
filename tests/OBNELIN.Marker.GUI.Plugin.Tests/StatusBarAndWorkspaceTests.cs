/*
 * Drives StatusBarViewModel through a Prism EventAggregator and checks
 * WorkspaceConfiguration.UpdateSize. The status bar tests publish events and read the view model's
 * Message and Type, sleeping the thread so an auto-clear interval can pass. The theory runs two
 * multi-head modes over the same three scan heads, one of them disabled.
 */
using GlmSharp;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Events;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Plugin.Views;
using Prism.Events;
using Xunit;

namespace OBNELIN.Marker.GUI.Plugin.Tests
{
    // Pens and device metadata carry WPF colours and icons, so their view models cannot run under
    // Mono; these are the plug-in's rules that can.
    public class StatusBarAndWorkspaceTests
    {
        [Fact]
        public void AStatusBarNotificationClearsAfterItsIntervalOnlyWhenAskedTo()
        {
            var events = new EventAggregator();
            var statusBar = new StatusBarViewModel(events);
            events.GetEvent<AddNotificationEvent>().Publish(new StatusBarNotification { Message = "kept", AutoClear = false, Interval = 10 });
            // Waits well past the interval of 10; with AutoClear false, the message stays.
            Thread.Sleep(100);
            Assert.Equal("kept", statusBar.Message);

            events.GetEvent<AddNotificationEvent>().Publish(new StatusBarNotification { Message = "cleared", AutoClear = true, Interval = 10 });
            Assert.Equal("cleared", statusBar.Message);
            // Gives the auto-clear interval time to elapse, after which Message is null.
            Thread.Sleep(300);
            Assert.Null(statusBar.Message);
        }

        [Fact]
        public void TheMarkingPanesWarningShowsInTheStatusBar()
        {
            var events = new EventAggregator();
            var statusBar = new StatusBarViewModel(events);
            // A string NotifyEvent becomes the status message with the Warning type.
            events.GetEvent<NotifyEvent<string>>().Publish(new NotifyEventArgs<string>("Laser not armed"));
            Assert.Equal("Laser not armed", statusBar.Message);
            Assert.Equal(StatusBarNotification.NotificationType.Warning, statusBar.Type);
        }

        // A changed scan head field reaches the workspaces through WorkspaceConfiguration.UpdateSize
        // (DeviceControllerService.UpdateDevice).
        [Theory]
        [InlineData(MultiHeadMode.IntersectedField, 50, 0, 100, 100)]
        [InlineData(MultiHeadMode.UnifiedField, 50, 0, 300, 100)]
        public void UpdateSizeFitsTheWorkspaceToTheEnabledScanHeads(MultiHeadMode mode, double x, double y, double width, double height)
        {
            var config = new WorkspaceConfiguration { MultiHeadMode = mode };
            config.ScanControllers.Add(new WorkspaceConfiguration.ScanControllerSettings { IsEnabled = true, Offset = new dvec3(0, 0, 0), FieldSize = new dvec3(200, 100, 0) });
            config.ScanControllers.Add(new WorkspaceConfiguration.ScanControllerSettings { IsEnabled = true, Offset = new dvec3(100, 0, 0), FieldSize = new dvec3(200, 100, 0) });
            // The disabled head lies far outside the others, and the expected sizes show it is
            // left out.
            config.ScanControllers.Add(new WorkspaceConfiguration.ScanControllerSettings { IsEnabled = false, Offset = new dvec3(1000, 0, 0), FieldSize = new dvec3(10, 10, 0) });

            config.UpdateSize();

            // With offsets as field centres, the enabled heads span -100..100 and 0..200 in x.
            // Their overlap, 0..100, gives width 100, and their union, -100..200, gives width 300;
            // both are centred at 50. Both heads span -50..50 in y, giving height 100 and y 0.
            Assert.Equal(new dvec3(x, y, 0), config.Workspace.Offset);
            Assert.Equal(new dvec3(width, height, 0), config.Workspace.Size);
        }
    }
}
