using System;
using Desktop.Classes;

namespace Shared {
    /// <summary>
    /// Connection settings for importing files from a file server; Passive selects passive-mode
    /// transfers.
    /// </summary>
    public class FtpInfo
    {
        public AutoImportOptions Type;
        public String Login;
        public String Password;
        public String Host;
        public String Directory;
        public bool Passive;
    }
}
