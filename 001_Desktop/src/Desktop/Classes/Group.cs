/*
 * Models one node in a tree of groups that hold sensors, cash registers, loyalty buttons, users
 * and child groups, and saves it through XmlSerializer under the element names given in its
 * attributes. Each constructor takes the next value of the shared static counter lastId as the id
 * and creates every child list empty, so callers can add to the lists at once. m_Parent links a
 * group back up the tree but is excluded from the XML, which keeps the child-to-parent cycle out
 * of the saved output. The stats_ fields and m_RecList are runtime results that are never saved.
 * Clone builds a separate copy of the whole subtree whose back references all point into the copy.
 */
using Shared;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Desktop.Classes
{
    public class Group : ICloneable
    {
        #region members vars
        /// <summary>
        /// Deserialization first runs the parameterless constructor, which advances lastId, and
        /// then overwrites this field with the stored value.
        /// </summary>
        [XmlElement("id")]
        public UInt32 m_Id;
        [XmlElement("name")]
        public string m_Name;
        [XmlElement("idName")]
        public string m_IdName;
        [XmlElement("comments")]
        public string m_Comments;
        [XmlElement("groups")]
        public List<Group> m_Groups;
        [XmlElement("users")]
        public List<User> m_Users;
        [XmlElement("Sensors")]
        public List<Sensor> m_Sensors;
        [XmlElement("CashRegisters")]
        public List<CashRegister> m_CashRegisters;
        [XmlElement("LoyaltyButtons")]
        public List<LoyaltyButton> m_LoyaltyButtons;
        [XmlIgnore]
        public Group m_Parent;
        /// <summary>
        /// XmlSerializer writes only public members, so this private field's attribute has no
        /// effect; the value is saved and loaded through the PosId property as the PosId1 element.
        /// </summary>
        [XmlElement("PosId")]
        private string m_posId;
        [XmlElement("PosId1")]
        public string PosId
        {
            get { return m_posId; }
            set { m_posId = value; }
        }
        [XmlElement("WindowTo")]
        public int WindowTo = 24;
        [XmlElement("WindowFrom")]
        public int WindowFrom = 0;
        [XmlElement("checked")]
        public bool m_Checked;
        [XmlElement("checkedreg")]
        public bool m_CheckedReg;
        [XmlElement("StaffSub")]
        public int m_StaffSub = 0;
        [XmlElement("Bidirectional")]
        public bool m_Bidirectional = false;

        /// <summary>
        /// Statistics that report code fills at runtime; none of them is written to XML.
        /// </summary>
        [XmlIgnore]
        public double stats_Total = 0;
        [XmlIgnore]
        public double stats_DayAvg = 0;
        [XmlIgnore]
        public double stats_DayMax = 0;
        [XmlIgnore]
        public DateTime stats_DateMax;
        [XmlIgnore]
        public double stats_HrsAvg = 0;
        [XmlIgnore]
        public List<Record> m_RecList;
        [XmlElement("dualSensor")]
        public bool DualSensor = false;

        [XmlElement("tripleSensor")]
        public bool TripleSensor = false;

        [XmlElement("virtualSensor")]
        public bool VirtualSensor = false;

        [XmlElement("LiveThresh")]
        public int Threshold = 0;

        [XmlElement("overrideSensor")]
        public bool OverrideSensor = false;

        [XmlElement("liveReport")]
        public LiveReportUnit liveReport = LiveReportUnit.None;

        /// <summary>
        /// Static fields are not serialized. It starts at 0 and is post-incremented, so the first
        /// group created gets id 0 and the next gets 1. Every construction advances it, including
        /// the ones inside Clone and during deserialization.
        /// </summary>
        public static UInt32 lastId;

        /// <summary>
        /// Neither serialized nor copied by Clone, so a loaded or cloned group reads 0 here.
        /// </summary>
        [XmlIgnore]
        public int OverrideDaysInMonth { get; set; }

        #endregion

        #region construct
        /// <summary>
        /// XmlSerializer needs this parameterless form and calls it for each group element before
        /// it fills the fields from the XML.
        /// </summary>
        public Group()
        {
            m_Id = lastId++;
            m_Groups = new List<Group>();
            m_Sensors = new List<Sensor>();
            m_CashRegisters = new List<CashRegister>();
            m_LoyaltyButtons = new List<LoyaltyButton>();
            m_Parent = null;
            m_Users = new List<User>();
            m_RecList = new List<Record>();

        }
        public Group(UInt32 id, string name, string comments)
        {
            m_Id = lastId++;
            m_Name = name;
            m_Comments = comments;
            m_Groups = new List<Group>();
            m_Sensors = new List<Sensor>();
            m_CashRegisters = new List<CashRegister>();
            m_LoyaltyButtons = new List<LoyaltyButton>();
            m_Parent = null;
            m_Users = new List<User>();
            m_RecList = new List<Record>();
        }
        /// <summary>
        /// Records g as the parent but does not add this group to g.m_Groups; the caller has to add
        /// it for the tree to contain it.
        /// </summary>
        public Group(UInt32 id, string name, string comments, Group g)
        {
            m_Id = lastId++;
            m_Name = name;
            m_Comments = comments;
            m_Groups = new List<Group>();
            m_Sensors = new List<Sensor>();
            m_CashRegisters = new List<CashRegister>();
            m_LoyaltyButtons = new List<LoyaltyButton>();
            m_Parent = g;
            m_Users = new List<User>();
            m_RecList = new List<Record>();
        }

        #endregion

        #region methods

        /// <summary>
        /// Deep copy: every sensor, cash register, loyalty button and user becomes a new object,
        /// and each subgroup is cloned recursively. The copy keeps the source's m_Id, so
        /// GroupComparer treats the source and the copy as equal, while lastId still advances once
        /// for each copied group. The copy's own m_Parent stays null even when the source has a
        /// parent.
        /// </summary>
        public Object Clone()
        {
            // Fields not copied here, such as statistics and records, keep their defaults in the
            // copy.
            Group l_copiedGroup = new Group();
            l_copiedGroup.m_Id = m_Id;
            l_copiedGroup.m_Name = m_Name;
            l_copiedGroup.m_Comments = m_Comments;
            l_copiedGroup.DualSensor = DualSensor;
            l_copiedGroup.TripleSensor = TripleSensor;
            l_copiedGroup.VirtualSensor = VirtualSensor;
            l_copiedGroup.Threshold = Threshold;
            l_copiedGroup.liveReport = liveReport;
            l_copiedGroup.m_Bidirectional = m_Bidirectional;
            l_copiedGroup.m_IdName = m_IdName;
            l_copiedGroup.m_StaffSub = m_StaffSub;
            l_copiedGroup.OverrideSensor = OverrideSensor;
            l_copiedGroup.WindowFrom = WindowFrom;
            l_copiedGroup.WindowTo = WindowTo;
            l_copiedGroup.m_Checked = m_Checked;
            l_copiedGroup.m_CheckedReg = m_CheckedReg;
            l_copiedGroup.m_posId = m_posId;
            foreach (Sensor s in m_Sensors)
            {
                // Only the listed sensor fields carry over. m_Group is set to the copy, so the
                // copied sensor belongs to the copied tree and not to the original one.
                Sensor l_copiedSensor = new Sensor();
                l_copiedSensor.m_Serial = s.m_Serial;
                l_copiedSensor.m_Name = s.m_Name;
                l_copiedSensor.m_Group = l_copiedGroup;
                l_copiedSensor.m_Id = s.m_Id;
                l_copiedSensor.batteryOk = s.batteryOk;
                l_copiedSensor.dontUseInReport = s.dontUseInReport;
                l_copiedSensor.m_Bidirectional = s.m_Bidirectional;
                l_copiedSensor.m_Checked = s.m_Checked;
                l_copiedSensor.m_Comments = s.m_Comments;
                l_copiedSensor.m_Negative = s.m_Negative;
                l_copiedSensor.SETTINGS_FILE_EXT = s.SETTINGS_FILE_EXT;
                l_copiedSensor.m_windowFrom = s.m_windowFrom;
                l_copiedSensor.m_windowTo = s.m_windowTo;
                l_copiedSensor.StaffSub = s.StaffSub;
                l_copiedSensor.PosId = s.PosId;
                l_copiedGroup.m_Sensors.Add(l_copiedSensor);
            }
            foreach (CashRegister cr in m_CashRegisters)
            {
                CashRegister l_copiedCashRegister = new CashRegister();
                l_copiedCashRegister.m_Serial = cr.m_Serial;
                l_copiedCashRegister.m_Name = cr.m_Name;
                l_copiedCashRegister.m_Group = l_copiedGroup;
                l_copiedCashRegister.m_Id = cr.m_Id;
                l_copiedCashRegister.m_Checked = cr.m_Checked;
                l_copiedCashRegister.m_Comments = cr.m_Comments;
                l_copiedCashRegister.SETTINGS_FILE_EXT = cr.SETTINGS_FILE_EXT;
                l_copiedGroup.m_CashRegisters.Add(l_copiedCashRegister);
            }
            foreach (User u in m_Users)
            {
                // Users have no group link; only the id, login, password and comment are copied.
                User l_copiedUser = new User();
                l_copiedUser.m_Id = u.m_Id;
                l_copiedUser.m_Login = u.m_Login;
                l_copiedUser.m_Password = u.m_Password;
                l_copiedUser.m_Comment = u.m_Comment;
                l_copiedGroup.m_Users.Add(l_copiedUser);
            }
            foreach (LoyaltyButton l in m_LoyaltyButtons)
            {
                // Loyalty buttons copy fewer fields than sensors: serial, name, id, checked state,
                // comments and settings extension, plus a group link to the copy.
                LoyaltyButton l_copiedLoyaltyButton = new LoyaltyButton();
                l_copiedLoyaltyButton.m_Serial = l.m_Serial;
                l_copiedLoyaltyButton.m_Name = l.m_Name;
                l_copiedLoyaltyButton.m_Group = l_copiedGroup;
                l_copiedLoyaltyButton.m_Id = l.m_Id;
                l_copiedLoyaltyButton.m_Checked = l.m_Checked;
                l_copiedLoyaltyButton.m_Comments = l.m_Comments;
                l_copiedLoyaltyButton.SETTINGS_FILE_EXT = l.SETTINGS_FILE_EXT;
                l_copiedGroup.m_LoyaltyButtons.Add(l_copiedLoyaltyButton);
            }
            foreach (Group g in m_Groups)
            {
                // The recursive call leaves the sub-copy's parent null, so it has to be relinked
                // to this copy before it is added.
                Group l_copiedSubGroup = (Group)g.Clone();
                l_copiedSubGroup.m_Parent = l_copiedGroup;
                l_copiedGroup.m_Groups.Add(l_copiedSubGroup);
            }
            return l_copiedGroup;
        }

        #endregion
    }
}
