/*
 * Carries a watched key's hive name, subkey path and free-text description to RegChanged handlers,
 * which receive it as EventArgs.
 */
using System;

namespace GarlaRel.RegNotify
{
    public class WATRegChangeEventArgs : EventArgs
    {
        /// <summary>
        /// Starts as an empty string, while the other two fields start null.
        /// </summary>
        private string strHive = "";

        public string StrHive
        {
            get { return strHive; }
            set { strHive = value; }
        }
        private string strSubName;

        public string StrSubName
        {
            get { return strSubName; }
            set { strSubName = value; }
        }
        private string strDescription;

        public string StrDescription
        {
            get { return strDescription; }
            set { strDescription = value; }
        }
    }
}
