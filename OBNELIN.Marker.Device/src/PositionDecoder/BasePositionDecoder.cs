/*
 * Converts between raw encoder counts and physical positions using the profile's DistancePerCount,
 * and leaves hardware access and profile creation to subclasses. The constructor resolves a
 * Validator and then calls the subclass's CreateDefaultProfile. Connect and Disconnect return
 * early when already in the requested state, and they only change IsConnected and raise events
 * after DoConnect or DoDisconnect returns.
 */
using System;
using System.Collections.Generic;
using OBNELIN.Marker.DependencyFactory;
using SimpleValidator;
using SimpleValidator.Results;
using static System.Math;

namespace OBNELIN.Marker.Device.PositionDecoder
{
    public abstract class BasePositionDecoder : BaseDeviceController
    {
        #region Depandancy Injected

        protected Validator Validator { get; private set; }

        #endregion

        #region Fields

        protected double Delta { get; }

        #endregion

        #region Properties

        public int ModuleID { get; set; } = default(int);


        #endregion

        protected BasePositionDecoder()
        {
            Flags = PositionDecoderFlags.None;

            Delta = Pow(10, -12);

            // This runs a virtual call from the base constructor: the subclass's field
            // initializers have run by now, but its constructor body has not.
            InjectDependencies();
        }

        private void InjectDependencies()
        {
            Validator = InstanceResolver.Create<Validator>();

            ApplyDefaultProfile();
        }

        public DecoderProfile Profile { get; set; }
        public virtual bool CanDoMarkOnTheFlyCompensation { get { return false; } }
        public PositionDecoderFlags Flags { get; set; }
        public bool EnableLogging { get; set; }
        public string LogPath { get; set; }

        #region Position Manipulation

        public virtual double GetPosition()
        {
            // Profile must already be set, normally by CreateDefaultProfile; for example, 1500
            // counts at 0.002 per count gives 3.0.
            return GetCounts() * Profile.DistancePerCount;
        }

        public virtual void SetPosition(double position)
        {
            // The position is rounded to the nearest whole count, so 3.0001 / 0.002 = 1500.05
            // becomes 1500.
            SetCounts((int)Round(position / Profile.DistancePerCount));
        }

        #endregion

        #region Connect/Disconnect device

        public override void Connect()
        {
            if (IsConnected) return;

            DoConnect();

            // This is set only after DoConnect returns, so if DoConnect throws, the state stays
            // disconnected and a later Connect tries again.
            IsConnected = true;

            InvokeConnected();
        }
         
        public override void Disconnect()
        {
            if (!IsConnected) return;

            DoDisconnect();

            IsConnected = false;

            InvokeDisconnected();
        }

        #endregion

        #region Abstract methods

        public abstract int GetCounts();
        public abstract void SetCounts(int counts);
        public abstract void GetDecoderConfig();
        public abstract void SetDecoderConfig();
        protected abstract void CreateDefaultProfile();

        protected abstract void DoConnect();
        protected abstract void DoDisconnect();

        public abstract IList<ValidationError> ValidateProperties();

        #endregion

        #region Utility methods

        private void ApplyDefaultProfile()
        {
            CreateDefaultProfile();
        }

        #endregion Utility methods
    }
}
