/*
 * Holds the integer values and issue date for a license key. They are set once through a
 * constructor and exposed only through get-only properties, so an instance cannot change after it
 * is created.
 */
using System;

namespace Weltetia.Licensing.Validator
{
    public class ParseKey
    {
        private int _ProductType;
        private int _LicenseType;
        private int _ServerType;
        private int _TrialPeriod;
        private int _WFECount;
        private DateTime _IssueDate;
        /// <summary>
        /// Leaves every property at its default: zero for the integers and DateTime.MinValue for
        /// the date.
        /// </summary>
        public ParseKey()
        {
        }

        /// <summary>
        /// Fills every backing field, including WFECount and the issue date.
        /// </summary>
        public ParseKey(int producttype, int licensetype,int servertype, int trialperiod, string keyversion, int wfecount, DateTime issuedate)
        {
            _ProductType = producttype;
            _LicenseType = licensetype;
            _ServerType = servertype;
            _TrialPeriod = trialperiod;
            _WFECount = wfecount;
            _IssueDate = issuedate;
        }

        /// <summary>
        /// Sets only the first four values, so WFECount stays 0 and LicenseIssueDate returns
        /// default DateTime, which is DateTime.MinValue.
        /// </summary>
        public ParseKey(int producttype, int licensetype, int servertype, int trialperiod, string keyversion)
        {
            _ProductType = producttype;
            _LicenseType = licensetype;
            _ServerType = servertype;
            _TrialPeriod = trialperiod;
        }

        public int ProductType
        {
            get { return _ProductType; }
        }

        public int LicenseType
        {
            get { return _LicenseType; }
        }

        public int ServerType
        {
            get
            {
                return _ServerType;
            }
        }
        public int TrialPeriod
        {
            get
            {
                return _TrialPeriod;
            }
        }
        public int WFECount
        {
            get
            {
                return _WFECount;
            }
        }
        public DateTime LicenseIssueDate
        {
            get
            {
                return _IssueDate;
            }
        }
    }
}
