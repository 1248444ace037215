/*
 * Holds the admin and session security options as a plain property bag. Copy builds a second
 * instance with the same values, and Equals and GetHashCode both read the same ten properties, so
 * a copy compares equal to its source until one of them is changed. A copy taken before edits can
 * therefore be compared with the current object to find whether any setting changed.
 */
using System;
using FENVAVEL.AddressBook;
using FENVAVEL.Logging;

namespace Fix.Jalvera.Quateza.Common
{
    public class SecuritySettings
    {
        public string AdminPassword { get; set; }

        public bool IsRestartOverrideEnabled { get; set; }

        public bool IsInactiveOverrideEnabled { get; set; }

        public int InactivityMinutes { get; set; }

        public bool IsForeverSecure { get; set; }

        public string PersistentPassword { get; set; }

        public string SecurePassword { get; set; }

        public DateTime SessionEndTime { get; set; }

        public bool IsMeetingSecure { get; set; }

        public bool StartNewSecureSessionOnIdle { get; set; }

        /// <summary>
        /// Member-wise copy: the strings are immutable and DateTime is a value type, so the result
        /// shares no mutable state with this object. A property added to the class must also be
        /// added here, in Equals and in GetHashCode, or a copy would silently drop it or compare
        /// equal while differing.
        /// </summary>
        public SecuritySettings Copy()
        {
            return new SecuritySettings
            {
                AdminPassword = AdminPassword,
                IsRestartOverrideEnabled = IsRestartOverrideEnabled,
                IsInactiveOverrideEnabled = IsInactiveOverrideEnabled,
                InactivityMinutes = InactivityMinutes,
                IsForeverSecure = IsForeverSecure,
                PersistentPassword = PersistentPassword,
                SecurePassword = SecurePassword,
                IsMeetingSecure = IsMeetingSecure,
                SessionEndTime = SessionEndTime,
                StartNewSecureSessionOnIdle = StartNewSecureSessionOnIdle
            };
        }

        /// <summary>
        /// The as cast yields null for null or any other type, so both return false. Strings
        /// compare by value, so two null passwords match, but null and empty do not.
        /// </summary>
        public override bool Equals(object obj)
        {
            var o = obj as SecuritySettings;
            if (o == null) return false;

            if(AdminPassword != o.AdminPassword) return false;
            if(IsRestartOverrideEnabled != o.IsRestartOverrideEnabled) return false;
            if(IsInactiveOverrideEnabled != o.IsInactiveOverrideEnabled) return false;
            if(InactivityMinutes != o.InactivityMinutes) return false;
            if(IsForeverSecure != o.IsForeverSecure) return false;
            if(PersistentPassword != o.PersistentPassword) return false;
            if(SecurePassword != o.SecurePassword) return false;
            // DateTime equality compares ticks only and ignores Kind, so a local and a UTC value
            // with the same ticks count as equal.
            if(SessionEndTime != o.SessionEndTime) return false;
            if(IsMeetingSecure != o.IsMeetingSecure) return false;
            if(StartNewSecureSessionOnIdle != o.StartNewSecureSessionOnIdle) return false;

            return true;
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this <see cref="SecuritySettings"/>.
        /// </summary>
        public override string ToString()
        {
            return this.ReportAllPropertiesSingleLine();
        }

        /// <summary>
        /// Starts from a fixed seed, then for each property multiplies the running value by a
        /// constant and adds that property's hash, with 0 for null strings. The result therefore
        /// depends on the field order. Unchecked lets the multiplication wrap on overflow instead
        /// of throwing in a checked build.
        /// </summary>
        public override int GetHashCode()
        {
            // https://stackoverflow.com/questions/263400/what-is-the-best-algorithm-for-an-overridden-system-object-gethashcode
            unchecked
            {
                var hashCode = 1698723367;
                hashCode = hashCode * -1521134295 + (AdminPassword == null ? 0 : AdminPassword.GetHashCode());
                hashCode = hashCode * -1521134295 + IsRestartOverrideEnabled.GetHashCode();
                hashCode = hashCode * -1521134295 + IsInactiveOverrideEnabled.GetHashCode();
                hashCode = hashCode * -1521134295 + InactivityMinutes.GetHashCode();
                hashCode = hashCode * -1521134295 + IsForeverSecure.GetHashCode();
                hashCode = hashCode * -1521134295 + (PersistentPassword == null ? 0 : PersistentPassword.GetHashCode());
                hashCode = hashCode * -1521134295 + (SecurePassword == null ? 0 : SecurePassword.GetHashCode());
                hashCode = hashCode * -1521134295 + IsMeetingSecure.GetHashCode();
                hashCode = hashCode * -1521134295 + SessionEndTime.GetHashCode();
                return hashCode * -1521134295 + StartNewSecureSessionOnIdle.GetHashCode();
            }
        }
    }
}
