/*
 * Wraps one sensor, group or cash register as a tree node; the constructor used sets m_Type and
 * fills only the matching field, leaving the other two null.
 */
namespace Desktop.Classes
{
    public class DevNode
    {
        public CashRegister m_CashRegister;
        public Sensor m_Sensor;
        public Group m_Group;

        public NodeType m_Type;

        public DevNode(Sensor s)
        {
            m_Type = NodeType.Sensor;
            this.m_Sensor = s;
        }

        public DevNode(Group g)
        {
            m_Type = NodeType.Group;
            this.m_Group = g;
        }

        public DevNode(CashRegister cr)
        {
            m_Type = NodeType.CashRegister;
            this.m_CashRegister = cr;
        }
    }
}
