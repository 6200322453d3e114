/*
 * Holds one node of a tree of groups, each with child groups, sensors and cash registers, mapped
 * to XML through element names on public fields. The parent link, computed statistics and record
 * list are left out of XML, so only the hierarchy and settings round-trip. Each constructor takes
 * its id from the shared static counter, and the parent link is only set by the constructor that
 * takes a parent.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Desktop.Classes
{
    public class Group
    {
        [XmlElement("id")]
        public uint m_Id;
        [XmlElement("name")]
        public string m_Name;
        [XmlElement("comments")]
        public string m_Comments;
        [XmlElement("groups")]
        public List<Group> m_Groups;
        [XmlElement("Sensors")]
        public List<Sensor> m_Sensors;
        [XmlElement("CashRegisters")]
        public List<CashRegister> m_CashRegisters;
        /// <summary>
        /// Ignored in XML so the child-to-parent back-reference does not make a cycle; after
        /// reading XML it stays null until code sets it.
        /// </summary>
        [XmlIgnore]
        public Group m_Parent;
        [XmlElement("checked")]
        public bool m_Checked;
        [XmlElement("checkedreg")]
        public bool m_CheckedReg;
        /// <summary>
        /// The initializers run in the constructor, so a group read from XML without this element
        /// or WindowFrom keeps 24 and 0.
        /// </summary>
        [XmlElement("WindowTo")]
        public int WindowTo = 24;
        [XmlElement("WindowFrom")]
        public int WindowFrom = 0;
        [XmlElement("StaffSub")]
        public int m_StaffSub = 0;
        /// <summary>
        /// These statistics and m_RecList are not stored in XML and start at their defaults after
        /// loading.
        /// </summary>
        [XmlIgnore]
        public double stats_Total;
        [XmlIgnore]
        public double stats_DayAvg;
        [XmlIgnore]
        public double stats_DayMax;
        [XmlIgnore]
        public DateTime stats_DateMax;
        [XmlIgnore]
        public double stats_HrsAvg;
        [XmlIgnore]
        public List<Record> m_RecList;
        [XmlElement("dualSensor")]
        public bool DualSensor;
        [XmlElement("virtualSensor")]
        public bool VirtualSensor;
        [XmlElement("LiveThresh")]
        public int Threshold;
        [XmlElement("overrideSensor")]
        public bool OverrideSensor;
        [XmlElement("liveReport")]
        public Shared.LiveReportUnit liveReport;
        /// <summary>
        /// Shared by all groups and post-incremented, so the first group built gets 0 and the next
        /// 1; building a group from XML also advances it before the stored id replaces m_Id.
        /// </summary>
        public static uint lastId;

        public Group()
        {
            m_Id = Group.lastId++;
            m_Groups = new List<Group>();
            m_Sensors = new List<Sensor>();
            m_CashRegisters = new List<CashRegister>();
            m_Parent = null;
            m_RecList = new List<Record>();
        }


        public Group(uint id, string name, string comments)
        {
            m_Id = Group.lastId++;
            m_Name = name;
            m_Comments = comments;
            m_Groups = new List<Group>();
            m_Sensors = new List<Sensor>();
            m_CashRegisters = new List<CashRegister>();
            m_Parent = null;
            m_RecList = new List<Record>();
        }

        /// <summary>
        /// Sets only this group's parent link; g.m_Groups is not changed, so the caller must add
        /// the new group to it.
        /// </summary>
        public Group(uint id, string name, string comments, Group g)
        {
            m_Id = Group.lastId++;
            m_Name = name;
            m_Comments = comments;
            m_Groups = new List<Group>();
            m_Sensors = new List<Sensor>();
            m_CashRegisters = new List<CashRegister>();
            m_Parent = g;
            m_RecList = new List<Record>();
        }

    }
}
