namespace GarlaRel.RegNotify
{
    /// <summary>
    /// Class detect when key is added or deleted
    /// </summary>
    public class WatRegKeyNotify : WatRegNotify
    {
        public WatRegKeyNotify() : base()
        {
            // Name reports subkeys being added or deleted, not value edits.
            m_RegFilter = RegNotifyFilter.Name;
        }
    }
}
