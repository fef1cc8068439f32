/*
 * Runs automation job elements (laser, scan head, scan controller, port, serial-port, wait and
 * job-settings actions) as single-list steps on a scan controller. `DoRebuild` marks the holder
 * ignored when its tile is skipped. `DoPrepareLists` dispatches on the element's runtime type, has
 * the element write its instruction into the parent list, and returns the instruction id.
 * `DoExecute` then runs the first allocated list and notifies the listener delegate. Several cases
 * only apply when the element's controller is this executor's scan controller, or its IO or serial
 * controller, so elements bound to other hardware fall through to later cases.
 */
using System;
using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.VectorGraphicElement;
using InstructionProperties = System.ValueTuple<System.Guid, bool>;
using OBNELIN.Marker.JobElement.Plugin;
using OBNELIN.Shared;

namespace OBNELIN.Marker.Job.Executor.JobElementExecutor
{
    internal class AutomationJobElementExecutor : BaseJobElementExecutor
    {
        /// <summary>
        /// A skipped tile flags the whole holder as ignored instead of preparing anything for it.
        /// </summary>
        protected override void DoRebuild()
        {
            var tile = ProcessingHolder.TileItem;
            if (tile != null && tile.IsSkipped)
            {
                ProcessingHolder.IsIgnored = true;
            }
        }

        /// <summary>
        /// `itemOffset` and `itemCount` are not used here, since an automation always prepares as
        /// one unit.
        /// </summary>
        protected override Guid DoPrepareLists(int itemOffset = 0, int itemCount = int.MaxValue)
        {
            // Automations are built into a single list, so any executor set up for multiple lists
            // is rejected before anything is written.
            if (!IsSingleList) { throw new ApplicationException("Invalid job element executor for an on-host execution."); }

            var jobElement = this.ProcessingHolder.JobElementHolder.JobElement;
            
            Guid instructionId = Guid.Empty;
            // The first matching case wins, so the generic-inheritance cases are tested before the
            // port and serial cases. A write-port automation whose controller is not this IO
            // controller skips its case and reaches the default dynamic call.
            switch (jobElement)
            {
                // handle special cases of DefaultConfigurationAutomation singletons
                case ILaserAutomation automation when jobElement.GetType().InheritsFrom(typeof(BaseOnHardwareAutomation<>)).Item1:
                    instructionId = ExecuteHardwareAutomation((BaseOnHardwareAutomation<Guid>)automation);
                    break;
                case IScanHeadAutomation automation when jobElement.GetType().InheritsFrom(typeof(BaseOnHardwareAutomation<>)).Item1:
                    instructionId = ExecuteHardwareAutomation((BaseOnHardwareAutomation<Guid>)automation);
                    break;
                // Unlike the laser and scan-head cases, this one also requires the automation's
                // controller to be this executor's scan controller.
                case IScanControllerAutomation automation when jobElement.GetType().InheritsFrom(typeof(BaseOnHardwareAutomation<>)).Item1 && automation.Controller == ScanController:
                    instructionId = ExecuteHardwareAutomation((BaseOnHardwareAutomation<Guid>)automation);
                    break;
                // Port and serial writes match against the scan controller's IO and serial
                // sub-controllers rather than the scan controller itself.
                case BaseWritePortAutomation automation when automation.Controller == ScanController.IOController:
                    instructionId = ExecuteHardwareAutomation(automation);
                    break;
                case BaseWriteSerialPortAutomation automation when automation.Controller == ScanController.SerialController:
                    instructionId = ExecuteHardwareAutomation(automation);
                    break;
                // Wait automations take no IO-port condition, so they call `Execute` directly with
                // the holder and parent list.
                case BaseWaitForExternalStartAutomation waitForExternalStartAutomation:
                    instructionId = ((BaseOnHardwareAutomation<InstructionProperties>)waitForExternalStartAutomation).Execute(ProcessingHolder.JobElementHolder, ParentListGuid);
                    break;
                case BaseWaitPortAutomation waitPortAutomation:
                    instructionId = ((BaseOnHardwareAutomation<InstructionProperties>)waitPortAutomation).Execute(ProcessingHolder.JobElementHolder, ParentListGuid);
                    break;
                case JobSettingsAutomation jobSettingsAutomation when jobSettingsAutomation.Controller == ScanController:
                    instructionId = jobSettingsAutomation.Execute(ProcessingHolder.JobElementHolder, ParentListGuid);
                    // The job's content that follows is prepared into this master list, whose
                    // head and tail (the card's loop) wrap it.
                    ParentAllocationInfo.MasterId = instructionId;
                    break;
                // Another scan controller's job settings.
                case JobSettingsAutomation _:
                    // No instruction is built, so `Guid.Empty` is returned.
                    break;
                default:
                    // The call is bound at runtime to whatever `Execute` overload the concrete
                    // element offers. Its result is discarded, so `instructionId` stays
                    // `Guid.Empty` for these elements.
                    dynamic temp = jobElement;
                    temp.Execute(ProcessingHolder.JobElementHolder, ParentListGuid);
                    break;
            }
            return instructionId;
        }

        /// <summary>
        /// Expects `DoPrepareLists` and allocation to have filled `ListIDs` with at least one id.
        /// </summary>
        protected override void DoExecute()
        {
            var listId = AllocationInfo.ListIDs[0];
            ScanController.ExecuteList(listId, true, CancellationToken);
            
            
            // The listener is told only after `ExecuteList` returns.
            JobElementExecuteListCalledDelegate?.Invoke(JobElement);
        }

        /// <summary>
        /// Shared by the hardware cases: resolves the IO-port condition for this element and passes
        /// it with the parent list to the automation.
        /// </summary>
        private Guid ExecuteHardwareAutomation(BaseOnHardwareAutomation<Guid> automation)
        {
            var ioCondition = ResolveIOPortCondition();
            var instructionId = automation.Execute(ProcessingHolder.JobElementHolder, ioCondition, ParentListGuid);
            return instructionId;
        }

        /// <summary>
        /// Automations draw nothing, so they report no bounding box.
        /// </summary>
        protected internal override Cuboid GetBoundingBox(dmat4 transformation) => null;
    }
}
