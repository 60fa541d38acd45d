/*
 * Holds an event payload with a progress percentage and a status string, both fixed by the
 * constructor and exposed through read-only properties; nothing here limits the percentage to the
 * range 0 to 100.
 */
using System;

namespace JaltaRia
{
    public class UpdateEventArgs : EventArgs
    {
        private readonly ushort percentComplete;
        private readonly string status;

        public ushort PercentComplete
        {
            get
            {
                return percentComplete;
            }
        }

        public string Status
        {
            get
            {
                return status;
            }
        } 

        public UpdateEventArgs(ushort percentComplete, string status )  // Constructor
        {

            this.percentComplete = percentComplete;
            this.status = status; 

        }

    }
}
