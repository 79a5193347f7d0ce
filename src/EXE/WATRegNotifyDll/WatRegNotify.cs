/*
 * Watches one registry key for changes on a background thread and raises RegChanged each time
 * Windows signals one. Initialize turns the hive name into a predefined root handle and stores the
 * subkey, so it must run before Start, because the thread reads both. The thread opens the key,
 * then repeatedly arms an asynchronous change notification on a fresh event and waits on either
 * that event or the terminate event. Stop sets the terminate event and joins the thread, and
 * Dispose calls Stop. A failure to open the key or arm the notification raises RegError and ends
 * the thread.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Threading;

namespace GarlaRel.RegNotify
{
    public class WatRegNotify : IDisposable
    {
        #region Declare
        /// <summary>
        /// Predefined root key handles; the unchecked int cast keeps the high bit, so on 64-bit the
        /// IntPtr holds the sign-extended value the API expects.
        /// </summary>
        private static readonly IntPtr HKEY_CLASSES_ROOT = new IntPtr(unchecked((int)0x80000000));
        private static readonly IntPtr HKEY_CURRENT_USER = new IntPtr(unchecked((int)0x80000001));
        private static readonly IntPtr HKEY_LOCAL_MACHINE = new IntPtr(unchecked((int)0x80000002));
        private static readonly IntPtr HKEY_USERS = new IntPtr(unchecked((int)0x80000003));
        private static readonly IntPtr HKEY_CURRENT_CONFIG = new IntPtr(unchecked((int)0x80000005));
        /// <summary>
        /// Access mask for RegOpenKeyEx: query values, receive change notifications, plus standard
        /// read rights.
        /// </summary>
        private const int KEY_QUERY_VALUE = 0x1;
        private const int KEY_NOTIFY = 0x0010;
        private const int STANDARD_RIGHTS_READ = 0x00020000;

        /// <summary>
        /// The registry functions return the Win32 error code directly, with 0 for success, and the
        /// callers check that return value.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int RegOpenKeyEx(
            IntPtr hKey,
            string subKey,
            uint options,
            int samDesired,
            out IntPtr phkResult
            );

        /// <summary>
        /// With fAsynchronous true the call returns at once and signals hEvent on the next matching
        /// change; each call reports only one change, so ThreadLoop re-arms it on every pass.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int RegNotifyChangeKeyValue(
            IntPtr hKey,
            bool bWatchSubtree,
            RegNotifyFilter dwNotifyFilter,
            IntPtr hEvent,
            bool fAsynchronous
            );

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int RegCloseKey(
            IntPtr hKey
            );
        #endregion

        /// <summary>
        ///  Event when the key value change
        /// </summary>
        public event EventHandler RegChanged;
        /// <summary>
        /// Copying the delegate to a local keeps a handler that unsubscribes between the null check
        /// and the call from causing a null call. Handlers run on the watcher thread and always get
        /// the shared m_infoChangeReg instance.
        /// </summary>
        protected virtual void EventRegChanged(WATRegChangeEventArgs infoChange)
        {
            EventHandler infoChanged = RegChanged;
            if (infoChanged != null)
                infoChanged(this, infoChange);
        }

        /// <summary>
        /// Event raised when an error occurs while detecting changes
        /// </summary>
        public event EventHandler RegError;
        /// <summary>
        /// Raised on the watcher thread when ThreadLoop throws; handlers receive null as their
        /// event args.
        /// </summary>
        protected virtual void EventRegError(Exception e)
        {
            EventHandler infoError = RegError;
            if (infoError != null)
                infoError(this, null);
        }

        #region Property
        /// <summary>
        /// Serialises Start and Stop so that only one watcher thread is created or joined at a
        /// time.
        /// </summary>
        private object m_Lockthread = new object();
        /// <summary>
        /// One instance reused as the args of every RegChanged call; Initialize fills in hive and
        /// subkey, and StrDescription writes into it.
        /// </summary>
        private WATRegChangeEventArgs m_infoChangeReg = new WATRegChangeEventArgs();
        public string StrDescription
        {
            get { return m_infoChangeReg.StrDescription; }
            set { m_infoChangeReg.StrDescription = value; }
        }
        private IntPtr m_regHive;
        private bool m_Disposed = false;
        /// <summary>
        /// Read each time the notification is armed, so a change takes effect from the next arming.
        /// </summary>
        public bool m_bWatchSubTree = true;
        public bool WatchSubTree
        {
            get { return m_bWatchSubTree; }
            set
            {
                m_bWatchSubTree = value;
            }
        }
        #endregion

        /// <summary>
        /// Initialize path of registry editor
        /// </summary>
        /// <param name="strHive">The hive part as string</param>
        /// <param name="strSubkey">The subkey part as string</param>
        /// <returns>True if the hive part is valid</returns>
        public bool Initialize(string strHive, string strSubkey)
        {
            bool bPathValid = true;
            // Only the text before the first backslash is taken as the hive, e.g. "HKLM\Software"
            // gives "HKLM"; the subkey comes from strSubkey alone.
            string[] strHiveParts = strHive.Split('\\');

            //Initialize the hive pointer to create a handle for native functions.
            m_infoChangeReg.StrHive = strHiveParts[0];

            // Matching is case-sensitive, and short forms exist only for the first three hives.
            switch (m_infoChangeReg.StrHive)
            {
                case "HKEY_CLASSES_ROOT":
                case "HKCR":
                    m_regHive = HKEY_CLASSES_ROOT;
                    break;
                case "HKEY_CURRENT_USER":
                case "HKCU":
                    m_regHive = HKEY_CURRENT_USER;
                    break;
                case "HKEY_LOCAL_MACHINE":
                case "HKLM":
                    m_regHive = HKEY_LOCAL_MACHINE;
                    break;
                case "HKEY_USERS":
                    m_regHive = HKEY_USERS;
                    break;
                case "HKEY_CURRENT_CONFIG":
                    m_regHive = HKEY_CURRENT_CONFIG;
                    break;
                default:
                    // An unknown name leaves the handle zero and returns false without storing the
                    // subkey.
                    m_regHive = IntPtr.Zero;
                    bPathValid = false;
                    break;
            }
            //Exit if the hive is invalid from user input.
            if (!bPathValid) return bPathValid;
            
            m_infoChangeReg.StrSubName = strSubkey;
            
            return bPathValid;
        }
        /// <summary>
        /// Initialize path of registry editor
        /// </summary>
        /// <param name="strHive">The hive part as string</param>
        /// <returns>True if the hive part is valid</returns>
        public bool Initialize(string strHive)
        {
            // Reuses the subkey stored by an earlier Initialize call, which is null if none was
            // made.
            m_infoChangeReg.StrHive = strHive;
            return Initialize(strHive, m_infoChangeReg.StrSubName);
        }

        public virtual bool Start()
        {
            // Returns false once disposed or while a watcher thread exists.
            if (m_Disposed) return false;
            
            lock (m_Lockthread)
            {
                if (m_threadDetecting != null)
                    return false;

                // Clears a terminate signal left by an earlier Stop, otherwise the new thread
                // would exit at once.
                _eventTerminate.Reset();

                m_threadDetecting = new Thread(ThreadDetecting);
                // A background thread, so it does not keep the process alive.
                m_threadDetecting.IsBackground = true;
                m_threadDetecting.Start();
            }
            
            return true;
        } 
        
        public bool Start(RegNotifyFilter regFilter)
        {
            // The filter stays set for later Start calls too.
            m_RegFilter = regFilter;
            
            return Start();
        }

        /// <summary>
        /// Blocks until the thread has closed the key and exited; returns false if nothing is
        /// running.
        /// </summary>
        public bool Stop()
        {
            if (m_Disposed) return false;

            lock (m_Lockthread)
            {
                if (m_threadDetecting == null) return false;

                _eventTerminate.Set();
                m_threadDetecting.Join();
            }
            
            return true;
        }

        public void Dispose()
        {
            // Stop must run before m_Disposed is set, since Stop returns early on a disposed
            // instance.
            Stop();
            GC.SuppressFinalize(this);
            m_Disposed = true;
        }

        #region Implementation

        private ManualResetEvent _eventTerminate = new ManualResetEvent(false);
        public RegNotifyFilter m_RegFilter;

        private Thread m_threadDetecting;
        
        private void ThreadDetecting()
        {
            try
            {
                // Exceptions from opening or arming are turned into RegError here instead of
                // escaping the thread.
                ThreadLoop();
            }
            catch (Exception e)
            {
                EventRegError(e);
            }
        
            // Clearing the reference lets a later Start create a new thread.
            m_threadDetecting = null;
        }
                

        private void ThreadLoop()
        {
            // None is widened to all four kinds, so the base class, whose filter defaults to None,
            // watches every change.
            if (m_RegFilter == RegNotifyFilter.None)
                m_RegFilter = RegNotifyFilter.Name |
                            RegNotifyFilter.Attribute |
                            RegNotifyFilter.Set |
                            RegNotifyFilter.Security;
    
            IntPtr hKey;
            
            int lastError;
         
            // Opens the subkey under the hive handle chosen by Initialize; a nonzero result is
            // thrown as Win32Exception and reported through RegError.
            lastError = RegOpenKeyEx(
                m_regHive,
                m_infoChangeReg.StrSubName,
                0,
                KEY_QUERY_VALUE|KEY_NOTIFY|STANDARD_RIGHTS_READ,
                out hKey);
            // initialized key
            
            if (lastError != 0)
                throw new Win32Exception(lastError);
            
            // A zero timeout polls the terminate event without blocking; the loop ends once Stop
            // sets it.
            while (!_eventTerminate.WaitOne(0, true))
            {
                AutoResetEvent eventNotify = new AutoResetEvent(false);
                
                WaitHandle[] handles = new WaitHandle[2] {
                    eventNotify,
                    _eventTerminate
                };
                // Must be re-armed each pass because a notification fires only once.
                lastError = RegNotifyChangeKeyValue(
                    hKey,
                    m_bWatchSubTree, 
                    m_RegFilter,
                    eventNotify.Handle,
                    true);
                // change to notify
                    
                if (lastError != 0)
                    throw new Win32Exception(lastError);
                
                // WaitAny returns 0 for a change and 1 for terminate; if both are signalled the
                // lower index wins, so the change is reported first and the loop test then exits.
                if (WaitHandle.WaitAny(handles) == 0)
                    EventRegChanged(m_infoChangeReg);
            }

            // The key is closed here when the loop ends through Stop.
            if (hKey != IntPtr.Zero)
                RegCloseKey(hKey);

        }
        #endregion

    }
}
