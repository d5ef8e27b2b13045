/*
 * Carries the data for a task: subject, body, start and due dates, priority, reminder settings and
 * the people it is assigned to.
 */
using System;
using System.Collections.Generic;

namespace ZENMETRA.Notification.Mail.Common
{
    [Serializable()]
    public class TaskInfo
    {
        public string Subject { get; set; }
        public string Body { get; set; }
        public bool IsHtml { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime DueDate { get; set; }
        public TaskPriority Priority { get; set; }
        public bool IsReminderSet { get; set; }
        public DateTime RemindeDueBy { get; set; }
        public int RemindeMinutesBeforeStart { get; set; }
        public List<string> AssignTo { get; set; }

        /// <summary>
        /// Starts the assignee list empty so names can be added directly.
        /// </summary>
        public TaskInfo()
        {
            this.AssignTo = new List<string>();
        }
    }
}
