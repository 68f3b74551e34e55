/*
 * Defines the notification kinds and a class carrying one kind; GetAllTypes lists each kind.
 */
using System;
using System.Collections.Generic;

namespace Shared
{
    public enum NotificationType
    {
        DataUpdate,
        Errors,
        Discharged,
        All
    }

    public class Notification
    {
        public NotificationType Type;

        public Notification(NotificationType type)
        {
            Type = type;
        }

        /// <summary>
        /// Returns a new list on each call, with All first, an order that differs from the enum's
        /// declaration order.
        /// </summary>
        public static List<NotificationType> GetAllTypes()
        {
            return new List<NotificationType>
            {
                NotificationType.All,
                NotificationType.Errors,
                NotificationType.DataUpdate,
                NotificationType.Discharged
            };
        }
    }
}
