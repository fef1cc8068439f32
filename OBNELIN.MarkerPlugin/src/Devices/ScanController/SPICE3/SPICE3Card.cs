/*
 * Turns the card's list callbacks into execution events and drives its GPIO for the IO controller.
 * When a list finishes or reports progress, the callback finds the executing ResetEventHolder for
 * that list ID in _resetEventMap and raises the matching started, slice or finished event; on
 * completion it also sets the holder's event and removes the holder from the maps. Each port
 * write, toggle or wait either acts on the hardware at once through SystemClient and returns
 * Guid.Empty, or, when a parent list GUID is given, builds a command list via CreateContentList,
 * attaches it under that parent with AddToParentList and returns the new list's GUID.
 * SetIODelegates must be called for the IO controller's port calls to reach these methods.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.IOController;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Profile;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.ClientLib;
using OBNELIN.SPICE3.Utils;
using Polarity = OBNELIN.Marker.Device.IOController.Polarity;
using IOVoltage = OBNELIN.Marker.Device.IOController.IOVoltage;

namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3 {
    partial class SPICE3Card : BaseSPICE3Device {
        /// <summary>
        /// Runs when the device reports a list as done. Only the first holder under that ID whose
        /// IsExecuting is set is handled; with none, the callback only traces. A missing map entry
        /// is warned about only for IDs below MasterListOffset.
        /// </summary>
        void ListDoneCallback(ClientAPI clientAPI, int listId) {
            Logger.Trace($"{PluginMetadata.ShortLabel}: Callback listDone #{listId}");
            ResetEventHolder resetEventHolder = null;
            Logger.Trace("Waiting for reset event lock.");
            lock(_resetEventMap) {
                Logger.Trace("Done waiting for reset event lock.");
                if(!_resetEventMap.TryGetValue(listId, out var list) && listId < MasterListOffset)
                    Logger.Warn($"listIdle #{listId} not mapped");
                resetEventHolder = list?.FirstOrDefault(x => x.IsExecuting);
            }
            Logger.Trace($"Preparing running list done callback.");
            if(resetEventHolder != null) {
                Logger.Trace($"Running list done callback. Guid = {resetEventHolder.ListGuid}. List = {resetEventHolder.ListID}. Is executing = {resetEventHolder.IsExecuting}.");
                // The custom list gets only OnCustomExecutionFinished and has IsExecuting cleared
                // here. Every other list first gets OnChildPart with a null child GUID, then
                // OnExecutionFinished.
                if(resetEventHolder.ListGuid == GetCustomListGuid()) {
                    // The handlers run on a separate task and this callback blocks until that task
                    // ends, so they have completed before ResetEvent is set below.
                    Task.Factory.StartNew(() => OnCustomExecutionFinished((resetEventHolder.ListID, resetEventHolder.ListGuid))).Wait();
                    resetEventHolder.IsExecuting = false;
                }
                else
                    Task.Factory.StartNew(() => {
                        OnChildPart(resetEventHolder.ListID, null);
                        OnExecutionFinished((resetEventHolder.ListID, resetEventHolder.ListGuid));
                    }).Wait();
                Logger.Trace($"Resetting list done wait event. Guid = {resetEventHolder.ListGuid}. List = {resetEventHolder.ListID}. Is executing = {resetEventHolder.IsExecuting}.");
                // Releases whoever waits on this list's completion. It comes after the handlers,
                // so a waiter never resumes before the finished events have run.
                resetEventHolder.ResetEvent.Set();
                Logger.Trace($"Waiting for reset event lock for cleaning up.");
                // Cleanup takes the lock again because the map was unlocked while the handlers
                // ran. The ID key is dropped once its last holder is gone, so a later done
                // callback for that ID is ignored unless a new holder was added.
                lock(_resetEventMap) {
                    if(_resetEventMap.ContainsKey(listId)) {
                        Logger.Trace($"Removing reset event holder {listId}. Guid = {resetEventHolder.ListGuid}.");
                        _resetEventMap[listId].Remove(resetEventHolder);
                        if(!_resetEventMap[listId].Any()) {
                            Logger.Trace($"Removing reset event item {listId}. Guid = {resetEventHolder.ListGuid}.");
                            _resetEventMap.TryRemove(listId, out _);
                        }
                    }
                    // The GUID mapping is removed even when the ID key is no longer in
                    // _resetEventMap.
                    _listGuidToListIdMap.TryRemove(resetEventHolder.ListGuid, out _);
                }
            }
            else {
                Logger.Trace($"Ignoring list done callback for list {listId}.");
            }
        }

        /// <summary>
        /// Idle reports matter only for ProcessTrafoListID, whose idle state releases
        /// _trafoSyncIdle; every other list ID is only traced.
        /// </summary>
        void ListIdleCallback(ClientAPI clientAPI, int listId) {
            Logger.Trace($"{PluginMetadata.ShortLabel}: Callback listIdle #{listId}");
            if(listId == ProcessTrafoListID)
                _trafoSyncIdle.Set();
        }

        /// <summary>
        /// Runs on a list progress marker. If the ID belongs to a child, it is first replaced by
        /// the owning list's ID. The slice offset is then stripped to find the executing holder,
        /// while the unstripped ID decides which event fires.
        /// </summary>
        void ProgressCallback(ClientAPI clientAPI, int progressId) {
            Logger.Trace($"{PluginMetadata.ShortLabel}: list {progressId} progress callback");
            Logger.Trace("Waiting for reset event lock.");
            ResetEventHolder resetEventHolder = null;
            // A child's part of a single list reports on its list (MapChildProgress).
            var isChild = _childProgressMap.TryGetValue(progressId, out var child);
            if(isChild)
                progressId = child.ListID;
            // Example: 10005 looks up holder list 5 but, being at least 10000, later counts as a
            // slice start unless it reaches _customCommandID. An ID of 5 looks up list 5 and
            // counts as an execution start.
            var tmpProgressId = progressId >= 10000 ? progressId - 10000 : progressId;  // Remove slice offset
            lock(_resetEventMap) {
                Logger.Trace("Done waiting for reset event lock.");
                if(_resetEventMap.TryGetValue(tmpProgressId, out var list))
                    resetEventHolder = list.FirstOrDefault(x => x.IsExecuting);
                // Returning inside the lock releases it. Progress for a list with no executing
                // holder raises no event.
                if(resetEventHolder == null) {
                    Logger.Trace($"Ignoring progress callback for list {tmpProgressId}.");
                    return;
                }
            }
            // This is checked before the slice range, so an ID at or above _customCommandID raises
            // no event at all, only a trace.
            if(progressId >= _customCommandID) {
                Logger.Trace($"{PluginMetadata.ShortLabel}: custom command callback");
            }
            else if(progressId >= 10000) {
                Logger.Trace($"{PluginMetadata.ShortLabel}: slice-start callback");
                OnSliceStarted((resetEventHolder.ListID, resetEventHolder.ListGuid));
                Logger.Trace("Done do running slice-start callback.");
            }
            else {
                // For a child's marker, OnChildPart announces the child's GUID before the list's
                // OnExecutionStarted fires.
                if(isChild)
                    OnChildPart(child.ListID, child.ChildGuid);
                Logger.Trace($"Running progress callback.");
                Logger.Trace("Do running progress callback.");
                OnExecutionStarted((resetEventHolder.ListID, resetEventHolder.ListGuid));
                Logger.Trace("Done do running progress callback.");
                Logger.Trace($"Done running progress callback.");
            }
        }

        /// <summary>
        /// Attaches a generated list under the parent list registered in _masterListMap. A null or
        /// Guid.Empty parent leaves the list unattached.
        /// </summary>
        internal override void AddToParentList(SPICE3ListWrapper spice3List, Guid? parentListGuid)
        {
            if(!parentListGuid.HasValue || parentListGuid == Guid.Empty)
                return;
            var parentSpice3List = _masterListMap[parentListGuid.Value].Wrapper;
            // The parent chain is rewritten before the add only when the new list has a MasterID
            // other than -1 while its parent's MasterID is -1.
            if(spice3List.MasterID != -1 && parentSpice3List.MasterID == -1) {
                var localParentList = parentSpice3List;
                // Walks upward. For each ancestor it finds the registered list whose
                // ChildListsCopies contains it, removes and re-adds it there, and sets its
                // MasterID to null. The climb stops at the first container whose MasterID is not
                // -1, or when no container is found; a container with MasterID -1 becomes the next
                // ancestor.
                while(true) {
                    var master = _masterListMap.FirstOrDefault(x => x.Value.Wrapper.ChildListsCopies.Contains(localParentList)).Value.Wrapper;
                    if(master != null) {
                        master.RemoveChildList(localParentList);
                        master.AddChildList(localParentList);
                        localParentList.MasterID = null;
                        if(master.MasterID != -1) {
                            break;
                        }
                        localParentList = master;
                    }
                    else {
                        break;
                    }
                }
            }
            // The new list is added last, after any rewrite of the chain above its parent.
            parentSpice3List.AddChildList(spice3List);
        }

        #region Configuration

        /// <summary>
        /// Both flags read the IO controller's special-function settings; the queued waits consult
        /// MarkInProgressEnabled.
        /// </summary>
        public override bool MarkInProgressEnabled => IOController.SpecialFunctions.Mip.IsEnabled;

        public override bool ExecutionInProgressEnabled => IOController.SpecialFunctions.Eip.IsEnabled;

        /// <summary>
        /// Detaches the port read, write, toggle and wait delegates from the IO controller, undoing
        /// those set by SetIODelegates.
        /// </summary>
        internal void DoRemoveIODelegates() {
            IOController.WritePortNDelegate           = null;
            IOController.WritePortDelegate            = null;
            IOController.TogglePortDelegate           = null;
            IOController.WaitForExternalStartDelegate = null;
            IOController.WaitPortDelegate             = null;
            IOController.ReadPortNDelegate            = null;
            IOController.ReadPortDelegate             = null;
        }

        /// <summary>
        /// Routes the IO controller's port operations to this card's GPIO methods until
        /// DoRemoveIODelegates detaches them.
        /// </summary>
        internal void SetIODelegates() {
            IOController.WritePortNDelegate             = WritePortN;
            IOController.WritePortDelegate              = WritePort;
            IOController.TogglePortDelegate             = TogglePort;
            IOController.WaitForExternalStartDelegate   = WaitForExternalStart;
            IOController.WaitPortDelegate               = WaitPort;
            IOController.ReadPortNDelegate              = ReadPortN;
            IOController.ReadPortDelegate               = ReadPort;
            IOController.ApplyPortConfigurationDelegate = ApplyPortConfiguration;
        }

        /// <summary>
        /// Builds one GpioConfig and writes it to the device in a single SetConfig at the end. Port
        /// maps are applied first, then voltage levels, then special functions, so a special
        /// function overrides a mapped pin it shares. If a direction conflict throws, nothing has
        /// been written to the device.
        /// </summary>
        void ApplyPortConfiguration(IList<PortMapItem> portMaps, IOVoltage[] portLevels, SpecialFunctions specialFunctions, bool assignUnusedIOPins) {
            // With assignUnusedIOPins the base is a blank config, so pins not named below are
            // reset. Otherwise the device's current config is read and only the named pins change.
            var gpioConfig = assignUnusedIOPins ? CreateEmptyGpioConfig() : SystemClient.Gpio.GetConfig();
            var configuredDirections = new HashSet<(IOPort Port, int DirectionBlock, IODirection Direction)>();

            foreach(var map in portMaps) {
                var port         = map.PhysicalPort;
                var startBit     = map.LogicalPort.StartingBitOffset;
                var size         = map.LogicalPort.DataSize;
                var portConfig   = gpioConfig.Ports[port];
                var direction    = map.LogicalPort.Direction;
                // On GPIO1 and GPIO2, pins come in two 8-pin blocks, and SetFunction(block, 0) is
                // called for each block the logical port touches. Example: start bit 6 with size 4
                // covers pins 6 to 9, so both block 0 and block 1 are set.
                if(port == IOPort.GPIO1 || port == IOPort.GPIO2) {
                    if(startBit < 8)
                        portConfig.SetFunction(0, 0);
                    if(startBit + size > 8)
                        portConfig.SetFunction(1, 0);
                }

                // Each covered pin gets function 0 and the map's polarity. Laser and scan ports
                // take a direction per pin, while GPIO ports take one per 8-pin block at index bit
                // / 8, so the last map written to a block decides its direction.
                for(var i = 0; i < size; ++i) {
                    portConfig.Functions[startBit+i] = 0;
                    portConfig.Polarities[startBit+i] = map.LogicalPort.Polarity == Polarity.Direct ? OBNELIN.SPICE3.Polarity.Direct : OBNELIN.SPICE3.Polarity.Inverted;
                    if(port == IOPort.LaserPort || port == IOPort.ScanPort)
                        portConfig.Directions[startBit+i] = direction == PortDirection.Out ? IODirection.Out : IODirection.In;
                    else if(port == IOPort.GPIO1 || port == IOPort.GPIO2)
                        portConfig.Directions[(startBit+i) / 8] = direction == PortDirection.Out ? IODirection.Out : IODirection.In;
                }
            }

            // Port levels are indexed by the IOPort value, from 0 up to the array length. V33 and
            // V24 carry over, and any other value becomes V50.
            for( var port = (IOPort)0; (int)port < portLevels.Length; ++port) {
                var portConfig = gpioConfig.Ports[port];
                portConfig.IOLevel = portLevels[(int)port] == IOVoltage.V33 ? OBNELIN.SPICE3.IOVoltage.V33 : portLevels[(int)port] == IOVoltage.V24 ? OBNELIN.SPICE3.IOVoltage.V24 : OBNELIN.SPICE3.IOVoltage.V50; 
            }
            // Special functions with isUsed false are skipped. For a GPIO pin the direction goes
            // to its 8-pin block, and a second used function in the same block asking for the
            // other direction throws; port-map directions are not part of this check.
            foreach(var setting in specialFunctions.GetSettings()) {
                setting.GetPortPin(out var port, out var pin, out var isUsed);
                if(!isUsed)
                    continue;
                var portConfig = gpioConfig.Ports[port];
                portConfig.Functions[pin] = setting.Function;
                if(port == IOPort.GPIO1 || port == IOPort.GPIO2) {
                    var directionBlock = (pin / 8);
                    portConfig.Directions[directionBlock] = setting.Direction;
                    if(configuredDirections.Any(x => x.Port == port && x.DirectionBlock == directionBlock && x.Direction != setting.Direction))
                        throw new ApplicationException($"Cannot set direction for special function \"{setting.Label}\".\nDirections (in/out) for {port} must be identical for the lower and the upper 8 pins.");
                    configuredDirections.Add((port, directionBlock, setting.Direction));
                }
                else if(port == IOPort.LaserPort || port == IOPort.ScanPort)
                    portConfig.Directions[pin] = setting.Direction;
                portConfig.Polarities[pin] = setting.Polarity == Polarity.Direct ? OBNELIN.SPICE3.Polarity.Direct : OBNELIN.SPICE3.Polarity.Inverted;
            }

            SystemClient.Gpio.SetConfig(gpioConfig);
        }

        /// <summary>
        /// Starts every distinct IOPort from CreateDefaultPortConfig, then replaces its direction
        /// and polarity arrays with same-length arrays of default (zero) enum values and sets the
        /// level to V50.
        /// </summary>
        GpioConfig CreateEmptyGpioConfig(){
            var result = new GpioConfig();
            // Distinct drops the repeated values that Enum.GetValues returns for enum members
            // sharing a value, so each port is built once.
            foreach(var port in Enum.GetValues(typeof(IOPort)).Cast<IOPort>().Distinct()) {
                var portConfig = CreateDefaultPortConfig(port);
                portConfig.Directions = new OBNELIN.SPICE3.IODirection[portConfig.Directions.Length];
                portConfig.Polarities = new OBNELIN.SPICE3.Polarity[portConfig.Polarities.Length];
                portConfig.IOLevel = OBNELIN.SPICE3.IOVoltage.V50;
                result.Ports[port] = portConfig;
            }
            return result;
        }

        #endregion

        #region General IO
        
        /// <summary>
        /// Reads the whole physical port and returns only the logical port's starting bit; any
        /// other bits of the logical port are ignored.
        /// </summary>
        bool ReadPortN(PortDefinition port) {
            ValidatePort(port, PortDirection.In, 1);
            var (physicalPort, startBit) = FindPhysicalPort(port);
            var word = SystemClient.Gpio.Read(physicalPort);
            var portValue = (word >> startBit) & 1u;
            return portValue == 1;
        }

        /// <summary>
        /// Returns the logical port's DataSize bits from the physical word, shifted down to bit 0.
        /// </summary>
        uint ReadPort(PortDefinition port) {
            ValidatePort(port, PortDirection.In, 0);
            var (physicalPort, startBit) = FindPhysicalPort(port);
            var word = SystemClient.Gpio.Read(physicalPort);
            var wordLittleEndian = BitConverter.GetBytes(word);
            // On a big-endian machine the bytes are reversed, which swaps the word's byte order;
            // on little-endian the word is unchanged.
            if(!BitConverter.IsLittleEndian) {
                Array.Reverse(wordLittleEndian);
                word = BitConverter.ToUInt32(wordLittleEndian, 0);
            }
            // Bits beyond bit 31 cannot be read, so a field running past the word throws instead
            // of returning a truncated value.
            if(startBit + port.DataSize > 32)
                throw new ApplicationException("Not enough data is available from the port.");
            // Example: start bit 4, size 3, word 0xB5. Shifting gives 0xB, and masking with 0b111
            // gives 3.
            word = (word >> startBit) & ((1u << port.DataSize) - 1u);
            return word;
        }

        /// <summary>
        /// Drives one pin, the logical port's starting bit. With a parent list GUID the action is
        /// queued as a command list; otherwise it happens now and Guid.Empty is returned.
        /// </summary>
        Guid WritePortN(PortDefinition port, bool value, int pulseWidth, int setupTime, IOPortCondition condition, Guid? parentListGuid) { 
            ValidatePort(port, PortDirection.Out, value ? 1u : 0u);
            var (physicalPort,startBit) = FindPhysicalPort(port);
            var mask = 1u << startBit;
            if(parentListGuid.HasValue)
                return PrepareWritePortN(physicalPort, value ? PinAction.Set : PinAction.Clear, mask, pulseWidth, setupTime, condition, parentListGuid);
            else {
                // The event is never set, so WaitOne simply sleeps for its timeout. setupTime and
                // pulseWidth are divided by 1000 and rounded up to whole milliseconds; for
                // example, 1500 waits 2 ms.
                var hWait = new ManualResetEventSlim().WaitHandle;
                // A setup time first drives the pin to the opposite level, waits, then toggles it
                // to the requested one. Example: value true, setup 1500, pulse 500 gives clear,
                // wait 2 ms, set, wait 1 ms, clear.
                if(setupTime > 0) {
                    SystemClient.Gpio.Write(physicalPort, value ? PinAction.Clear : PinAction.Set, mask);
                    hWait.WaitOne(TimeSpan.FromMilliseconds((int)Math.Ceiling((double)setupTime / 1000.0)));
                    SystemClient.Gpio.Write(physicalPort, PinAction.Toggle, mask);
                }
                else
                    SystemClient.Gpio.Write(physicalPort, value ? PinAction.Set : PinAction.Clear, mask);
                // A pulse toggles the pin back after the wait, so the requested level lasts only
                // for pulseWidth.
                if(pulseWidth > 0) {
                    hWait.WaitOne(TimeSpan.FromMilliseconds((int)Math.Ceiling((double)pulseWidth / 1000.0)));
                    SystemClient.Gpio.Write(physicalPort, PinAction.Toggle, mask);
                }
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Writes a multi-bit value. Bits that are 1 in value go to setMask and bits that are 0 go
        /// to clearMask; both are limited to DataSize and shifted to the start bit.
        /// </summary>
        Guid WritePort(PortDefinition port, uint value, int pulseWidth, int setupTime, IOPortCondition condition, Guid? parentListGuid) {
            ValidatePort(port, PortDirection.Out, value);
            var (physicalPort, startBit) = FindPhysicalPort(port);
            // Example: size 4, start bit 8, value 0b0101 gives valueMask 0xF, setMask 0x500 and
            // clearMask 0xA00.
            var valueMask = (1 << port.DataSize) - 1;
            var setMask   = (uint)((value        & valueMask) << startBit);
            var clearMask = (uint)((~value       & valueMask) << startBit);
            if(parentListGuid.HasValue)
                return PrepareWritePort(physicalPort, setMask, clearMask, pulseWidth, setupTime, condition, parentListGuid);
            else {
                var hWait = new ManualResetEventSlim().WaitHandle;
                // With a setup time the inverse value is written first, and toggling both masks
                // after the wait lands on the requested value. In either case the pulse toggle
                // afterwards leaves the inverse of value on the field.
                if(setupTime > 0) {
                    SystemClient.Gpio.Write(physicalPort, PinAction.Clear, setMask);
                    SystemClient.Gpio.Write(physicalPort, PinAction.Set  , clearMask);
                    hWait.WaitOne(TimeSpan.FromMilliseconds((int)Math.Ceiling((double)setupTime / 1000.0)));
                    SystemClient.Gpio.Write(physicalPort, PinAction.Toggle, setMask | clearMask);
                }
                else {
                    SystemClient.Gpio.Write(physicalPort, PinAction.Set, setMask);
                    SystemClient.Gpio.Write(physicalPort, PinAction.Clear, clearMask);
                }
                if(pulseWidth > 0) {
                    hWait.WaitOne(TimeSpan.FromMilliseconds((int)Math.Ceiling((double)pulseWidth / 1000.0)));
                    SystemClient.Gpio.Write(physicalPort, PinAction.Toggle, setMask | clearMask);
                }
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Flips the port's bits that are set in mask. Mask bits above DataSize are dropped before
        /// the shift to the start bit.
        /// </summary>
        Guid TogglePort(PortDefinition port, uint mask, IOPortCondition condition, Guid? parentListGuid)  {
            ValidatePort(port, PortDirection.Out, mask);
            var (physicalPort, startBit) = FindPhysicalPort(port);
            var valueMask = (1 << port.DataSize) - 1;
            var toggleMask = (uint)((mask & valueMask) << startBit);
            if(parentListGuid.HasValue)
                return PrepareTogglePort(physicalPort, toggleMask, condition, parentListGuid);
            else {
                SystemClient.Gpio.Write(physicalPort, PinAction.Toggle, toggleMask);
                return Guid.Empty;

            }
        }

        /// <summary>
        /// Builds the command list for a queued WritePortN using the same sequence as the immediate
        /// path. Here the device sleeps for setupTime and pulseWidth exactly as passed, without the
        /// millisecond conversion, and AppendLaserOff precedes each sleep.
        /// </summary>
        Guid PrepareWritePortN(IOPort port, PinAction pinAction, uint mask, int pulseWidth, int setupTime, IOPortCondition condition, Guid? parentListGuid) {
            var spice3List = CreateContentList(condition, () => {
                var list = new OBNELIN.SPICE3.ClientLib.CommandList();
                if(setupTime > 0) {
                    list.AppendGpioValue(port, pinAction == PinAction.Set ? PinAction.Clear : PinAction.Set, mask);
                    list.AppendLaserOff();
                    list.AppendSleep(setupTime);
                    list.AppendGpioValue(port, PinAction.Toggle, mask);
                }
                else
                    list.AppendGpioValue(port, pinAction, mask);

                if(pulseWidth > 0) {
                    list.AppendLaserOff();
                    list.AppendSleep(pulseWidth);
                    list.AppendGpioValue(port, PinAction.Toggle, mask);
                }
                return list;
            });
            AddToParentList(spice3List, parentListGuid);
            return spice3List.Guid;
        }

        /// <summary>
        /// Queued counterpart of WritePort: the same set, clear and toggle order, with
        /// AppendLaserOff before each device-side sleep.
        /// </summary>
        Guid PrepareWritePort(IOPort port, uint setMask, uint clearMask, int pulseWidth, int setupTime, IOPortCondition condition, Guid? parentListGuid) {
            var spice3List = CreateContentList(condition, () => {
                var list = new OBNELIN.SPICE3.ClientLib.CommandList();

                if(setupTime > 0) {
                    list.AppendGpioValue(port, PinAction.Clear, setMask);
                    list.AppendGpioValue(port, PinAction.Set, clearMask);
                    list.AppendLaserOff();
                    list.AppendSleep(setupTime);
                    list.AppendGpioValue(port, PinAction.Toggle, setMask | clearMask);
                }
                else {
                    list.AppendGpioValue(port, PinAction.Set, setMask);
                    list.AppendGpioValue(port, PinAction.Clear, clearMask);
                }

                if(pulseWidth > 0) {
                    list.AppendLaserOff();
                    list.AppendSleep(pulseWidth);
                    list.AppendGpioValue(port, PinAction.Toggle, setMask | clearMask);
                }
                return list;
            });
            AddToParentList(spice3List, parentListGuid);
            return spice3List.Guid;
        }

        /// <summary>
        /// Queues a single toggle of the already shifted mask under the parent list.
        /// </summary>
        Guid PrepareTogglePort(IOPort port, uint mask, IOPortCondition condition, Guid? parentListGuid) {
            var spice3List = CreateContentList(condition, () => {
                var list = new OBNELIN.SPICE3.ClientLib.CommandList();
                list.AppendGpioValue(port, PinAction.Toggle, mask);
                return list;
            });
            AddToParentList(spice3List, parentListGuid);
            return spice3List.Guid;
        }

        (Guid listGuid, bool markInProgress) WaitForExternalStart(double timeout, IOPortCondition condition, Guid? parentListGuid) {
            // Clearing the flag at entry keeps a cancel from an earlier wait from ending this one.
            // Setting it from another thread ends the poll early, and that counts as started, not
            // as a timeout.
            _doCancelWaitForExternalStart = false;
            // The timeout is truncated to int and divided by MasterListOffset with integer
            // division, so a positive timeout below MasterListOffset gives 0. A zero or negative
            // timeout means waiting without limit.
            var timeOfOneMilliSecond = timeout > 0 ? (int)timeout / MasterListOffset : Timeout.Infinite;
            if(parentListGuid.HasValue)
                return (PrepareWaitForExternalStart(timeOfOneMilliSecond, condition, parentListGuid), true);
            else {
                // Polls SFR0 until both ExternalExecutionStartEnable and ExternalStart are set; a
                // timeout throws. Both paths return true for markInProgress.
                var isStarted = SpinWait.SpinUntil(() => {
                    if(_doCancelWaitForExternalStart)
                        return true;
                    var sfr0 = (Sfr0Bits)SystemClient.Sfio.Read(SfRegister.Sfr0);
                    return sfr0.HasFlag(Sfr0Bits.ExternalExecutionStartEnable) && sfr0.HasFlag(Sfr0Bits.ExternalStart);
                }, timeOfOneMilliSecond);
                if(!isStarted)
                    throw new ApplicationException("Timeout while waiting for an external start.");
                return (Guid.Empty, true);
            }
        }

        Guid PrepareWaitForExternalStart(double timeout, IOPortCondition condition, Guid? parentListGuid) {
            var spice3List = CreateContentList(condition, () => {
                var list = new OBNELIN.SPICE3.ClientLib.CommandList();
                list.AppendWaitStart((int)timeout);
                return list;
            });
            // MarkInProgress is false when MarkInProgressEnabled is on; otherwise it is left null.
            spice3List.MarkInProgress = MarkInProgressEnabled ? false : (bool?)null;
            AddToParentList(spice3List, parentListGuid);
            return spice3List.Guid;
        }

        (Guid listGuid, bool markInProgress) WaitPort(PortDefinition port, uint value, double timeout, IOPortCondition condition, Guid? parentListGuid) {
            // Uses the same cancel-flag handling and timeout scaling as WaitForExternalStart, with
            // its own _doCancelWaitPort flag.
            _doCancelWaitPort = false;
            var timeOfOneMilliSecond = timeout > 0 ? (int)timeout / MasterListOffset : Timeout.Infinite;
            if(parentListGuid.HasValue)
                return (PrepareWaitPort(port, value, timeOfOneMilliSecond, condition, parentListGuid), true);
            else {
                // Polls the full logical port value through ReadPort, which validates the port on
                // each read, until it equals value.
                var isPortVal = SpinWait.SpinUntil(() => {
                    if(_doCancelWaitPort)
                        return true;
                    var res = ReadPort(port);
                    return res == value;
                }, timeOfOneMilliSecond);
                if(!isPortVal)
                    throw new ApplicationException("Timeout while waiting for an input.");
                return (Guid.Empty, true);
            }
        }

        /// <summary>
        /// Queues a device-side wait on the physical port. The mask covers all DataSize bits of the
        /// logical port, and cond holds value shifted to the start bit. Example: size 2, start bit
        /// 3, value 2 gives setMask 0x10, clearMask 0x08, mask 0x18 and cond 0x10.
        /// </summary>
        Guid PrepareWaitPort(PortDefinition port, uint value, double timeout, IOPortCondition condition, Guid? parentListGuid) {
            ValidatePort(port, PortDirection.In, value);
            var (physicalPort, startBit) = FindPhysicalPort(port);
            var valueMask  = (1 << port.DataSize) - 1;
            var setMask    = (uint)((value        & valueMask) << startBit);
            var clearMask  = (uint)((~value       & valueMask) << startBit);
            var cond       = value << startBit;
            var spice3List = CreateContentList(condition, () => {
                var list = new OBNELIN.SPICE3.ClientLib.CommandList();
                list.AppendWaitForInput(cond, physicalPort, false, false, setMask | clearMask, (int)timeout);
                return list;
            });
            spice3List.MarkInProgress = MarkInProgressEnabled ? false : (bool?)null;
            AddToParentList(spice3List, parentListGuid);
            return spice3List.Guid;
        }

        #endregion

        (IOPort PhysicalPort, int StartingBit) FindPhysicalPort(PortDefinition port) {
            // Matches the logical port against the IO controller's port maps with Equals and uses
            // the first match; an unmapped port throws KeyNotFoundException.
            var portMap = IOController.PortMaps.FirstOrDefault(x => Equals(x.LogicalPort, port));
            if(portMap == null)
                throw new KeyNotFoundException("Cannot find port " + port.Name + " in IO controller " + IOController.PluginMetadata.ShortLabel);
            return (portMap.PhysicalPort, portMap.LogicalPort.StartingBitOffset);
        }
    }
}
