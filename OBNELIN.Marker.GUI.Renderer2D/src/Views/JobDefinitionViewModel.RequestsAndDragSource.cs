/*
 * Answers requests about the active job and returns each answer through the reply callback that
 * came with the request, either as JSON or as a short status code. The three pen requests fill a
 * dictionary passed in by the caller, keyed by pen number. They go through AddJobElementPens, then
 * AddPenIfNotThere, then ResolvePen, which combines pen sets from the job, from a parent with a
 * non-default pen, and from the top pen set. Other handlers read, replace or adjust element
 * offset, scale and rotation, and set pen properties by name through the reflection helpers. Every
 * handler reads the active job afresh from _jobDefinitionService. The drag source part allows a
 * drag only when all selected items share one parent, and packs them in their order within that
 * parent.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using GlmSharp;
using GongSolutions.Wpf.DragDrop;
using Newtonsoft.Json;
using Prism.Events;
using Prism.Mvvm;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Events;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Plugin.Services;
using OBNELIN.Marker.GUI.Plugin.Events;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;

#endregion

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
    public partial class JobDefinitionViewModel: BindableBase, IDragSource, IDropTarget
    {
        #region Private methods

        /// <summary>
        /// Builds the same pen dictionary as OnRequestPens but replies with only the pen numbers.
        /// For example, pens 3, 1 and 3 found in the element reply as {"result":[1,3]}, because the
        /// dictionary drops the duplicate and the SortedSet orders the rest.
        /// </summary>
        private void OnRequestPenNumbers((string jobElementLabel, Action<String> reply) pars)
        {
            Dictionary<int, MarkerPen> jsonPens = new Dictionary<int, MarkerPen>();
            string errorHeader = "GET_PEN_NUMBERS_ERROR";
            // A null return means success, and the pens are then in jsonPens. Any other value is
            // the complete error text, ready to send.
            string contentOrError = AddJobElementPens(pars.jobElementLabel, errorHeader, jsonPens);
            string reply;
            if (contentOrError == null)
            {
                // Sort the numbers
                var sortedPenNumbers = new SortedSet<int>();
                foreach (var kvp in jsonPens)
                {
                    sortedPenNumbers.Add(kvp.Key);
                }

                reply = JsonConvert.SerializeObject(new
                {
                    result = sortedPenNumbers
                });
            }
            else
            {
                reply = contentOrError;
            }
            pars.reply(reply);
        }
        
        /// <summary>
        /// Returns null on success or an error string prefixed with errorHeader. Only the first
        /// element whose ShortLabel equals the label exactly is scanned. Pens are added to jsonPens
        /// without clearing it, so AddJobPens can collect pens from several elements into one
        /// dictionary.
        /// </summary>
        private string AddJobElementPens(string jobElementLabel, string errorHeader, Dictionary<int, MarkerPen> jsonPens)
        {
            string error = null;
            JobDefinition job = _jobDefinitionService.ActiveJobDefinition;
            if (job == null)
                return errorHeader + ": No active job available.";
            var jobElementHolder = job.JobElements.FirstOrDefault(x => x.JobElement.PluginMetadata.ShortLabel == jobElementLabel);
            JobElementHolder jobElement = jobElementHolder;
            if (jobElement == null)
            {
                error = errorHeader + $": Job element '{jobElementLabel}' not found.";
            }
            else
            {
                var jeNoHolder = jobElement.JobElement;
                // Elements that are not markable have no pens, so they give an error rather than
                // an empty result.
                if (jeNoHolder is BaseMarkableJobElement markable)
                {
                    if (markable is BaseMarkableVectorGraphic vectorGraphic)
                    {
                        var vge = vectorGraphic.VectorGraphicEngine;
                        // Vector graphics can name pens at four levels: outline and filling pens
                        // of each execution sequence, each layer, each path, and set-pen commands
                        // inside paths. A pen number found at any of these levels is included.
                        foreach (var execSeq in vge.ExecutionSequences)
                        {
                            AddPenIfNotThere(execSeq.OutlinePenNumber, job, jobElement, jsonPens);
                            AddPenIfNotThere(execSeq.FillingPenNumber, job, jobElement, jsonPens);
                        }
                        foreach(var layer in vge.Layers)
                        {
                            // A null pen number on a layer or path is skipped, so only numbers
                            // that are actually given count.
                            if(layer.PenNumber != null)
                            {
                                AddPenIfNotThere(layer.PenNumber.Value, job, jobElement, jsonPens);
                            }
                            foreach(var path in layer.Paths)
                            {
                                if(path.PenNumber != null)
                                {
                                    AddPenIfNotThere(path.PenNumber.Value, job, jobElement, jsonPens);
                                }
                                foreach(var cmd in path.Commands)
                                {
                                    if(cmd is SetPenMetafileCommand spmf)
                                    {
                                        AddPenIfNotThere(spmf.PenNumber, job, jobElement, jsonPens);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Any markable element that is not a vector graphic is treated as a bitmap
                        // graphic; this cast throws if the element is neither. Only the pens of
                        // its execution sequences are read.
                        var bitmapGraphic = (BaseMarkableBitmapGraphic)markable;
                        foreach (var execSeq in bitmapGraphic.ExecutionSequences)
                        {
                            AddPenIfNotThere(execSeq.OutlinePenNumber, job, jobElement, jsonPens);
                            AddPenIfNotThere(execSeq.FillingPenNumber, job, jobElement, jsonPens);
                        }
                    }
                }
                else
                {
                    error = errorHeader + $": Job element '{jobElementLabel}' is not markable.";
                }

            }
            return error;
        }

        /// <summary>
        /// Null numbers are ignored. A pen number already in the dictionary is kept as it is, so
        /// when pens from several elements are collected, a number's pen is resolved in the context
        /// of the first element that used it.
        /// </summary>
        private void AddPenIfNotThere(int? penNumber, JobDefinition job, JobElementHolder jobElementHolder, Dictionary<int, MarkerPen> jsonPens)
        {
            if (penNumber == null)
                return;
            int penNumberValue = penNumber.Value;
            
            if (!jsonPens.ContainsKey(penNumberValue))
            {
                var pen = ResolvePen(job, jobElementHolder, penNumberValue);
                jsonPens[penNumberValue] = pen;
            }
        }

        /// <summary>
        /// Builds the effective pen for a number in three layers. The pen set chosen below supplies
        /// the pen's own entry, and penFromParent is passed to InheritValuesFrom on top of it. The
        /// choice depends on whether an ancestor element carries a non-default pen set.
        /// </summary>
        private MarkerPen ResolvePen(JobDefinition job, JobElementHolder jobElementHolder, int penNumber)
        {
            // The top pen set, together with its DefaultPen, serves as the innermost fallback on
            // both paths below.
            var topPenSet = _penResolutionService.GetTopPenSet(job, true);
            var parentWithNonDefaultPen = _penResolutionService.FindParentWithNonDefaultPen(jobElementHolder);

            MarkerPen penFromParent;
            PenSet penSetToUse;

            // With no such ancestor, the job's own pen set gives the entry. The parent layer is
            // then the top set's entry for this number, with the top set's default pen applied
            // through InheritValuesFrom.
            if (parentWithNonDefaultPen == null)
            {
                penSetToUse = JobDefinition.PenSet;
                penFromParent = new MarkerPen()
                    .CopyFrom(topPenSet[penNumber])
                    .InheritValuesFrom(topPenSet.DefaultPen);
            }
            else
            {
                // With such an ancestor, that ancestor's profile pen set gives the entry. The
                // ancestor's own ResolvePen builds the parent layer, starting from the job pen-set
                // entry with the top set's entry applied through InheritValuesFrom.
                penSetToUse = parentWithNonDefaultPen.MarkableConfiguration.MarkerProfile.PenSet;
                penFromParent = parentWithNonDefaultPen
                    .ResolvePen(
                        penNumber, 
                        new MarkerPen()
                            .CopyFrom(JobDefinition.PenSet[penNumber])
                            .InheritValuesFrom(topPenSet[penNumber]), 
                        topPenSet.DefaultPen, 
                        true);
            }
            
            // The indexer is called with the bare number, so penSetToUse must be able to produce
            // an entry for every number that the element references.
            var penComponentSet = penSetToUse[penNumber];

            return new MarkerPen()
                .CopyFrom(penComponentSet)
                .InheritValuesFrom(penFromParent);
        }

        /// <summary>
        /// Replies with the resolved pens keyed by number. Newtonsoft writes integer dictionary
        /// keys as JSON property names, so the result has the form
        /// {"result":{"1":{...},"3":{...}}}.
        /// </summary>
        private void OnRequestPens((string jobElementLabel, Action<String> reply) pars)
        {
            Dictionary<int, MarkerPen> jsonPens = new Dictionary<int, MarkerPen>();
            string errorHeader = "GET_PENS_ERROR";
            string contentOrError = AddJobElementPens(pars.jobElementLabel, errorHeader, jsonPens);
            string reply = contentOrError ?? JsonConvert.SerializeObject(new { result = jsonPens });
            pars.reply(reply);
        }

        /// <summary>
        /// Unlike the per-element requests, the dictionary is serialized directly, with no "result"
        /// wrapper.
        /// </summary>
        private void OnRequestJobPens(Action<String> reply)
        {
            Dictionary<int, MarkerPen> jsonPens = new Dictionary<int, MarkerPen>();
            string errorHeader = "GET_JOB_PENS_ERROR";
            string contentOrError = AddJobPens(errorHeader, jsonPens);
            string reply2 = contentOrError ?? JsonConvert.SerializeObject(jsonPens);
            reply(reply2);
        }

        /// <summary>
        /// Collects pens from every markable element of the active job into one dictionary. It
        /// stops at the first element that reports an error, so the pens gathered up to that point
        /// stay in jsonPens but are not sent.
        /// </summary>
        private string AddJobPens(string errorHeader, Dictionary<int, MarkerPen> jsonPens)
        {
            string error = null;
            JobDefinition job = _jobDefinitionService.ActiveJobDefinition;
            if (job == null)
            {
                error = errorHeader + ": No active job available.";
            }
            else
            {
                foreach (var jobElementHolder in job.JobElements)
                {
                    // The label is passed on so that AddJobElementPens can find the element again
                    // by its ShortLabel.
                    string label = jobElementHolder.JobElement.PluginMetadata.ShortLabel;
                    var innerJE = jobElementHolder.JobElement;
                    if (innerJE is BaseMarkableJobElement) // Graphics and such will be ignored
                        error = AddJobElementPens(label, errorHeader, jsonPens);
                    if (error != null)
                        break;
                }
            }
            return error;
        }

        /// <summary>
        /// Sets pen properties on the active job's pen set from name/value pairs. E1 means no
        /// pairs, E4 means no pen number, E2 means a non-integer pen number and E0 means no active
        /// job. Otherwise the pen set refresh event is published and OK is sent.
        /// </summary>
        private void OnSetPenEvent((string penNumber, (string element, string property, string value)[] keyValues, Action<string> reply) tuple)
        {
            // The job is read first, but it is checked only after the argument checks, so bad
            // arguments get their own codes even when no job is active.
            var job = _jobDefinitionService.ActiveJobDefinition;
            
            if(tuple.keyValues.Length == 0)
            {
                tuple.reply("E1");
                return;
            }

            if (string.IsNullOrEmpty(tuple.penNumber))
            {
                tuple.reply("E4");
                return;
            }

            if (!int.TryParse(tuple.penNumber, out int number))
            {
                tuple.reply("E2");
                return;
            }

            if (job == null)
            {
                tuple.reply("E0");
                return;
            }

            // The pen is taken straight from the job's own pen set and changed in place. No parent
            // or top-set resolution is applied here.
            MarkerPen pen = job.PenSet[number];
            
            foreach (var keyValue in tuple.keyValues)
            {
                // Each pair is applied in turn by property name, case-insensitive. The element
                // part of each pair is not used.
                bool found = UpdateProperty(pen, keyValue.property, keyValue.value);
                if (!found)
                    tuple.reply("E5");
            }

            // Listeners are told that the shared pen set has changed before the OK reply is sent.
            _eventAggregator.GetEvent<RefreshSharedPenSetEvent>()
                .Publish(new SharedPenSetRefreshingEventArgs());

            tuple.reply("OK");
        }

        /// <summary>
        /// Replies E0 with no active job and E1 when nothing matches. Otherwise it replies with a
        /// JSON list giving the name, offset, rotation and scale of each element.
        /// </summary>
        private void OnGetJobElementTransformation((string elLabel, Action<string> reply) param)
        {
            var job = _jobDefinitionService.ActiveJobDefinition;
            if (job == null)
            {
                param.reply("E0");
                return;
            }
            // An empty or null label selects every element of the job. A non-empty label is
            // matched ordinally, so the match is case-sensitive.
            var jobElements = !string.IsNullOrEmpty(param.elLabel) 
                ? job.FindJobElements(param.elLabel, StringComparison.Ordinal) 
                : job.JobElements.ToList();

            if (jobElements.Count == 0)
            {
                param.reply("E1");
                return;
            }

            List<object> transformations = new List<object>();
            foreach (var jobElement in jobElements)
            {
                var transformation = new
                {
                    name = jobElement.JobElement.PluginMetadata.ShortLabel,
                    offset = jobElement.MarkableConfiguration.Offset,
                    rotation = jobElement.MarkableConfiguration.Rotation,
                    scale = jobElement.MarkableConfiguration.Scale
                };

                transformations.Add(transformation);
            }
            
            string result = JsonConvert.SerializeObject(new { result = transformations});
            param.reply(result);
        }

        /// <summary>
        /// Sets offset, scale and rotation (radians, about Z) on every element whose label matches
        /// exactly. Replies E0 with no active job, E1 when nothing matches, and OK otherwise.
        /// </summary>
        private void OnChangeJobElementTransformation((string elLabel, dvec3 offset, dvec3 scale, double rotation, Action<string> reply) data)
        {
            var job = _jobDefinitionService.ActiveJobDefinition;
            if (job == null)
            {
                data.reply("E0");
                return;
            }
            
            var jobElements = job.FindJobElements(data.elLabel, StringComparison.Ordinal);
            if (jobElements.Count == 0)
            {
               data.reply("E1");
               return;
            }

            foreach (var jobElement in jobElements)
                jobElement.MarkableConfiguration.SetTransformation(data.scale, new dvec3(0, 0, data.rotation), data.offset);
            data.reply("OK");
        }
        
        /// <summary>
        /// "absolute" is only the default mode. IsValidMode also accepts "abs" and "absolute", and
        /// since neither is relative, both behave as absolute.
        /// </summary>
        private const string RelativeTransformMode = "rel";
        private const string AbsoluteTransformMode = "absolute";
        
        /// <summary>
        /// Case-insensitive, so "REL" and "Relative" also select relative mode.
        /// </summary>
        private static bool IsRelativeMode(string mode)
            => mode.Equals(RelativeTransformMode, StringComparison.OrdinalIgnoreCase) ||
               mode.Equals("relative", StringComparison.OrdinalIgnoreCase);

        private static bool IsValidMode(string mode)
            => mode.Equals("rel", StringComparison.OrdinalIgnoreCase) ||
               mode.Equals("relative", StringComparison.OrdinalIgnoreCase) ||
               mode.Equals("abs", StringComparison.OrdinalIgnoreCase) ||
               mode.Equals("absolute", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Each input triple is element name, parameter name and value. Triples are grouped by
        /// element name, and each group is parsed and applied on its own. Codes: E0 means an empty
        /// request, an unknown parameter or an invalid mode; E2 means an unparseable number; E3
        /// means no matching element; E1 means an exception.
        /// </summary>
        private void OnSetJobElementsTransformation((ValueTuple<string, string, string>[] data, Action<string> reply) data)
        {
            if (data.data == null || data.data.Length == 0)
            {
                data.reply("E0");
                return;
            }

            try
            {
                var job = _jobDefinitionService.ActiveJobDefinition;
                // Grouping uses the default string comparison, so "Logo" and "logo" form two
                // groups, although both find the same elements through the case-insensitive search
                // below.
                foreach (var elementParameters in data.data.GroupBy(x => x.Item1).ToArray())
                {
                    string elementName = elementParameters.Key;
                    // With no active job, job is null and this call throws, so the catch replies
                    // E1.
                    var jobElements = job.FindJobElements(elementName, StringComparison.OrdinalIgnoreCase);
                    if (jobElements?.Count == 0)
                    {
                        // Groups handled before this one have already changed their elements.
                        // Nothing is undone, so the reply can be E3 after part of the request has
                        // been applied.
                        data.reply("E3");
                        return;
                    }

                    double? scaleX = null;
                    double? scaleY = null;
                    double? scaleZ = null;

                    double? offsetX = null;
                    double? offsetY = null;
                    double? offsetZ = null;
                    double? rotationX = null;
                    double? rotationY = null;
                    double? rotationZ = null;

                    // The mode applies to the whole group wherever its triple appears, because it
                    // is read only after every parameter has been parsed.
                    string mode = AbsoluteTransformMode;

                    foreach (var parameter in elementParameters)
                    {
                        // Numbers are parsed with the invariant culture, so "1.5" is valid and
                        // "1,5" is not, whatever the UI culture is.
                        var parsed = double.TryParse(parameter.Item3, NumberStyles.Float, CultureInfo.InvariantCulture, out double result);
                        switch (parameter.Item2.ToLower())
                        {
                            case "mode":
                                mode = parameter.Item3;
                                if (!IsValidMode(mode))
                                {
                                    data.reply("E0");
                                    return;
                                }
                                // The mode value is text, so the failed number parse is overridden
                                // here to keep it from giving E2.
                                parsed = true;
                                break;
                            // "rotation" is another name for "rotationz". If both are given, the
                            // later triple decides the value.
                            case "rotation":
                                rotationZ = result;
                                break;
                            case "scalex":
                                scaleX = result;
                                break;
                            case "scaley":
                                scaleY = result;
                                break;
                            case "scalez":
                                scaleZ = result;
                                break;
                            case "offsetx":
                                offsetX = result;
                                break;
                            case "offsety":
                                offsetY = result;
                                break;
                            case "offsetz":
                                offsetZ = result;
                                break;
                            case "rotationx":
                                rotationX = result;
                                break;
                            case "rotationy":
                                rotationY = result;
                                break;
                            case "rotationz":
                                rotationZ = result;
                                break;
                            default:
                                data.reply("E0");
                                return;
                        }
                        // The key is checked before the number, so an unknown key with a bad value
                        // replies E0, not E2.
                        if (!parsed)
                        {
                            data.reply("E2");
                            return;
                        }
                    }

                    bool relative = IsRelativeMode(mode);
                    // The parsed values are saved here so that each matching element can start
                    // from them again after the loop below has changed them.
                    var given = (scaleX, scaleY, scaleZ, rotationX, rotationY, rotationZ, offsetX, offsetY, offsetZ);
                    
                    foreach (var jobElement in jobElements)
                    {
                        // In relative mode scale is multiplied and rotation and offset are added.
                        // For example, scaleX 2 on a current scale of 1.5 gives 3, and offsetX 5
                        // on a current offset of 10 gives 15. Each element starts again from the
                        // given values, so several matching elements each get the same change.
                        (scaleX, scaleY, scaleZ, rotationX, rotationY, rotationZ, offsetX, offsetY, offsetZ) = given;
                        if (relative)
                        {
                            if (scaleX.HasValue)
                                scaleX *= jobElement.MarkableConfiguration.Scale.x;
                            if (scaleY.HasValue)
                                scaleY *= jobElement.MarkableConfiguration.Scale.y;
                            if (scaleZ.HasValue)
                                scaleZ *= jobElement.MarkableConfiguration.Scale.z;

                            if (rotationX.HasValue)
                                rotationX += jobElement.MarkableConfiguration.Rotation.x;
                            if (rotationY.HasValue)
                                rotationY += jobElement.MarkableConfiguration.Rotation.y;
                            if (rotationZ.HasValue)
                                rotationZ += jobElement.MarkableConfiguration.Rotation.z;

                            if (offsetX.HasValue)
                                offsetX += jobElement.MarkableConfiguration.Offset.x;
                            if (offsetY.HasValue)
                                offsetY += jobElement.MarkableConfiguration.Offset.y;
                            if (offsetZ.HasValue)
                                offsetZ += jobElement.MarkableConfiguration.Offset.z;
                        }
                        
                        // Any component the request did not give keeps the element's current
                        // value, so a request with only offsetX moves the element along X alone.
                        dvec3 scale = new dvec3(
                            scaleX ?? jobElement.MarkableConfiguration.Scale.x,
                            scaleY ?? jobElement.MarkableConfiguration.Scale.y,
                            scaleZ ?? jobElement.MarkableConfiguration.Scale.z);
                        dvec3 offset = new dvec3(
                            offsetX ?? jobElement.MarkableConfiguration.Offset.x,
                            offsetY ?? jobElement.MarkableConfiguration.Offset.y,
                            offsetZ ?? jobElement.MarkableConfiguration.Offset.z);
                        dvec3 rotation = new dvec3(
                            rotationX ?? jobElement.MarkableConfiguration.Rotation.x,
                            rotationY ?? jobElement.MarkableConfiguration.Rotation.y,
                            rotationZ ?? jobElement.MarkableConfiguration.Rotation.z);

                        jobElement.MarkableConfiguration.SetTransformation(scale, rotation, offset);
                    }

                }
                data.reply("OK");
            }
            catch (Exception)
            {
                data.reply("E1");
            }
        }

        #endregion
        
        #region Internal methods

        /// <summary>
        /// Copies each public property of the compile-time type T whose value on source is not
        /// null, and returns whether any was copied. Non-nullable value-type properties are never
        /// null once boxed, so they are always copied.
        /// </summary>
        internal bool UpdateProperties<T>(T target, T source)
        {
            PropertyInfo[] properties = typeof(T).GetProperties()
                .ToArray();
            bool found = false;
            foreach (PropertyInfo property in properties)
            {
                object value = property.GetValue(source);
                if (value != null)
                {
                    property.SetValue(target, value);
                    found = true;
                }
            }
            return found;
        }
        
        /// <summary>
        /// Sets every public property of T whose name matches propertyName regardless of case,
        /// converting the string to the property's type. It returns false when no name matches or
        /// the value is null.
        /// </summary>
        internal bool UpdateProperty<T>(T target, string propertyName, string value)
        {
            PropertyInfo[] properties = typeof(T).GetProperties()
                .Where(p => p.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase)).ToArray();
                
            bool found = false;
            foreach (PropertyInfo property in properties)
            {
                object convertedValue = value;
                if (convertedValue != null)
                {
                    Type type = property.PropertyType;
                    
                    // Handle nullable types
                    if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
                    {
                        // Convert.ChangeType cannot target Nullable<T>, so the underlying type is
                        // used instead. For example, "2.5" becomes a double and is then assigned
                        // to a double? property.
                        type = new NullableConverter(type).UnderlyingType;
                    }

                    // The invariant culture keeps the decimal point as '.'. A value that cannot be
                    // converted throws from Convert.ChangeType, and that exception is not caught
                    // here.
                    property.SetValue(target, Convert.ChangeType(convertedValue, type, CultureInfo.InvariantCulture));
                    found = true;
                }
            }
            return found;
        }


        #endregion
        
        #region Implementation of IDragSource

        public void StartDrag(IDragInfo dragInfo)
        {
            // Every drag that is allowed is offered only as a move.
            dragInfo.Effects = DragDropEffects.Move;
        }

        /// <summary>
        /// Allows a drag only when every selected item has the same parent. The first item's parent
        /// seeds allParents, and any item with another parent sets the effect to None and refuses
        /// the drag.
        /// </summary>
        public bool CanStartDrag(IDragInfo dragInfo)
        {
            List<Tuple<BaseJobItemViewModel, BaseJobItemViewModel, int>> sortedSelection =
                new List<Tuple<BaseJobItemViewModel, BaseJobItemViewModel, int>>();
            HashSet<BaseJobItemViewModel> allParents = new HashSet<BaseJobItemViewModel>();
            foreach (var item in SelectedJobItems)
            {
                
                var (parent, indexWithinParent) = GetParent(item);
                BaseJobItemViewModel p = parent;
                int i = indexWithinParent;
                if (allParents.Count == 0)
                    allParents.Add(p);
                if (!allParents.Contains(p))
                {
                    dragInfo.Effects = DragDropEffects.None;
                    return false;
                }
                sortedSelection.Add(Tuple.Create(item, p, i));
            }

            // Sorting by index within the parent puts the drag data in on-screen order. For
            // example, selected indices 4, 1 and 2 are packed as 1, 2 and 4.
            sortedSelection.Sort((a, b) => a.Item3.CompareTo(b.Item3));

            if (sortedSelection.Count > 0)
            {
                // The first item's type decides the shape of the tuples and the expected parent
                // type, and the casts assume every selected item is of that kind. If the first
                // item is none of the four kinds, Data is not set.
                if(sortedSelection[0].Item1 is JobElementHolderViewModel)
                    dragInfo.Data = new DragInfoWrapper
                    {
                        Content = sortedSelection.Select(x => 
                            Tuple.Create(
                                (JobElementHolderViewModel) x.Item1, 
                                x.Item2 as JobElementHolderViewModel, x.Item3)).ToList(),
                        JobElement = GetParentJobElement(SelectedJobItems.First())
                    };
                    
                else if(sortedSelection[0].Item1 is LayerViewModel)
                    dragInfo.Data = new DragInfoWrapper
                    {
                        Content = sortedSelection.Select(x =>
                            Tuple.Create(
                                (LayerViewModel) x.Item1, 
                                (JobElementHolderViewModel) x.Item2, x.Item3)).ToList(),
                        JobElement = GetParentJobElement(SelectedJobItems.First())
                    };
                else if(sortedSelection[0].Item1 is PathViewModel)
                    dragInfo.Data = new DragInfoWrapper
                    {
                        Content = sortedSelection.Select(x =>
                            Tuple.Create(
                                (PathViewModel) x.Item1, 
                                (LayerViewModel) x.Item2, x.Item3)).ToList(),
                        JobElement = GetParentJobElement(SelectedJobItems.First())
                    };
                else if(sortedSelection[0].Item1 is MetafileCommandViewModel)
                    dragInfo.Data = new DragInfoWrapper
                    {
                        Content = sortedSelection.Select(x =>
                            Tuple.Create(
                                (MetafileCommandViewModel) x.Item1, 
                                (PathViewModel) x.Item2, x.Item3)).ToList(),
                        JobElement = GetParentJobElement(SelectedJobItems.First())
                    };

            }
            else
            {
                // An empty selection still allows the drag, with an empty list as its data.
                dragInfo.Data = sortedSelection;
            }

            
            
            return true;
        }

        #endregion
    }
}
