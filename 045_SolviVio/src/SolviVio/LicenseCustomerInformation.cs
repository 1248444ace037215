using System;

namespace SolviVio
{
    /// <summary>
    /// Represents typical customer information.
    /// </summary>
    [Serializable]
    public class LicenseCustomerInformation
    {
        #region Property Fields

        private string companyName;
        private string firstName;
        private string lastName;
        private string telephone;
        private string email;
        private string notes;

        #endregion Property Fields

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the LicenseCustomerInformation class.
        /// </summary>
        public LicenseCustomerInformation()
        {
        }

        /// <summary>
        /// Initializes a new instance of the LicenseCustomerInformation class, copying values from the specified LicenseCustomerInformation.
        /// </summary>
        /// <param name="copyFrom">The object to copy.</param>
        public LicenseCustomerInformation(LicenseCustomerInformation copyFrom)
        {
            // A null copyFrom leaves every field null, because CopyFrom ignores null.
            this.CopyFrom(copyFrom);
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Gets or sets the company name.
        /// </summary>
        public string CompanyName
        {
            get { return this.companyName; }
            set { this.companyName = value; }
        }

        /// <summary>
        /// Gets or sets the name of the client's first name.
        /// </summary>
        public string FirstName
        {
            get { return this.firstName; }
            set { this.firstName = value; }
        }
        /// <summary>
        /// Gets or sets the name of the client's last name.
        /// </summary>
        public string LastName
        {
            get { return this.lastName; }
            set { this.lastName = value; }
        }

        /// <summary>
        /// Gets or sets a contact telephone number.
        /// </summary>
        public string Telephone
        {
            get { return this.telephone; }
            set { this.telephone = value; }
        }

        /// <summary>
        /// Gets or sets a contact email address.
        /// </summary>
        public string Email
        {
            get { return this.email; }
            set { this.email = value; }
        }

        /// <summary>
        /// Gets or sets any unstructured notes.
        /// </summary>
        public string Notes
        {
            get { return this.notes; }
            set { this.notes = value; }
        }

        #endregion Properties

        #region Utility

        /// <summary>
        /// Copies the information from the specified object into this object.
        /// </summary>
        /// <param name="source">The object to copy.</param>
        public void CopyFrom(LicenseCustomerInformation source)
        {
            // A null source is ignored, leaving the current values unchanged.
            if (source == null)
                return;

            this.email = source.email;
            this.companyName = source.companyName;
            this.firstName = source.firstName;
            this.lastName = source.lastName;
            this.notes = source.notes;
            this.telephone = source.telephone;
        }

        /// <summary>
        /// Checks and compares this object and the sepcified object to determine if they are identical.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            LicenseCustomerInformation info = obj as LicenseCustomerInformation;
            if (info == null)
                return false;

            // Ordinal, case-sensitive string comparison; two null fields count as equal.
            if (info.email != this.email)
                return false;
            if (info.companyName != this.companyName)
                return false;
            if (info.firstName != this.firstName)
                return false;
            if (info.lastName != this.lastName)
                return false;
            if (info.notes != this.notes)
                return false;
            if (info.telephone != this.telephone)
                return false;

            return true;
        }

        /// <summary>
        /// Returns the hash code of this object.
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        #endregion Utility
    }
}
