/*
 * Builds the card's master command list for one list ID from a queued list wrapper and uploads it,
 * and runs a background loop that feeds queued process transformations to the card. SetList takes
 * the wrapper queued for a list GUID and drops older lists bound to the same ID. It then assembles
 * the master list from transformation, MOTF head, content and MOTF tail parts, either inlined in
 * single list mode or uploaded as separate sub lists and called. When a single-list job has an
 * outer MOTF wrapper, the job's wait distances are merged into that outer list and the job is
 * spliced in at its Prepare command; jobs with child lists then pass through
 * PostProcessCommandList. SetProcessTransformationList runs on a task started by
 * OnProcessTransformationQueued and uploads one queued transformation each time both the idle
 * event and the queue allow it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.ClientLib;
using GlmSharp;
using Newtonsoft.Json;
using ListStatus = OBNELIN.SPICE3.ListStatus;

namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3
{
    internal partial class SPICE3Card : BaseSPICE3Device
    {
        /// <summary>
        /// Uploads the list queued for listGuid under device list listID. appendMode is passed to
        /// the final upload, and when it is true, progress reporting is only added if the device
        /// reports the list idle. releaseList frees the wrapper's command lists after a successful
        /// upload. The client from GetClient is returned in the finally block even when a build
        /// step throws, but the GUID bookkeeping done before the try stays in place.
        /// </summary>
        public override void SetList(Guid listGuid, int listID, bool appendMode, bool releaseList)
        {
            // Setting a list takes this ID out of _endlessMotfIDs before anything else runs.
            lock (_endlessMotfIDs)
            {
                _endlessMotfIDs.Remove(listID);
            }

            #region Register associated reset event
            lock(_resetEventMap)
            {
                // Each list ID gets one holder list, with at most one holder per GUID in it. A
                // repeated call for the same GUID keeps the existing event, and the GUID-to-ID
                // mapping is only written when a new holder is added.
                if (!_resetEventMap.ContainsKey(listID))
                    _resetEventMap.TryAdd(listID, new List<ResetEventHolder>());
                var resetEvents = _resetEventMap[listID];
                if (resetEvents.All(x => x.ListGuid != listGuid))
                {
                    var resetEvent = new ManualResetEvent(false);
                    resetEvents.Add(new ResetEventHolder
                    {
                        ResetEvent = resetEvent,
                        ListGuid = listGuid,
                        ListID = listID,
                        IsExecuting = false
                    });
                    _listGuidToListIdMap[listGuid] = listID;
                    Logger.Trace($"{PluginMetadata.ShortLabel}: mapping listGUID='{listGuid}' as list={listID}. Reset events count = {resetEvents.Count}");
                }
            }
            #endregion

            // The GUID must be registered and still have a queued wrapper. Otherwise the call
            // throws before any device access.
            if (!_masterListMap.ContainsKey(listGuid))
            {
                throw new ArgumentException(string.Format("Guid {0} not valid", listGuid));
            }
            if(_masterListMap[listGuid].Queue.IsEmpty)
                throw new ApplicationException($"No list is associated with listID={listGuid}");
            // Each call consumes one queued wrapper. Wrappers other than the entry's primary
            // Wrapper are added to Hold.
            _masterListMap[listGuid].Queue.TryDequeue(out SPICE3ListWrapper wrapper);
            if (wrapper != _masterListMap[listGuid].Wrapper)
                _masterListMap[listGuid].Hold.Add(wrapper);
            // A wrapper already bound to a different ID is rejected. A null MasterID or -1 counts
            // as unbound.
            if (wrapper.MasterID is int masterID && masterID != -1 && masterID != listID)
                throw new ArgumentException($"listID={listID} does not match the stored listID={wrapper.MasterID}");

            // Jobs that call the process transformation list need the firmware minimum, and they
            // subscribe to the list-idle event if that has not happened yet.
            if (wrapper.CallProcessTransformationList)
            {
                if(_firmwareVersion < _minVersionTransformationQueue)
                    throw new ApplicationException(
                        "SPICE3 firmware for setting process transformation queue has to be 3.6 or higher.");
                if (!_listIdleSubscribed)
                    SetEventConfig(true);
            }

            // Every other registered list whose primary wrapper is bound to this same ID goes to
            // CollectOldLists. The GUIDs gathered in oldLists are then dropped from _masterListMap
            // and _listHashMap, so a later GetListHash for them throws.
            var closure = new SetListState { listGuid = listGuid, card = this, oldLists = new HashSet<Guid>() };
            var oldLists = closure.oldLists;
            // The loop walks a snapshot of the keys, so entries can vanish meanwhile. A key that
            // is no longer present is only logged.
            var listGuids = _masterListMap.Keys.ToList();
            Logger.Trace($"{PluginMetadata.ShortLabel}: removing old lists: {listGuids.Count} items");
            foreach (var lGuid in listGuids)
            {
                if (lGuid == listGuid)
                    continue;
                if (!_masterListMap.TryGetValue(lGuid, out var val))
                {
                    Logger.Trace($"{PluginMetadata.ShortLabel}: removing non-existing old list: {lGuid}");
                    continue;
                }
                var scanWrapper = val.Wrapper;
                if (scanWrapper.MasterID is int scanWrapperMasterID && scanWrapperMasterID == listID)
                    closure.CollectOldLists(scanWrapper);
            }

            foreach (var guid in oldLists)
            {
                _masterListMap.TryRemove(guid, out _);
                _listHashMap.Remove(guid);
            }

            // The master list is bracketed by the start and end trace labels.
            var masterList = closure.masterList = new CommandList();
            AppendTraceLabel(masterList, StartTraceLabel);

            var sw = new Stopwatch();
            sw.Start();
            var client = GetClient();
            try
            {

                wrapper.MasterID = listID;
                Logger.Trace($"{PluginMetadata.ShortLabel}: acquiring client took {sw.ElapsedMilliseconds} ms");
                sw.Restart();

                #region Transformation list

                // In single list mode the transformation commands are inlined. Otherwise, when
                // SetTransformation is set, they are uploaded under a fresh ID from GetNewId, that
                // ID is stored back in the wrapper, and the master list calls it. Without
                // SetTransformation an ID stored earlier is called again, and with no ID nothing
                // is added.
                if (wrapper.SingleListMode)
                {
                    if (wrapper.Transformation.List != null)
                        masterList.AddRange(wrapper.Transformation.List);
                }
                else
                {
                    if (wrapper.SetTransformation)
                    {
                        var transId = GetNewId();                                                          // Sideeffect
                        wrapper.Transformation = (wrapper.Transformation.List, transId);
                        SetList(client.List, transId, wrapper.Transformation.List);
                        Logger.Trace($"{PluginMetadata.ShortLabel}: setting transformation list (#{transId}) took {sw.ElapsedMilliseconds} ms");
                    }
                    if (wrapper.Transformation.ListID.HasValue)
                        masterList.AppendCallList(wrapper.Transformation.ListID.Value);
                }
                sw.Restart();
                #endregion

                #region MOTF head list

                // The MOTF head follows the same inline-or-call pattern as the transformation
                // part.
                if (wrapper.SingleListMode)
                {
                    if (wrapper.MotfHead.List != null)
                        masterList.AddRange(wrapper.MotfHead.List);
                }
                else
                {
                    if (wrapper.SetMotfHead)
                    {
                        var headId = GetNewId();                                                           // Sideeffect
                        wrapper.MotfHead = (wrapper.MotfHead.List, headId);
                        SetList(client.List, headId, wrapper.MotfHead.List);
                        Logger.Trace($"{PluginMetadata.ShortLabel}: setting MOTF head list (#{headId}) took {sw.ElapsedMilliseconds} ms");
                    }
                    if (wrapper.MotfHead.ListID.HasValue)
                        masterList.AppendCallList(wrapper.MotfHead.ListID.Value);
                }
                sw.Restart();
                #endregion

                #region Pen lists
                // Pen lists are only uploaded in multi-list mode, and only those that have an ID.
                // They keep their own IDs, and no call to them is appended to the master list.
                if (!wrapper.SingleListMode)
                {
                    if (wrapper.SetPens)
                    {
                        foreach (var penEntry in wrapper.PenIdMap.Values)
                        {
                            if (!penEntry.listID.HasValue)
                            {
                                sw.Restart();
                                continue;
                            }
                            SetList(client.List, penEntry.listID.Value, penEntry.list);
                            Logger.Trace($"{PluginMetadata.ShortLabel}: setting pen list (#{penEntry.listID.Value}) took {sw.ElapsedMilliseconds} ms");
                        }
                    }
                }
                sw.Restart();
                #endregion

                var progressCommandList = new CommandList();
                var commandReader = new CommandValueReader();
                double markStart = 0;
                // A progress command carrying listID is prepared when the upload is not in append
                // mode, or when the device reports the list idle. The status query only happens in
                // append mode, because of the short-circuit.
                if (!appendMode || client.List.GetListStatus(listID) == ListStatus.SPICE_LIST_Idle)
                    progressCommandList.AppendProgress(listID);

                #region Content list
                if (wrapper.SingleListMode)
                {
                    CommandList innerScanList;
                    // Without child lists the inner list is the progress command followed by the
                    // content.
                    if (!wrapper.HasChildList)
                    {
                        innerScanList = new CommandList();
                        if (progressCommandList.Any())
                            innerScanList.AddRange(progressCommandList);
                        if (wrapper.Content.List != null)
                            innerScanList.AddRange(wrapper.Content.List);
                    }
                    else
                    {
                        // With child lists the wrapper builds the inner list itself from the
                        // progress commands, using a callback that appends mark-in-progress
                        // commands. The result and the progress commands are then passed to
                        // MapChildProgress with listID.
                        innerScanList = wrapper.RecursivelyGetContent(IOController, progressCommandList, 
                            (commandList, forced) => AppendMarkInProgress(commandList, forced));
                        MapChildProgress(wrapper, innerScanList, progressCommandList, listID);
                    }

                    #region Manipulate inner scan list for motf

                    // The outer MOTF wrapper is merged only when the inner list has real content.
                    // An inner list that is just one progress command is appended as it stands.
                    if (wrapper.SingleListWrapper != null && innerScanList.Any() &&
                        (innerScanList.Count > 1 || innerScanList.First().CmdCode != CommandCode.ProgressACKC))
                    {
                        // motfSubList is the outer wrapper's own content list, so every insert and
                        // removal below also changes that wrapper's list. motfStart is the Prepare
                        // command that is later replaced by the inner list, and stopMOTF is the
                        // first MoveExSetDAC. mark is the last MarkExSetDAC, kept only when a stop
                        // exists and the mark does not lie before Prepare.
                        var motfSubList = wrapper.SingleListWrapper.Content.List;
                        var motfStart = motfSubList.FindIndex(x => x.CmdCode == CommandCode.Prepare);
                        var stopMOTF = motfSubList.FindIndex(x => x.CmdCode == CommandCode.MoveExSetDAC);
                        var mark = stopMOTF >= 0
                            ? motfSubList.FindLastIndex(x => x.CmdCode == CommandCode.MarkExSetDAC)
                            : -1;
                        if (mark < motfStart)
                            mark = -1;

                        if (stopMOTF >= 0)
                        {
                            // With a stop present, the inner job must end with LaserOff, or with
                            // LaserOff followed by an enduring stop. Otherwise LaserOff is
                            // appended.
                            var lastIsLaserOff = innerScanList.Last().CmdCode == CommandCode.LaserOff;
                            var secondLastIsLaserOff = innerScanList.Count > 1 &&
                                                       innerScanList[innerScanList.Count - 2].CmdCode == CommandCode.LaserOff;
                            var lastIsEnduringStop = innerScanList.Last().CmdCode == CommandCode.EnduringStopMOTF ||
                                                     innerScanList.Last().CmdCode ==
                                                     CommandCode.EnduringStopMOTFComp;

                            if (!lastIsLaserOff && !(secondLastIsLaserOff && lastIsEnduringStop))
                                innerScanList.AppendLaserOff();

                            if (mark >= 0)
                            {
                                // Calculate job motf pitch
                                var innerMarkCommand = motfSubList[mark];
                                // MarkExSetDAC commands carry distances that are read with
                                // AsDouble. The outer one gives the MOTF pitch, and the inner ones
                                // are summed into the job length.
                                commandReader.SetCommand((RawCommand)innerMarkCommand);
                                var motfPitch = commandReader.AsDouble;

                                // Calculate length of job (including internal waits) in stage units (nm)
                                var innerMarkCommands = innerScanList.Where(x => x.CmdCode == CommandCode.MarkExSetDAC).ToList();
                                var innerMarkCommandsParams = innerMarkCommands.Select(x =>
                                {
                                    commandReader.SetCommand(x);
                                    return commandReader.AsDouble;
                                }).ToList();
                                if(innerMarkCommandsParams.Any() != true)
                                    throw new ApplicationException("No markable job element found. Please make sure, the job contains at least one markable job element.\nIf there is already one, it might not be executed due to out of field, or it's disabled in the properties or the used pen.");
                                // Example: inner values 10, 20 and 30 give innerScanLength 60 and
                                // innerJobLength 50, because the first value is excluded. With
                                // motfPitch 100 the job fits, and waitPos below becomes 100 - (60
                                // - 10) = 50.
                                var innerScanLength = innerMarkCommandsParams.Sum();
                                var innerJobLength = innerScanLength - innerMarkCommandsParams.First();

                                // Check if job fits
                                if (motfPitch <= innerJobLength)
                                    throw new ApplicationException($"Job span ({innerJobLength} µm) is larger than the MOTF pitch ({motfPitch} µm).");

                                // Adjust MOTF waiting distance to fit job on MOTF pitch
                                var innerMotfPitchCommandIndex = innerScanList.FindIndex(x => x.CmdCode == CommandCode.MarkExSetDAC);
                                commandReader.SetCommand((RawCommand)innerScanList[innerMotfPitchCommandIndex]);
                                var innerMotfPitch = commandReader.AsDouble;
                                // The first inner wait is removed from the inner list. Its value,
                                // innerMotfPitch, is carried into the outer list below.
                                innerScanList.RemoveAt(innerMotfPitchCommandIndex);
                                var waitPos = motfPitch - (innerScanLength - innerMotfPitch);

                                // A MarkExSetDAC before the stop is an existing outer wait. Its
                                // value is added to innerMotfPitch, its int value becomes the wait
                                // mode, and it is removed so the merged wait takes its place.
                                // Without one, the new wait goes in at stopMOTF.
                                var marMotfStart = motfSubList.FindIndex(x => x.CmdCode == CommandCode.MarkExSetDAC);
                                if (marMotfStart >= 0 && marMotfStart > stopMOTF)
                                    marMotfStart = -1;
                                var stopMotfInsertIndex = marMotfStart;
                                var standardMotfInsert = false;
                                var enduringStopMOTFMode = MotfDistanceMode.Distance;
                                if (marMotfStart < 0)
                                {
                                    standardMotfInsert = true;
                                    // Without a stored stop position, the outer list must already
                                    // hold a MoveExSM before the stop, or SetList throws. The
                                    // indices are only shifted for the wait inserted later.
                                    if (wrapper.MotfStopPosition == null)
                                    {
                                        var moveMOTF = motfSubList.FindIndex(x => x.CmdCode == CommandCode.MoveExSM);
                                        if (innerMotfPitch > 0)
                                        {
                                            motfStart++;
                                            mark++;
                                        }
                                        if (moveMOTF < 0 || moveMOTF > stopMOTF)
                                            throw new ApplicationException("Undefined MotfStopPosition during SetList.");
                                    }
                                    else
                                    {
                                        motfSubList.AppendJumpSpeed(Wrapper.MotfProfile.ResetSpeed);    // Insert reset speed command
                                        motfSubList.Insert(stopMOTF, motfSubList.Last());   // Move reset speed command before the stop command
                                        motfSubList.RemoveAt(motfSubList.Count - 1);        // Remove reset speed command from the end of the list
                                        // Both commands are inserted at stopMOTF in turn, so the
                                        // stop position ends up first, then the reset speed, then
                                        // the stop command.
                                        var gvec = wrapper.MotfStopPosition.Value;
                                        motfSubList.AppendStopMotf(gvec.x, gvec.y);
                                        motfSubList.Insert(stopMOTF, motfSubList.Last());   // Move the stop position command before the stop command
                                        motfSubList.RemoveAt(motfSubList.Count - 1);        // Remove the stop position command from the end of the list
                                        motfStart += 2;                                     // Increase MOTF start,
                                        mark += 2;                                          // and the mark index, because of the additional commands inserted
                                        if (innerMotfPitch > 0)
                                        {
                                            // The wait distance command inserted further down
                                            // also lands before both indices.
                                            motfStart++;
                                            mark++;
                                        }
                                    }
                                    stopMotfInsertIndex = stopMOTF;
                                }
                                else
                                {
                                    commandReader.SetCommand(motfSubList[marMotfStart]);
                                    innerMotfPitch += commandReader.AsDouble;
                                    enduringStopMOTFMode = (MotfDistanceMode)commandReader.AsInt32;
                                    motfSubList.RemoveAt(marMotfStart);
                                }
                                // The extra wait is inserted when an existing wait was merged or
                                // the inner pitch is positive. In StagePosition mode it is written
                                // with 0, and its value becomes markStart, which is later
                                // subtracted from StartWaitDistance.
                                if (!standardMotfInsert || innerMotfPitch > 0)
                                {
                                    motfSubList.AppendMotfWaitDistance(
                                        enduringStopMOTFMode == MotfDistanceMode.Distance ? innerMotfPitch : 0,
                                        enduringStopMOTFMode,
                                        -1);
                                    motfSubList.Insert(stopMotfInsertIndex,
                                        motfSubList.Last());
                                    motfSubList.RemoveAt(motfSubList.Count - 1);            // Delete last entry of the list
                                    if (enduringStopMOTFMode == MotfDistanceMode.StagePosition)
                                        markStart = innerMotfPitch;

                                    // The mark-in-progress command is inserted at the same index,
                                    // so it lands before the wait.
                                    if (MarkInProgressEnabled)
                                    {
                                        AppendMarkInProgress(motfSubList, false);
                                        motfSubList.Insert(stopMotfInsertIndex, motfSubList.Last());
                                        motfSubList.RemoveAt(motfSubList.Count - 1);
                                        ++motfStart;
                                        ++mark;
                                    }

                                    // An enduring stop is added before the insert index unless one
                                    // is already there. motfStart and mark are advanced by two for
                                    // it.
                                    if (motfSubList[stopMotfInsertIndex - 1].CmdCode != CommandCode.EnduringStopMOTF &&
                                        motfSubList[stopMotfInsertIndex - 1].CmdCode !=
                                        CommandCode.EnduringStopMOTFComp) // add enduring stop, if not already done
                                    {
                                        closure.InsertMotfStop(motfSubList, stopMotfInsertIndex);
                                        motfStart += 2;
                                        mark += 2;
                                    }
                                }

                                // The outer mark command at mark is replaced by a StagePosition
                                // wait of waitPos. This is why every earlier insertion before it
                                // had to advance mark.
                                motfSubList.AppendMotfWaitDistance(waitPos,
                                    MotfDistanceMode.StagePosition); // Append this last MOTF waiting distance
                                motfSubList.Insert(mark,
                                    motfSubList.Last()); // Move this new command before the mark command
                                motfSubList.RemoveAt(motfSubList.Count - 1);      // Delete last entry of the list
                                motfSubList.RemoveAt(mark + 1);                   // Delete the replaced mark command
                            }
                            else // mark < 0
                            {
                                // Without a usable outer mark, an existing outer wait matters only
                                // if the list has a MoveExSM. A wait below _delta is dropped, and
                                // a larger one gets an enduring stop right after it.
                                var preExistingMOTFWaitIndex = motfSubList.FindIndex(x => x.CmdCode == CommandCode.MarkExSetDAC);
                                if (preExistingMOTFWaitIndex >= 0)
                                {
                                    commandReader.SetCommand((RawCommand)motfSubList[preExistingMOTFWaitIndex]);
                                    var waitPos = commandReader.AsDouble;
                                    var containsStopMotf = motfSubList.Any(x => x.CmdCode == CommandCode.MoveExSM);
                                    if (containsStopMotf)
                                    {
                                        if (waitPos < _delta)     // remove obsolete waitpos
                                        {
                                            motfSubList.RemoveAt(preExistingMOTFWaitIndex);
                                            --motfStart;
                                        }
                                        else
                                        {
                                            closure.InsertMotfStop(motfSubList, preExistingMOTFWaitIndex + 1);
                                            motfStart += 2;
                                        }
                                    }
                                }
                            }
                        }
                        else // stopMOTF < 0
                        {
                            // Without an outer stop, the inner and outer waits are merged when
                            // both exist.
                            var innerMarkIndex = innerScanList.FindIndex(x => x.CmdCode == CommandCode.MarkExSetDAC);
                            var outerMarkIndex = motfSubList.FindIndex(x => x.CmdCode == CommandCode.MarkExSetDAC);
                            if (innerMarkIndex >= 0 && outerMarkIndex >= 0)
                            {
                                commandReader.SetCommand((RawCommand)innerScanList[innerMarkIndex]);
                                var innerWaitPos = commandReader.AsDouble;
                                commandReader.SetCommand((RawCommand)motfSubList[outerMarkIndex]);
                                var outerWaitPos = commandReader.AsDouble;
                                // Inner and outer waits are merged into one Distance wait in the
                                // outer list; both old waits are then removed so neither is
                                // applied twice.
                                motfSubList.AppendMotfWaitDistance(innerWaitPos + outerWaitPos, MotfDistanceMode.Distance);
                                motfSubList.Insert(outerMarkIndex, motfSubList.Last());
                                motfSubList.RemoveAt(motfSubList.Count - 1);
                                motfSubList.RemoveAt(outerMarkIndex + 1);

                                innerScanList.RemoveAt(innerMarkIndex);
                            }
                            else if (innerMarkIndex >= 0)
                            {
                                // With only an inner wait, an enduring stop goes before the inner
                                // MoveExSM when that comes first, and otherwise before the wait
                                // itself.
                                var innerMotfEndIndex = innerScanList.FindIndex(x => x.CmdCode == CommandCode.MoveExSM);
                                var innerWaitPosIndex =
                                    !(innerMotfEndIndex < 0 || innerMotfEndIndex >= innerMarkIndex)
                                        ? innerMotfEndIndex
                                        : innerMarkIndex;
                                closure.InsertMotfStop(innerScanList, innerWaitPosIndex);
                            }
                        }
                        // This needs a Prepare command in the outer list, because RemoveAt throws
                        // when motfStart is -1.
                        motfSubList.RemoveAt(motfStart);                    // Remove the last command of the header part, because innerScanList has to be injected
                        motfSubList.InsertRange(motfStart, innerScanList);  // Copy innerScanList to the outer scan list
                        masterList.AddRange(motfSubList);                   // Finally append the outer scan list to the master list
                    }
                    #endregion

                    else
                        masterList.AddRange(innerScanList);
                }
                else
                {
                    // In multi-list mode the progress commands go at the start of the uploaded
                    // content sub list, not into the master list.
                    if (wrapper.SetContent)
                    {
                        var contentId = GetNewId();                                                        // Sideeffect
                        wrapper.Content = (wrapper.Content.List, contentId);
                        var list = new CommandList();
                        if(progressCommandList.Any())
                            list.AddRange(progressCommandList);
                        list.AddRange(wrapper.Content.List);
                        SetList(client.List, contentId, list);
                        Logger.Trace($"{PluginMetadata.ShortLabel}: setting content list (#{contentId}) took {sw.ElapsedMilliseconds} ms");
                    }
                    if (wrapper.Content.ListID.HasValue)
                        masterList.AppendCallList(wrapper.Content.ListID.Value);
                }
                #endregion

                sw.Restart();

                #region MOTF tail list
                // The MOTF tail uses the same inline-or-call pattern as the head.
                if (wrapper.SingleListMode)
                {
                    if (wrapper.MotfTail.List != null)
                        masterList.AddRange(wrapper.MotfTail.List);
                }
                else
                {
                    if (wrapper.SetMotfTail)
                    {
                        var tailId = GetNewId();                                                              // Sideeffect
                        wrapper.MotfTail = (wrapper.MotfTail.List, tailId);
                        SetList(client.List, tailId, wrapper.MotfTail.List);
                        Logger.Trace($"{PluginMetadata.ShortLabel}: setting MOTF tail list (#{tailId}) took {sw.ElapsedMilliseconds} ms");
                    }

                    if (wrapper.MotfTail.ListID.HasValue)
                        masterList.AppendCallList(wrapper.MotfTail.ListID.Value);
                }
                #endregion

                if (wrapper.HasChildList)
                {
                    // The offset comes from the wrapper, or else from the first nonzero offset
                    // among the child copies. If none is nonzero, FirstOrDefault yields the zero
                    // vector. markStart is only set in the StagePosition case above.
                    var scanControllerOffset = wrapper.ScanControllerOffset != dvec3.Zero
                        ? wrapper.ScanControllerOffset
                        : wrapper.ChildListsCopies.Select(x => x.ScanControllerOffset)
                            .FirstOrDefault(x => x != dvec3.Zero);
                    PostProcessCommandList(masterList, scanControllerOffset, wrapper.StartWaitDistance - markStart, wrapper.ResetTileOffset,
                        wrapper.CallProcessTransformationList);
                }

                // Simmer power is set to 0 at the end when simmer is not driven per frame and is
                // only kept on while marking.
                if (LaserController != null &&
                    LaserController.LaserProfile.SimmerPowerTarget != OBNELIN.Marker.Profile.Model.PowerTarget.byFrame &&
                    LaserController.LaserProfile.SimmerOnlyWhileMarking)
                    masterList.AppendSimmerPower(0);

                sw.Restart();

                AppendTraceLabel(masterList, EndTraceLabel);

                // Progress commands with values of 10000 or more are rebuilt with listID added and
                // put back at the same index. For example, 10003 on list 7 becomes 10010. Smaller
                // values stay as they are.
                for (int i = 0; i < masterList.Count; i++)
                {
                    var command = masterList[i];
                    if (command.CmdCode == CommandCode.ProgressACKC)
                    {
                        commandReader.SetCommand(command);
                        var val = commandReader.AsInt32;
                        if (val < 10000)
                            continue;
                        masterList.RemoveAt(i);
                        masterList.AppendProgress(val + listID);
                        masterList.Insert(i, masterList.Last());
                        masterList.RemoveAt(masterList.Count - 1);
                    }
                }

                // List ID -2 is kept in _internalList instead of being uploaded, and its hash is
                // an empty string.
                if (listID == -2)
                {
                    _internalList = masterList;
                    _listHashMap[listGuid] = "";
                }
                else
                {
                    // For MOTF-wrapped jobs, StoreListHash runs on a worker while the list
                    // uploads, and the wait ensures it has finished before the debug dump. Other
                    // lists get a completed task and store no hash here.
                    var dumpDebugLog = wrapper.SingleListWrapper != null;
                    var logTask = dumpDebugLog 
                        ? Task.Run<string>(closure.StoreListHash) 
                        : Task.CompletedTask;

                    SetList(client.List, listID, masterList, appendMode);
                    logTask.Wait();
                    if (_debugLogPath != null && dumpDebugLog)
                    {
                        // Locking on _debugLogPath keeps concurrent dumps to that path from
                        // interleaving.
                        lock (_debugLogPath)
                        {
                            SPICE3Extensions.Dump(masterList, _debugLogPath, listID);
                        }
                    }

                }
                Logger.Trace($"{PluginMetadata.ShortLabel}: setting Master list (#{listID}) took {sw.ElapsedMilliseconds} ms.");
                sw.Restart();
                // Command lists are freed only after the upload has completed. An exception skips
                // this step.
                if (releaseList)
                    wrapper.FreeCommandLists();
            }
            finally
            {
                ReleaseClient(client);
            }
            sw.Stop();
        }

        /// <summary>
        /// Returns the hash SetList recorded. It throws for GUIDs that were never hashed or that
        /// were removed as old lists.
        /// </summary>
        internal override string GetListHash(Guid listGuid)
        {
            if (!_listHashMap.ContainsKey(listGuid))
                throw new ArgumentException("Unknown guid while getting list hash.");
            return _listHashMap[listGuid];
        }

        /// <summary>
        /// All passes share one PostProcessState, so each pass sees the commands as the previous
        /// pass left them. The wait-split pass is skipped when the list has no
        /// MOTF_WP_WAIT_DISTANCE command.
        /// </summary>
        private void PostProcessCommandList(CommandList commandList, dvec3 scanControllerOffset,
            double startWaitDistance, bool resetTileOffset, bool callProcessTrafoList)
        {
            var ctx = new PostProcessState
            {
                commandList = commandList,
                reader = new CommandValueReader(),
                dummyList = new CommandList(),
                card = this,
                scanControllerOffset = scanControllerOffset,
                startWaitDistance = startWaitDistance,
                resetTileOffset = resetTileOffset,
                callProcessTrafoList = callProcessTrafoList
            };
            // MOTF stops are matched to the following lines first; the start wait, tile offsets
            // and scan controller offset go in with the split wait distances, then the
            // transformation call.
            OptimizeMotfStops(ref ctx);
            MoveMipCommandsBeforeMotfStops(ref ctx);
            if (commandList.Any(x => x.CmdCode == CommandCode.MOTF_WP_WAIT_DISTANCE))
                SplitMotfWaitDistances(ref ctx);
            InsertTransformationSync(ref ctx);
        }

        /// <summary>
        /// Runs until _trafoSyncToken is cancelled, and creates a new token on each start. Each
        /// turn waits for _trafoSyncIdle, then for a queued transformation, and then uploads it.
        /// </summary>
        internal void SetProcessTransformationList()
        {
            _trafoSyncToken = new CancellationTokenSource();
            while (true)
            {
                _isWaitingForListIdleSync = true;
                // WaitAny returns 1 when the cancel token fired, which ends the loop.
                if (WaitHandle.WaitAny(new [] {_trafoSyncIdle, _trafoSyncToken.Token.WaitHandle}) == 1)
                    break;
                _isWaitingForListIdleSync = false;
                // When the queue is empty, the queue event is reset and waited on, so only a later
                // OnProcessTransformationQueued call or cancellation resumes the loop.
                if (ProcessTransformationQueue.Count == 0)
                {
                    _trafoSyncQueue.Reset();
                    if (WaitHandle.WaitAny(new[] { _trafoSyncQueue, _trafoSyncToken.Token.WaitHandle }) == 1)
                        break;
                }
                var transformationCommandList = new CommandList();
                dmat4 trafo;
                lock (ProcessTransformationQueue)
                {
                    trafo = ProcessTransformationQueue.Dequeue();
                }
                Logger.Debug($"{PluginMetadata.ShortLabel}: Setting process transformation queue list (" +
                             string.Join(", ", trafo.Values1D) + ").");
                transformationCommandList.AppendTransformation(SPICE3Extension.ToTransform3D(trafo));
                // Each transformation goes to ProcessTrafoListID as a one-command list, and then
                // the sync variable is signalled.
                SetList(SystemClient.List, ProcessTrafoListID, transformationCommandList, false, 1);
                SystemClient.Variables.Signal.Set(_trafoSyncVariable);
            }
        }

        /// <summary>
        /// Wakes the loop, and starts its task on first use. Once _trafoSyncTask is set, it is not
        /// started again here.
        /// </summary>
        public void OnProcessTransformationQueued()
        {
            _trafoSyncQueue.Set();
            if (_trafoSyncTask == null)
                _trafoSyncTask = Task.Factory.StartNew(SetProcessTransformationList);
        }
    }
}
