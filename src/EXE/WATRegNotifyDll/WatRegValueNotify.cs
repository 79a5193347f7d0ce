namespace GarlaRel.RegNotify
{
    /// <summary>
    /// Class detect when value is modified
    /// </summary>
    public class WatRegValueNotify : WatRegNotify
    {
        public WatRegValueNotify() : base()
        {            
            // Set reports value changes only; Start(filter) can override this.
            m_RegFilter = RegNotifyFilter.Set;
        }
        
    }
}
