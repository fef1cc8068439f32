/*
 * Holds the configurable texts and element lists for an image processing automation. Title,
 * message and the OK and cancel labels start from GUI resource defaults, while the used and
 * available image processing elements are kept as plain collections. Subclasses raise an event
 * carrying an element and a callback so that a subscriber can render that element's UI.
 */
using System;
using System.Collections.Generic;
using OBNELIN.Marker.Assets;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Plugin.GUI;

namespace OBNELIN.Marker.JobElement
{
    public abstract class BaseImageProcessingAutomation : BaseAutomationJobElement<bool>
    {
        private string _message;

        public string Message
        {
            get { return _message; }
            set { UpdateField(ref _message, value); }
        }

        private string _title;

        public string Title
        {
            get { return _title; }
            set { UpdateField(ref _title, value); }
        }

        /// <summary>
        /// Starts as an empty list, so the getter returns a list until a caller assigns another
        /// one. The setter stores the reference as given and does not go through UpdateField.
        /// </summary>
        private List<BaseImageProcessingElement> _usedImageProcessingElements = new List<BaseImageProcessingElement>();
        public IDictionary<Type, Metadata> AvailableImageProcessingElements { get; set; }

        public List<BaseImageProcessingElement> UsedImageProcessingElements
        {
            get { return _usedImageProcessingElements; }
            set { _usedImageProcessingElements = value; }
        }

        private string _okLabel;

        public string OkLabel
        {
            get { return _okLabel; }
            set { UpdateField(ref _okLabel, value); }
        }

        private string _cancelLabel;

        public string CancelLabel
        {
            get { return _cancelLabel; }
            set { UpdateField(ref _cancelLabel, value); }
        }

        /// <summary>
        /// Used to render the UI for image processors.
        /// </summary>
        public event Action<BaseImageProcessingElement, Action> ImageProcessingElementUIRequested;

        /// <summary>
        /// Invokes ImageProcessingElementUIRequested.
        /// </summary>
        protected void InvokeIPProcElementUIRequested(BaseImageProcessingElement IPProcEl, Action callback)
        {
            // If nothing has subscribed, nothing happens, and the callback is not invoked here.
            ImageProcessingElementUIRequested?.Invoke(IPProcEl, callback);
        }

        protected BaseImageProcessingAutomation()
        {
            // The defaults go through the property setters, so they take the same UpdateField path
            // as later assignments.
            Title = GUIResources.Defaulttitle;
            Message = GUIResources.Defaultmessage;
            OkLabel = GUIResources.Defaultoklabel;
            CancelLabel = GUIResources.Defaultcancellabel;
        }
    }
}
