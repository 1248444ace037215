/*
 * Holds a snapshot of a machine's diagnostic state as plain settable properties grouped into
 * nested classes: software version, displays, touch devices, connections, system load, clock,
 * messages, self-checks, board status and network inputs. Every class overrides Equals to compare
 * field by field. Scalar and nested-object fields go through SafeEqual and list fields go through
 * HasSameElementsAs, both extension methods from the Fanout namespace. A property left out of its
 * class's Equals is ignored when two snapshots are compared. Public parameterless constructors and
 * settable properties let XmlCurrentStatusSerializer turn the whole tree into XML and back.
 */
using System.Collections.Generic;
using Calrevel.Messaging.Fanout;

namespace Calrevel.Messaging.DiagnosticExchange
{
    public class CurrentStatus
    {
        public string SoftwareVersion { get; set; }
        public int MonitorCount { get; set; }
        public string MonitorResolution { get; set; }
        public int NumberOfTouchDevices { get; set; }
        public List<Connection> Connections { get; set; }
        public System SystemInformation { get; set; }
        public Time CurrentTime { get; set; }
        public List<string> Messages { get; set; }
        public List<SelfCheck> Checks { get; set; }
        public UvioStatus Uvio { get; set; }
        public List<NetworkInput> NetworkInputs { get; set; }

        /// <summary>
        /// Returns false for null or for any object that is not a CurrentStatus, though a subclass
        /// instance still passes the cast. Otherwise it compares all eleven properties and stops at
        /// the first mismatch, because &amp;&amp; short-circuits.
        /// </summary>
        public override bool Equals(object obj)
        {
            var otherStatus = obj as CurrentStatus;
            if (otherStatus == null)
                return false;

            // SafeEqual and HasSameElementsAs are extension methods, so calling them on a null
            // property does not itself throw; how null values compare depends on their
            // definitions.
            return (SoftwareVersion.SafeEqual(otherStatus.SoftwareVersion) &&
                    MonitorCount.SafeEqual(otherStatus.MonitorCount) &&
                    MonitorResolution.SafeEqual(otherStatus.MonitorResolution) &&
                    NumberOfTouchDevices.SafeEqual(otherStatus.NumberOfTouchDevices) &&
                    Connections.HasSameElementsAs(otherStatus.Connections) &&
                    SystemInformation.SafeEqual(otherStatus.SystemInformation) &&
                    CurrentTime.SafeEqual(otherStatus.CurrentTime) &&
                    Messages.HasSameElementsAs(otherStatus.Messages) &&
                    Checks.HasSameElementsAs(otherStatus.Checks) &&
                    Uvio.SafeEqual(otherStatus.Uvio) &&
                    NetworkInputs.HasSameElementsAs(otherStatus.NetworkInputs));
        }

        /// <summary>
        /// Holds one network input's name and its data-usage text; two inputs are equal only when
        /// both strings match through SafeEqual.
        /// </summary>
        public class NetworkInput
        {
            public string Name { get; set; }
            public string DataUsage { get; set; }
            
            public override bool Equals(object obj)
            {
                var otherNetworkInput = obj as NetworkInput;
                if (otherNetworkInput == null)
                    return false;

                return (Name.SafeEqual(otherNetworkInput.Name) &&
                        DataUsage.SafeEqual(otherNetworkInput.DataUsage));
            }
        }

        /// <summary>
        /// Board status holds a presence flag, firmware and CPLD version strings, two temperatures
        /// as whole degrees Fahrenheit and a text description per input; all seven fields must
        /// match for equality.
        /// </summary>
        public class UvioStatus
        {
            public bool HasUvioBoard { get; set; }
            public string FirmwareVersion { get; set; }
            public string CpldVersion { get; set; }
            public int FpgaTempInF { get; set; }
            public int UvioBoardTempInF { get; set; }
            public string Input1Info { get; set; }
            public string Input2Info { get; set; }

            public override bool Equals(object obj)
            {
                var otherUvioStatus = obj as UvioStatus;
                if (otherUvioStatus == null)
                    return false;

                return (HasUvioBoard.SafeEqual(otherUvioStatus.HasUvioBoard) &&
                        FirmwareVersion.SafeEqual(otherUvioStatus.FirmwareVersion) &&
                        CpldVersion.SafeEqual(otherUvioStatus.CpldVersion) &&
                        FpgaTempInF.SafeEqual(otherUvioStatus.FpgaTempInF) &&
                        UvioBoardTempInF.SafeEqual(otherUvioStatus.UvioBoardTempInF) &&
                        Input1Info.SafeEqual(otherUvioStatus.Input1Info) &&
                        Input2Info.SafeEqual(otherUvioStatus.Input2Info));
            }
        }

