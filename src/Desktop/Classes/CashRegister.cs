namespace Desktop.Classes
{
    /// <summary>
    /// A cash register in the device tree. It is stored with the settings and referenced by
    /// DevNode, Group and SavedReport; no job calls a member of it yet.
    /// </summary>
    public class CashRegister
    {
    }
}
