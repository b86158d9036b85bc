/*
 * Holds a zone's state as one uint and exposes each flag as a bool property that reads or writes
 * its own bit through Get and Set. Setting a property changes only that bit and leaves the rest of
 * State as it was. State can therefore be assigned whole and then read flag by flag, or built up
 * one flag at a time. Starting from 0, setting InFire and then AnyInputsDisabled gives 0x00010001.
 */
using System;

namespace Advanced.Domain
{
    // A zone's state as flags: the conditions in the low word, what is disabled in the high word. The same bits are
    // a point's equivalent zone condition.
    public class Zone
    {
        /// <summary>
        /// Private, so callers reach the bits only through the properties or the raw State.
        /// </summary>
        [Flags]
        private enum ZoneFlags : uint
        {
            InFire = 0x0001,
            InDoubleKnockFire = 0x0002,
            InPreAlarm = 0x0004,
            InFault = 0x0008,
            InSupervisoryAlarm = 0x0010,
            InPlantAlarm = 0x0020,
            InTestAlarm = 0x0040,
            InActiveControl = 0x0080,
            MaintenanceWarning = 0x0100,
            /// <summary>
            /// The "disabled" and "not disabled" flags are separate bits, not complements: a zone
            /// with some inputs disabled and some not has both 0x00010000 and 0x00040000 set.
            /// </summary>
            AnyInputsDisabled = 0x00010000,
            AnyOutputsDisabled = 0x00020000,
            AnyInputsNotDisabled = 0x00040000,
            AnyOutputsNotDisabled = 0x00080000
        }

        /// <summary>
        /// Assigning this replaces every flag at once.
        /// </summary>
        public uint State { get; set; }

        public bool AnyInputsDisabled
        {
            get { return Get(ZoneFlags.AnyInputsDisabled); }
            set { Set(ZoneFlags.AnyInputsDisabled, value); }
        }

        public bool AnyOutputsDisabled
        {
            get { return Get(ZoneFlags.AnyOutputsDisabled); }
            set { Set(ZoneFlags.AnyOutputsDisabled, value); }
        }

        public bool AnyInputsNotDisabled
        {
            get { return Get(ZoneFlags.AnyInputsNotDisabled); }
            set { Set(ZoneFlags.AnyInputsNotDisabled, value); }
        }

        public bool AnyOutputsNotDisabled
        {
            get { return Get(ZoneFlags.AnyOutputsNotDisabled); }
            set { Set(ZoneFlags.AnyOutputsNotDisabled, value); }
        }

        public bool InFire
        {
            get { return Get(ZoneFlags.InFire); }
            set { Set(ZoneFlags.InFire, value); }
        }

        public bool InDoubleKnockFire
        {
            get { return Get(ZoneFlags.InDoubleKnockFire); }
            set { Set(ZoneFlags.InDoubleKnockFire, value); }
        }

        public bool InFault
        {
            get { return Get(ZoneFlags.InFault); }
            set { Set(ZoneFlags.InFault, value); }
        }

        public bool InSupervisoryAlarm
        {
            get { return Get(ZoneFlags.InSupervisoryAlarm); }
            set { Set(ZoneFlags.InSupervisoryAlarm, value); }
        }

        public bool InPlantAlarm
        {
            get { return Get(ZoneFlags.InPlantAlarm); }
            set { Set(ZoneFlags.InPlantAlarm, value); }
        }

        public bool InTestAlarm
        {
            get { return Get(ZoneFlags.InTestAlarm); }
            set { Set(ZoneFlags.InTestAlarm, value); }
        }

        public bool InPreAlarm
        {
            get { return Get(ZoneFlags.InPreAlarm); }
            set { Set(ZoneFlags.InPreAlarm, value); }
        }

        public bool InActiveControl
        {
            get { return Get(ZoneFlags.InActiveControl); }
            set { Set(ZoneFlags.InActiveControl, value); }
        }

        public bool MaintenanceWarning
        {
            get { return Get(ZoneFlags.MaintenanceWarning); }
            set { Set(ZoneFlags.MaintenanceWarning, value); }
        }

        /// <summary>
        /// Tests the value passed in, not this zone's State, so it can check any state word.
        /// </summary>
        public bool IsInFire(uint state)
        {
            return (state & (uint) ZoneFlags.InFire) != 0;
        }

        private bool Get(ZoneFlags flag)
        {
            return (State & (uint) flag) != 0;
        }

        private void Set(ZoneFlags flag, bool value)
        {
            // For example, clearing InFault from 0x0009 gives 0x0009 & ~0x0008 = 0x0001.
            State = value ? State | (uint) flag : State & ~(uint) flag;
        }
    }
}
