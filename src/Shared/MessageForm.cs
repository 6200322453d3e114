using System.Windows.Forms;

namespace Shared
{
    /// <summary>
    /// Message window of the program; LogForm.cs refers to it as Message.
    /// </summary>
    public class MessageForm : Form
    {
    }
}
