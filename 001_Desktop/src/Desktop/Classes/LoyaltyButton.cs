/*
 * A Sensor subtype with no members of its own; both constructors defer to Sensor.
 */
using Shared;
using System;
using System.Xml.Serialization;

namespace Desktop.Classes
{
    public class LoyaltyButton : Sensor
    {
        public LoyaltyButton()
        {

        }

        public LoyaltyButton(String serial, string name, string comments, Group group)
            : base(serial, name, comments, group) { }
    }
}
