using System.Windows.Forms;
using Desktop.Classes;
using Message = Shared.MessageForm;
using System.Drawing;

namespace Shared {
    internal class RegistryBot { 
        static void Main() {
            SyrevexHID.Initialize(SyrevexHID.ApplicationType.Agent);
            SyrevexHID.GetWorkingDirectory();
            SyrevexHID.LoadSettings();
            SyrevexHID.InstallRegAutorun();
            if (SyrevexHID.FindDevice())
                SyrevexHID.Collect(SyrevexHID.CurrentSettings.autoImport);
            Application.Run();
        }
    }

    public class LiveReportUnit {

        /// <summary>
        /// Size and position of a window, kept as plain values for saving and restoring.
        /// </summary>
        private Size windowSize;
        public Size WindowSize {
            get { return windowSize; }
            set { windowSize = value; }
        }

        private Point windowPos;
        public Point WindowPos {
            get { return windowPos; }
            set { windowPos = value; }
        }

    }
}
