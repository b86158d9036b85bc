/*
 * A point's current value, with its fields written in the order NetworkMessageItem.Fields returns
 * them. Index, Properties and Zone take two bytes each, and the rest take one. Disabled goes out
 * as 0 or 1, and Text as a length byte followed by its ASCII bytes. With Text "Hall" the message
 * is 35 bytes: 31 fixed plus 4.
 */
using System;

namespace Advanced.Message.Network
{
    public class ContainsPointCv : NetworkMessageItem
    {
        [Flags]
        public enum PointData : byte
        {
            pdDCFLAG = 0x01
        }

        public ushort Index { get; set; }
        public byte NodeId { get; set; }
        public byte SectorId { get; set; }
        public byte Measurement { get; set; }
        public ushort Properties { get; set; }
        public byte Action { get; set; }
        public ushort Zone { get; set; }
        public byte Loop { get; set; }
        public byte Address { get; set; }
        public byte SubAddress { get; set; }
        public byte DeviceCount { get; set; }
        public byte VisibleState { get; set; }
        public byte EngineeringValue { get; set; }
        public byte StateCategory { get; set; }
        public bool Disabled { get; set; }
        public byte SensitivityMode { get; set; }
        public byte DeviceFlags { get; set; }
        public string Text { get; set; }
        public byte DetectorNumber { get; set; }
        public byte MeasurementVariant { get; set; }
        public byte AlarmVariant { get; set; }
        public byte ProtocolSummary { get; set; }
        public byte ReEnableTimeByte1 { get; set; }
        public byte ReEnableTimeByte2 { get; set; }
        public byte ReEnableTimeByte3 { get; set; }
        public byte ReEnableTimeByte4 { get; set; }

        public ContainsPointCv() : this(networkMessageId.RmcPOINT_CV)
        {
        }

        /// <summary>
        /// Lets a derived message reuse every field under its own id, as the new point alarm does.
        /// </summary>
        protected ContainsPointCv(networkMessageId id) : base(id)
        {
        }
    }
}
