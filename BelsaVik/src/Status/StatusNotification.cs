/*
 * Event payload holding a component id and its current message.
 */
using System;

namespace BelsaVik.Status
{
    public class StatusNotification : EventArgs
    {
        public string ErrorMessage { get; set; }
        public int Id { get; set; }
    }
}
