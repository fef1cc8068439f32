/*
 * Base for image-processing elements whose model properties can be stepped through a list of
 * VariationParameter entries during testing. Each entry names a property by a dotted ModelPath,
 * and reflection helpers resolve that path on an element's model to an IVariationParameter whose
 * CurrentValue is read or written. Execute picks a looping or a single run. Looping runs step the
 * list either one parameter at a time or like an odometer, and AreAllLoopsFinished tells when
 * every Counter has reached its TryCount. SaveInputData and RestoreInputData snapshot and put back
 * the variation settings around the base class's own save and restore.
 */
using Newtonsoft.Json;
using OBNELIN.Marker.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace OBNELIN.Marker.JobElement.ImageProcessing
{
    /// <summary>
    /// Derived classes supply the model (GetModel), the plain run (DoExecuteWithoutLooping), the
    /// storing and resetting of their parameter values and, for looping, DoExecuteWithLooping.
    /// </summary>
    public abstract class BaseImageProcessingVariationCapableElement : BaseImageProcessingElement
    {
        [JsonProperty]
        protected bool AreParametersExpanded { get; set; } = true;
        [JsonProperty]
        protected bool IsTestingExpanded { get; set; } = true;
        [JsonProperty]
        protected bool IsAutoTest { get; set; } = true;

        /// <summary>
        /// Entries may belong to another element (see UpdateUsedVariationParameters), and
        /// GetSettingsFromView and RestoreInputData replace the whole list rather than editing it.
        /// </summary>
        public IList<VariationParameter> VariationParameters { get; set; } = new List<VariationParameter>();

        /// <summary>
        /// Snapshot taken by SaveInputData and written back by RestoreInputData; _oldIsToLoop holds
        /// ShouldLoop, and _oldVariationParameters holds a reference to the list, not a copy of its
        /// items.
        /// </summary>
        private bool _oldAreParametersExpanded;
        private bool _oldAreVariationsExpanded;
        private bool _oldIsTestingExpanded;
        private bool _oldIsAutoTest;
        private int _oldExecutionStartPointIndex;
        private IList<VariationParameter> _oldVariationParameters;
        private bool _oldIsToLoop;
        private bool _oldAreLoopPermutations;

        public abstract IEnumerable<KeyValuePair<string, string>> GetVariationProperties();

        protected BaseImageProcessingVariationCapableElement(BaseImageProcessingAutomation imageProcessingAutomation)
            : base(imageProcessingAutomation)
        {

        }

        [JsonProperty]
        protected bool AreVariationsExpanded { get; set; }
        public int ExecutionStartPointIndex { get; set; }
        public bool ShouldLoop { get; set; }

        public bool AreLoopPermutations { get; set; }



        /// <summary>
        /// A looping run happens only when ShouldLoop is set and the run was not started from the
        /// element's own GUI; the result of either run is kept in IsOk.
        /// </summary>
        public override bool Execute(CancellationToken cancellationToken)
        {
            if (ShouldLoop && !IsExecutionStartedByOwnGui) IsOk = DoExecuteWithLooping();
            else IsOk = DoExecuteWithoutLooping();

            return IsOk;
        }

        [JsonIgnore]
        public bool IsOk { get; private set; }

        protected abstract bool DoExecuteWithoutLooping();

        /// <summary>
        /// The default throws, so an element with ShouldLoop set must override this or Execute
        /// fails whenever it is not started from its own GUI.
        /// </summary>
        protected virtual bool DoExecuteWithLooping() { throw new ApplicationException("Not implemented."); }

        [JsonIgnore]
        public abstract bool IsSingleObjectFound { get; }

        /// <summary>
        /// The first pass writes each BaseValue into the given model, and the second pass writes it
        /// into each parameter's own element model; vp.Reset() is therefore called twice per
        /// parameter.
        /// </summary>
        public void ResetVariationsCounters(object modelToChange)
        {
            ResetVariationsCounters2(modelToChange);
            ResetVariationsCounters2(null);
        }

        private void ResetVariationsCounters2(object modelToChange)
        {
            foreach (VariationParameter vp in VariationParameters)
            {
                // When no model is given, each parameter's own element model is used.
                object model = modelToChange;
                if (model == null)
                {
                    BaseImageProcessingVariationCapableElement ivce = vp.ImageProcessingElement;
                    model = ivce.GetModel(null);
                }
                object ppValue = GetPropertyValueFromPath(model, vp.ModelPath);
                vp.Reset();
                // A path that does not resolve, or a property that is not an IVariationParameter,
                // still gets vp.Reset() but has no value written.
                if (ppValue is IVariationParameter ivp) ivp.CurrentValue = vp.BaseValue;
            }
        }

        public void UpdateUsedVariationParameters(BaseImageProcessingVariationCapableElement ipVce, bool areOwnParameters)
        {
            foreach (VariationParameter vp in VariationParameters)
            {
                vp.ImageProcessingElement = ipVce;
                vp.IsEditable = areOwnParameters;
            }
        }

        public void UpdateUsedVariationParametersEditableState()
        {
            foreach (VariationParameter vp in VariationParameters)
                vp.IsEditable = vp.ImageProcessingElement == this;
        }

        protected abstract void StoreOrResetVariationParameters(bool isToStore);

        /// <summary>
        /// Its current model value becomes both CurrentValue and BaseValue, and Counter starts at
        /// 0. ModelPath and the step and format settings come from the model property, so ModelPath
        /// may differ from propertyName. Any other property hits the debug assertion, and the
        /// method returns null.
        /// </summary>
        public virtual VariationParameter CreateVariationParameter(string propertyName, bool isOwnParameter)
        {
            object model = GetModel(null);

            object propertyValue = GetPropertyValueFromPath(model, propertyName);
            if (propertyValue is IVariationParameter ivp)
            {
                VariationParameter variationParameter = new VariationParameter()
                {
                    CurrentValue = ivp.CurrentValue,
                    BaseValue = ivp.CurrentValue,
                    ImageProcessingElement = this,
                    IsEditable = isOwnParameter,
                    Counter = 0,
                    IsToggleDirection = false,
                    ModelPath = ivp.ModelPath,
                    PropertyTitle = ivp.PropertyTitle,
                    Delta = ivp.Delta,
                    TryCount = ivp.TryCount,
                    Unit = ivp.Unit,
                    FormatString = ivp.FormatString
                };

                return variationParameter;
            }

            Debug.Assert(false);

            return null;
        }

        public virtual void UpdateVariationParameters(IEnumerable<VariationParameter> variationParameters)
        {
            if(VariationParameters == null) return;

            foreach (VariationParameter vp in variationParameters)
            {
                // Only parameters owned by this element have their CurrentValue refreshed from
                // this element's model.
                if (!vp.IsMyProcessingElement(this)) continue;

                object model = GetModel(null);
                object propertyValue = GetPropertyValueFromPath(model, vp.ModelPath);
                if (propertyValue is IVariationParameter ivp)
                {
                    if (vp.CurrentValue != ivp.CurrentValue) vp.CurrentValue = ivp.CurrentValue;
                }
            }
        }

        protected abstract object GetModel(object guiView);

        /// <summary>
        /// The value comes from newObjectValue, or, when that is null, it is read by path from the
        /// view and then from the view's model. A value that is not a double ends the call with
        /// nothing changed.
        /// </summary>
        public virtual void UpdateVariationParameterInView(IImageProcessingView guiView, string propertyName, bool isBaseValueToSet, object newObjectValue)
        {
            IList<VariationParameter> gui_variationParameters = guiView.GetVariationParameters() ?? VariationParameters;
            if (gui_variationParameters == null || !gui_variationParameters.Any()) return;

            // This value is always replaced, because the method returns before the loop unless a
            // double was found.
            double newDoubleValue = 0.123456789d;
            if(newObjectValue == null)
            {
                PropertyInfo propertyInfo = GetPropertyInfoFromPath(guiView, propertyName);
                object srcObject = guiView;
                if (propertyInfo == null)
                {
                    IIImageProcessingModelView ivm = guiView as IIImageProcessingModelView;
                    if (ivm != null)
                    {
                        srcObject = ivm.GetModel();
                        propertyInfo = GetPropertyInfoFromPath(srcObject, propertyName);
                    }
                }
                if (propertyInfo != null)
                {
                    newObjectValue = propertyInfo.GetValue(srcObject);
                }
            }
            if (newObjectValue is double)
            {
                newDoubleValue = (double)newObjectValue;
            }
            else
            {
                return;
            }

            foreach (VariationParameter vp in gui_variationParameters)
            {
                // Matching is by substring: "Threshold" hits both "Model.Threshold" and
                // "Model.ThresholdHigh". Only the first owned match in list order is updated.
                if (vp.IsMyProcessingElement(this) && vp.ModelPath.Contains(propertyName))
                {
                    if (vp.CurrentValue != newDoubleValue) vp.CurrentValue = newDoubleValue;
                    if (isBaseValueToSet) vp.BaseValue = vp.CurrentValue;
                    break;
                }
            }
        }

        /// <summary>
        /// The view's IsAutoTest is switched off while the new value is written into the model and
        /// is then set back to its earlier value. With a null view, the model is still written.
        /// </summary>
        public virtual void VaryParameter(VariationParameter variationParameter, IImageProcessingView guiView)
        {
            variationParameter.SetNextValue();

            object model = GetModel(guiView);
            bool wasAutoTest = guiView?.IsAutoTest ?? false;
            if (guiView != null) guiView.IsAutoTest = false;
            object propertyValue = GetPropertyValueFromPath(model, variationParameter.ModelPath);
            if (propertyValue is IVariationParameter ivp)
            {
                ivp.CurrentValue = variationParameter.CurrentValue;
            }
            if (guiView != null) guiView.IsAutoTest = wasAutoTest;
        }

        /// <summary>
        /// Any exception, for example from a null src or name, gives null. For a dotted name, the
        /// recursion continues with the first segment's PropertyInfo as its source.
        /// </summary>
        private static System.Reflection.PropertyInfo GetPropertyInfoFromPath(object src, string propName)
        {
            try
            {
                string[] spl = propName.Split(new char[] { '.' }, 2);

                if (spl.Length > 1)
                {
                    System.Reflection.PropertyInfo ppInfo = src.GetType().GetProperty(spl[0]);
                    return GetPropertyInfoFromPath(ppInfo, spl[1]);
                }
                return src.GetType().GetProperty(propName);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Recurses one dotted segment per level, reading each property's value. A missing property
        /// or any exception gives null.
        /// </summary>
        private static object GetPropertyValueFromPath(object src, string propertyPath)
        {
            try
            {
                string[] spl = propertyPath.Split(new char[] { '.' }, 2);

                Type type = src.GetType();
                if (spl.Length > 1)
                {
                    System.Reflection.PropertyInfo ppInfo = type.GetProperty(spl[0]);
                    if (ppInfo == null) return null;
                    int length = propertyPath.Split(new char[] { '.' }).Length - 1;
                    bool displayIsNoObject = propertyPath.Contains(',') && length == 1;
                    if (displayIsNoObject)
                    {
                        return GetPropertyValueFromPath(ppInfo.GetValue(src, null), spl[1]);
                    }
                    return GetPropertyValueFromPath(ppInfo.GetValue(src, null), spl[1]);
                }

                // Object.ToString returns the runtime type's full name unless it is overridden, so
                // these checks match the list types by name.
                string typeStr = src.ToString();
                if (typeStr.Contains("TransitionsLineModelList"))
                {
                    // The segment has the form "name,item,list" with 1-based indices. For
                    // "Threshold,2,3", itemIndex is 1 here, and below the third searcher of the
                    // second line model is chosen and its Threshold is read.
                    string[] nameItems = spl[0].Split(',');
                    string propName = nameItems[0];
                    int itemIndex = int.Parse(nameItems[1]) - 1;
                    int listIndex = int.Parse(nameItems[2]) - 1;

                    System.Reflection.PropertyInfo ppInfo = src.GetType().GetProperty("TransitionsLineModels");
                    object jobElement = ppInfo.GetValue(src);

                    IEnumerable<object> ienummerable = jobElement as IEnumerable<object>;
                    object jobItem = null;
                    int index = 0;
                    // Keeps the element at zero-based itemIndex, or the last one when the list is
                    // shorter. An index of 0 or less leaves jobItem null, the next GetType throws,
                    // and null is returned.
                    foreach (var keyValuePair in ienummerable)
                    {
                        if (index++ > itemIndex)
                            break;
                        jobItem = keyValuePair;
                    }

                    src = jobItem;
                    System.Reflection.PropertyInfo ppInfoTemp = src.GetType().GetProperty("TransitionSearcherModelList");
                    src = ppInfoTemp.GetValue(src);

                    typeStr = src.ToString();
                }

                if (typeStr.Contains("TransitionSearcherModelList"))
                {
                    PropertyInfo ppInfoTmp = src.GetType().GetProperty("TransitionSearcherModels");
                    Object obj = ppInfoTmp.GetValue(src);
                    IEnumerable<object> ienummerable = obj as IEnumerable<object>;
                    var ss = ppInfoTmp.GetValue(src) as List<object>;

                    string[] items = spl[0].Split(',');
                    string propName = items[0];
                    // A two-part segment "name,list" uses its second part as the searcher index,
                    // and a three-part segment uses its third part.
                    string listIndexString = items.Length == 3 ? items[2] : items[1];
                    int listIndex = int.Parse(listIndexString) - 1;
                    object changingObject = null;
                    int index = 0;
                    foreach (var keyValuePair in ienummerable)
                    {
                        if (index++ > listIndex)
                            break;
                        changingObject = keyValuePair;
                    }
                    // From here, the plain name is looked up on the chosen searcher instead of the
                    // whole segment.
                    type = changingObject.GetType();
                    propertyPath = propName;
                    src = changingObject;
                }

                System.Reflection.PropertyInfo pInfo = type.GetProperty(propertyPath);
                if (pInfo == null) return null;
                return pInfo.GetValue(src, null);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public override void GetSettingsFromView(IImageProcessingView view, bool addAllVariationParameters)
        {
            RefreshVariationParameterNames(view, addAllVariationParameters);

            IsSaveResultImage = view.IsSaveResultImageEnabled;
        }

        /// <summary>
        /// Starts from a new list, so parameters missing from the view are dropped. Entries without
        /// a ModelPath are skipped, and non-editable entries are kept only when
        /// addAllVariationParameters is set.
        /// </summary>
        private void RefreshVariationParameterNames(IImageProcessingView view, bool addAllVariationParameters)
        {
            VariationParameters = new List<VariationParameter>();

            foreach (VariationParameter vp in view.GetVariationParameters())
            {
                if ((vp.IsEditable || addAllVariationParameters) && !string.IsNullOrEmpty(vp.ModelPath)) VariationParameters.Add(vp);
            }
        }

        /// <summary>
        /// Also true for an empty list.
        /// </summary>
        public bool AreAllLoopsFinished()
        {
            bool result = true;
            foreach (VariationParameter vp in VariationParameters)
            {
                if (vp.Counter < vp.TryCount)
                {
                    result = false;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Steps the first parameter in list order that still has tries left, so each parameter is
        /// exhausted before the next one starts; returns null when none is left.
        /// </summary>
        public VariationParameter VaryParameterSequential(IImageProcessingView guiView)
        {
            foreach (VariationParameter vp in VariationParameters)
            {
                if (vp.Counter < vp.TryCount)
                {
                    ImageProcessingAutomation.VaryParameter(vp, guiView);
                    Debug.WriteLine($@"VaryParameterSequential(): {vp.PropertyTitle}, Counter: {vp.Counter}, CurrentValue: {vp.CurrentValue} ");
                    return vp;
                }
            }

            return null;
        }

        public void ResetVariationParameter(BaseImageProcessingVariationCapableElement ipSe, IImageProcessingView view, VariationParameter vp)
        {
            // Reset
            int tmpCounter = vp.Counter;
            vp.CurrentValue = vp.BaseValue;
            // Counter is -1 only for the call below, and the saved value is put back afterwards,
            // so the reset does not change how far the parameter has got.
            vp.Counter = -1;

            // The reset parameter itself is varied, which writes its base value into the model.
            ipSe.ImageProcessingAutomation.VaryParameter(vp, view);
            vp.Counter = tmpCounter;
        }

        /// <summary>
        /// Works like an odometer. When parameter i is exhausted but i+1 is not, i+1 is stepped and
        /// parameters 0..i get ResetParameter. With A (TryCount 2) listed before B, A is stepped
        /// until exhausted, and then one call steps B and resets A. Returns null when nothing could
        /// be stepped.
        /// </summary>
        public VariationParameter VaryParameterPermutational(IImageProcessingView guiView)
        {
            VariationParameter[] vps = VariationParameters.ToArray();

            for (int vpIndex = 0; vpIndex < vps.Length; vpIndex++)
            {
                VariationParameter vp = vps[vpIndex];

                if (vp.Counter < vp.TryCount)
                {
                    ImageProcessingAutomation.VaryParameter(vp, guiView);
                    Debug.WriteLine($@"{vp.ModelPath}: {vp.Counter}");
                    return vp;
                }

                if (vpIndex < vps.Length - 1)
                {
                    VariationParameter vpn = vps[vpIndex + 1];

                    if (vpn.Counter < vpn.TryCount)
                    {
                        ImageProcessingAutomation.VaryParameter(vpn, guiView);
                        Debug.WriteLine($@"{vpn.ModelPath}: {vpn.Counter}");
                        for (int j = 0; j <= vpIndex; j++) ResetParameter(vps[j]);
                        Debug.WriteLine($@"{vp.ModelPath}: {vp.Counter}");
                        return vpn;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Matches by ModelPath, not by reference, and resets only the first entry with that path
        /// in this element's list.
        /// </summary>
        protected virtual void ResetParameter(VariationParameter variationParameter)
        {
            foreach (VariationParameter vp in VariationParameters)
            {
                if (vp.ModelPath == variationParameter.ModelPath)
                {
                    vp.Reset();
                    break;
                }
            }
        }

        protected override void SaveInputData()
        {
            // RestoreInputData handles the variation values in the reverse order: the base restore
            // comes first, then the reset.
            StoreOrResetVariationParameters(true);
            base.SaveInputData();

            _oldAreParametersExpanded = AreParametersExpanded;
            _oldAreVariationsExpanded = AreVariationsExpanded;
            _oldExecutionStartPointIndex = ExecutionStartPointIndex;
            _oldIsTestingExpanded = IsTestingExpanded;
            _oldIsToLoop = ShouldLoop;
            _oldVariationParameters = VariationParameters;
            _oldAreLoopPermutations = AreLoopPermutations;
            _oldIsAutoTest = IsAutoTest;
        }

        protected override void RestoreInputData()
        {
            // IsAutoTest stays false while the base data and parameters are restored, and it gets
            // its saved value only at the very end.
            IsAutoTest = false;
            base.RestoreInputData();
            StoreOrResetVariationParameters(false);

            AreParametersExpanded = _oldAreParametersExpanded;
            AreVariationsExpanded = _oldAreVariationsExpanded;
            ExecutionStartPointIndex = _oldExecutionStartPointIndex;
            IsTestingExpanded = _oldIsTestingExpanded;
            ShouldLoop = _oldIsToLoop;
            VariationParameters = _oldVariationParameters;
            AreLoopPermutations = _oldAreLoopPermutations;

            IsAutoTest = _oldIsAutoTest;
        }
    }
}