        /// <summary>
        /// A named connection with a free-text info string; both must match for two connections to
        /// be equal.
        /// </summary>
        public class Connection
        {
            public string Name { get; set; }
            public string Info { get; set; }
            
            public override bool Equals(object obj)
            {
                var otherConnection = obj as Connection;
                if (otherConnection == null)
                    return false;

                return (Name.SafeEqual(otherConnection.Name) &&
                        Info.SafeEqual(otherConnection.Info));
            }
        }

        /// <summary>
        /// Inside CurrentStatus the name System refers to this class, and within it TimeSpan refers
        /// to the nested class below, so framework types in this scope must be written with
        /// global::System.
        /// </summary>
        public class System
        {
            /// <summary>
            /// Uses the nested TimeSpan (days, hours, minutes), not the framework TimeSpan, so
            /// uptime has only minute resolution.
            /// </summary>
            public TimeSpan Uptime { get; set; }
            public int CpuTempInF { get; set; }
            public int CpuFanSpeed { get; set; }
            public int TotalMemoryUsedInMb { get; set; }
            public int CpuUsage { get; set; }
            public int FreeDiskSpaceInMb { get; set; }
            public List<Program> TopMemoryUsers { get; set; }
            
            public override bool Equals(object obj)
            {
                var otherSystem = obj as System;
                if (otherSystem == null)
                    return false;

                return (Uptime.SafeEqual(otherSystem.Uptime) &&
                        CpuTempInF.SafeEqual(otherSystem.CpuTempInF) &&
                        CpuFanSpeed.SafeEqual(otherSystem.CpuFanSpeed) &&
                        TotalMemoryUsedInMb.SafeEqual(otherSystem.TotalMemoryUsedInMb) &&
                        CpuUsage.SafeEqual(otherSystem.CpuUsage) &&
                        FreeDiskSpaceInMb.SafeEqual(otherSystem.FreeDiskSpaceInMb) &&
                        TopMemoryUsers.HasSameElementsAs(otherSystem.TopMemoryUsers));
            }

            /// <summary>
            /// Has no seconds field, so uptimes read 40 seconds apart can still compare equal when
            /// days, hours and minutes agree. Fields are compared one by one with no normalising,
            /// so 1 day 0 hours and 0 days 24 hours are not equal.
            /// </summary>
            public class TimeSpan
            {
                public int Days { get; set; }
                public int Hours { get; set; }
                public int Minutes { get; set; }
                
                public override bool Equals(object obj)
                {
                    var otherTimeSpan = obj as TimeSpan;
                    if (otherTimeSpan == null)
                        return false;

                    return (Days.SafeEqual(otherTimeSpan.Days) &&
                            Hours.SafeEqual(otherTimeSpan.Hours) &&
                            Minutes.SafeEqual(otherTimeSpan.Minutes));
                }
            }

            /// <summary>
            /// One entry of the top-memory list: a program name and its memory in megabytes, both
            /// compared for equality.
            /// </summary>
            public class Program
            {
                public string Name { get; set; }
                public int MemoryUsedInMb { get; set; }
                
                public override bool Equals(object obj)
                {
                    var otherProgram = obj as Program;
                    if (otherProgram == null)
                        return false;

                    return (Name.SafeEqual(otherProgram.Name) &&
                            MemoryUsedInMb.SafeEqual(otherProgram.MemoryUsedInMb));
                }
            }
        }

        /// <summary>
        /// Stores clock time as hour and minute only, so two snapshots taken within the same minute
        /// match on CurrentTime.
        /// </summary>
        public class Time
        {
            public int Hour { get; set; }
            public int Minute { get; set; }
            
            public override bool Equals(object obj)
            {
                var otherTime = obj as Time;
                if (otherTime == null)
                    return false;

                return (Hour.SafeEqual(otherTime.Hour) &&
                        Minute.SafeEqual(otherTime.Minute));
            }
        }

        /// <summary>
        /// A named self-check and whether it passed; two checks are equal only when both the name
        /// and the pass flag match.
        /// </summary>
        public class SelfCheck
        {
            public string Name { get; set; }
            public bool Successful { get; set; }
            
            public override bool Equals(object obj)
            {
                var otherSelfCheck = obj as SelfCheck;
                if (otherSelfCheck == null)
                    return false;

                return (Name.SafeEqual(otherSelfCheck.Name) &&
                        Successful.SafeEqual(otherSelfCheck.Successful));
            }
        }
    }
}
