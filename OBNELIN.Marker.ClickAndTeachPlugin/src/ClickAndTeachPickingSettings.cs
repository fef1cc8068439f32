/*
 * Holds the options for one click-and-teach picking run and hands picking events to subscribers.
 * RaisePickingEvent attaches these settings to the event argument. It then chains each handler
 * call onto the previous one, so handlers run one at a time on the thread pool in the order the
 * events were raised. The argument class carries the event kind, a center point, an image and tile
 * counters.
 */
using GlmSharp;
using OBNELIN.Marker;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace OBNELIN.Marker.ClickAndTeachPlugin
{
    public class ClickAndTeachPickingSettings
    {
        #region Fields
        /// <summary>
        /// Guards the read-and-replace of _lastPickingEventTask, so two concurrent raises cannot
        /// both continue from the same task and lose their ordering.
        /// </summary>
        private readonly object _pickingEventLock = new object();
        /// <summary>
        /// Starts as an already completed task, so the first queued event runs at once.
        /// </summary>
        private Task _lastPickingEventTask = Task.FromResult<object>(null);
        #endregion Fields
        #region Constructors
        public ClickAndTeachPickingSettings()
        {
        }
        #endregion Constructors

        #region Properties
        public ClickAndTeachViewModel Model { get;  set; }
        public dvec3 CenterPointWorld { get;  set; }
        public List<dvec3> PointList { get;  set; }
        public bool IsContour { get;  set; }
        public bool ArePicturesToSave { get;  set; }
        public bool AreCoordinatesToAdd { get;  set; }
        public bool IsOutOfFieldToSkip { get;  set; }
        public bool UpdateCTPanel { get;  set; }
        /// <summary>
        /// Reads through Model, so it throws a NullReferenceException until Model is assigned.
        /// </summary>
        public bool HidePointer { get => Model.HidePointerWhileTakePicture; }
        public bool WaitForImage { get; set; } = true;
        public slf4net.ILogger Logger { get;  set; }
        #endregion Properties
        #region Delegates and Events
        public delegate void ClickAndTeachPicking(object sender, ClickAndTeachPickingEventArg arg);
        public event ClickAndTeachPicking PickingEvent;
        public void RaisePickingEvent(object sender, ClickAndTeachPickingEventArg arg)
        {
            // Set before queuing so the handler can reach the settings through the argument alone.
            arg.Settings = this;
            lock (_pickingEventLock)
            {
                // ContinueWith without options runs even if the previous handler threw, so one
                // failing event does not block later ones.
                _lastPickingEventTask = _lastPickingEventTask.ContinueWith(_ =>
                {
                    // The event is read when the task runs, not when it is raised, so subscribers
                    // added in between still receive it.
                    PickingEvent?.Invoke(sender, arg);
                }, TaskScheduler.Default);
            }
        }
        #endregion Delegates and Events

        #region Methods
        #endregion Methods
    }
    public class ClickAndTeachPickingEventArg
    {
        #region Fields
        #endregion Fields
        #region Constructors
        public ClickAndTeachPickingEventArg()
        {
        }
        #endregion Constructors
        #region Properties
        public ClickAndTeachPickingSettings Settings { get; set; }
        public Types Type { get; set; }
        public GlmSharp.dvec3 CenterPoint { get; set; }
        public Emgu.CV.Mat Image { get; set; }
        public int TotalTiles { get; set; }
        public int CurrentTile { get; set; }
        #endregion Properties

        #region Delegates and Events
        #endregion Delegates and Events
        #region Enums
        public enum Types
        {
            None,
            Init,
            Picked,
            CenterPicked,
            Finished
        }
        #endregion Enums

        #region Methods
        #endregion Methods
    }
}
