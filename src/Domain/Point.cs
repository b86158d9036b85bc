/*
 * Maps a point's configured action to what it shows when active, and a visible state to its state
 * category, through two lookup tables. An action byte indexes actionVisibleStates, and the
 * resulting visible state indexes visibleStatePointStates. Both tables must stay in the order of
 * the enum that indexes them. A byte past a table's end throws IndexOutOfRangeException. The IsIn
 * tests compare a byte against one PointState value.
 */
using Advanced.FileProcessing.NCF;

namespace Advanced.Domain
{
    public static class Point
    {
        public enum PointState : byte
        {
            Normal,
            FireKnockdown,
            PreAlarm,
            Fault,
            SupervisoryAlarm,
            PlantAlarm,
            TestAlarm,
            Control,
            Maintenance,
            Disabled
        }

        public enum VisibleState : byte
        {
            Normal,
            Fire,
            PreAlarm,
            Fault,
            Supervisory,
            Plant,
            Test,
            Maintenance,
            Control1,
            Disable,
            Percentage,
            Entry
        }

        /// <summary>
        /// Has no Normal or Fault: an action is only what an input does when it activates.
        /// </summary>
        public enum PointAction : byte
        {
            Fire,
            PreAlarm,
            Supervisory,
            Plant,
            Test,
            Maintenance,
            Control1,
            Disable,
            Percentage,
            Entry
        }

        // Indexed by PointAction: what an input of that action shows when it activates.
        private static readonly VisibleState[] actionVisibleStates =
        {
            VisibleState.Fire, VisibleState.PreAlarm, VisibleState.Supervisory, VisibleState.Plant, VisibleState.Test,
            VisibleState.Maintenance, VisibleState.Control1, VisibleState.Disable, VisibleState.Percentage, VisibleState.Entry
        };

        // Indexed by VisibleState: its state category.
        private static readonly PointState[] visibleStatePointStates =
        {
            PointState.Normal, PointState.FireKnockdown, PointState.PreAlarm, PointState.Fault, PointState.SupervisoryAlarm,
            PointState.PlantAlarm, PointState.TestAlarm, PointState.Maintenance, PointState.Control, PointState.Control,
            PointState.Control, PointState.Control
        };

        /// <summary>
        /// For example, action 6 (Control1) gives VisibleState.Control1.
        /// </summary>
        public static VisibleState GetVisibleState(byte action)
        {
            return actionVisibleStates[action];
        }

        public static PointState GetPointState(byte visibleState)
        {
            // For example, Percentage (10) gives PointState.Control; all four control visible
            // states share that one category.
            return visibleStatePointStates[visibleState];
        }

        public static bool IsInFire(byte state)
        {
            // Compares against PointState values: visible Fire maps to FireKnockdown, so a
            // visible-state byte passed here gives a different answer.
            return state == (byte) PointState.FireKnockdown;
        }

        public static bool IsInPreAlarm(byte state)
        {
            return state == (byte) PointState.PreAlarm;
        }

        public static bool IsInFault(byte state)
        {
            return state == (byte) PointState.Fault;
        }

        public static bool IsInSupervisoryAlarm(byte state)
        {
            return state == (byte) PointState.SupervisoryAlarm;
        }

        public static bool IsInPlantAlarm(byte state)
        {
            return state == (byte) PointState.PlantAlarm;
        }

        public static bool IsInTestAlarm(byte state)
        {
            return state == (byte) PointState.TestAlarm;
        }

        public static bool IsInMaintenance(byte state)
        {
            // Visible Maintenance is 7, but its category Maintenance is 8, so only a PointState
            // byte gives the right answer here.
            return state == (byte) PointState.Maintenance;
        }

        // The input of an output device, on a loop protocol that reports output feedback, only reports that
        // output's own feedback: it is not simulated.
        public static bool IsHiddenInput(byte protocol, FilePoint point)
        {
            // Both device bytes must be non-zero; the same point on LoopProtocol.Standard is still
            // simulated.
            return protocol == (byte) LoopProtocol.ReportsOutputFeedback && point.InputDevice != 0 && point.OutputDevice != 0;
        }
    }
}
