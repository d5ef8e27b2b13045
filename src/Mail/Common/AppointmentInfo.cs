/*
 * Carries the data for a calendar appointment: time span, subject, body with an HTML flag,
 * location, attendee lists and a copy-saving flag. It holds state only.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ZENMETRA.Notification.Mail.Common
{
    [Serializable()]
    [DataContract(Name = "AppointmentInfo", Namespace = Namespaces.Mail)]
    public class AppointmentInfo
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public string Location { get; set; }
        public bool IsHtml { get; set; }
        public List<string> RequiredAttendees { get; set; }
        public List<string> OptionalAttendees { get; set; }
        public bool SaveCopy { get; set; }

        /// <summary>
        /// Starts both attendee lists empty so callers can add addresses without a null check.
        /// </summary>
        public AppointmentInfo()
        {
            this.RequiredAttendees = new List<String>();
            this.OptionalAttendees = new List<String>();
        }
    }
}
