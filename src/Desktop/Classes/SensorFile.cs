using System;

namespace Desktop.Classes {
    /// <summary>
    /// Links a sensor file name to a register serial number.
    /// </summary>
    public class SensorFile {
        private String serial;
        public String Serial { get { return serial; } set { serial = value; } }

        private String name;
        public String Name { get { return name; } set { name = value; } } 
    }
}
