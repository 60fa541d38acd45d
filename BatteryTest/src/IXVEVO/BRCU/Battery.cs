/*
 * Holds one battery's CT number, serial number, replacement link, program end date and recall
 * state, all readable and writable through plain properties. A new instance starts with
 * caller-supplied placeholder text, an empty link, no end date and an Unknown recall state.
 */
using System;
using System.Management;
using System.Security.Principal;

namespace IXVEVO.BRCU
{
    /// <summary>
    /// Battery class to keep battery CT numbers and Serial Number
    /// </summary>
    public class Battery
    {
        private string _ctNumber;
        private string _serialNumber;
        private string _orderReplacementURL;
        private DateTime? _programEndDate;
        private RecallStateEnum _recallState = RecallStateEnum.Unknown;

        /// <summary>
        /// The two arguments become the initial CT number and serial. Callers pass the text to show
        /// when nothing is detected, which the recall check compares CTNumber against.
        /// </summary>
        public Battery(string NoBatteryDetected, string NotDetected)
        {
            _ctNumber = NoBatteryDetected;
            _serialNumber = NotDetected;
            _orderReplacementURL = "";
        }

        public string CTNumber
        {
            get { return _ctNumber; }
            set { _ctNumber = value; }
        }

        public string SerialNumber
        {
            get { return _serialNumber; }
            set { _serialNumber = value; }
        }

        public string OrderReplacementURL
        {
            get { return _orderReplacementURL; }
            set { _orderReplacementURL = value; }
        }

        public DateTime? ProgramEndDate
        {
            get { return _programEndDate; }
            set { _programEndDate = value; }
        }

        public RecallStateEnum RecallState
        {
            get { return _recallState; }
            set { _recallState = value; }
        }
    }
}
