/*
 * xUnit tests run WatRegNotify and its key and value variants against a fresh key. They check
 * hive-name parsing, which kinds of change each variant reports, the effect of a filter and of
 * WatchSubTree, the results of Start, Stop and Dispose, and the error event for a missing key.
 * SetValue and CreateSubKey make a distinct change on each call. Raised turns the event, which
 * arrives asynchronously, into a return value, or into null when the wait runs out.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace GarlaRel.RegNotify.Tests
{
    /// <summary>
    /// Watches a key of its own under HKCU\Software, made with Microsoft.Win32.Registry and deleted afterwards
    /// </summary>
    public class WatRegNotifyTests : IDisposable
    {
        /// <summary>
        /// The GUID, formatted with N as 32 hex digits without hyphens, keeps each test instance's
        /// key apart from those of other tests and runs.
        /// </summary>
        private readonly string m_strSubKey = @"Software\WatRegNotifyTests" + Guid.NewGuid().ToString("N");
        private readonly RegistryKey m_key;
        /// <summary>
        /// Incremented before each write or subkey name, so repeated calls from Raised store new
        /// numbers and create new names such as Sub1 and Sub2.
        /// </summary>
        private int m_nChange;

        public WatRegNotifyTests()
        {
            m_key = Registry.CurrentUser.CreateSubKey(m_strSubKey);
        }

        public void Dispose()
        {
            m_key.Close();
            // Passing false means no exception is thrown if the key is already gone; the whole
            // tree goes, including any subkeys the tests created.
            Registry.CurrentUser.DeleteSubKeyTree(m_strSubKey, false);
        }

        private void SetValue(RegistryKey key)
        {
            key.SetValue("Value", ++m_nChange);
            // Flush asks for the change to be written out before the method returns.
            key.Flush();
        }

        private void SetValue()
        {
            SetValue(m_key);
        }

        private void CreateSubKey()
        {
            m_key.CreateSubKey("Sub" + ++m_nChange).Close();
        }

        /// <summary>
        /// The watcher arms on its own thread, so the change is repeated until RegChanged comes or the wait ends
        /// </summary>
        private static WATRegChangeEventArgs Raised(WatRegNotify watcher, Action change, int nTimeout = 5000)
        {
            WATRegChangeEventArgs infoChange = null;
            ManualResetEvent eventRaised = new ManualResetEvent(false);
            watcher.RegChanged += (sender, e) => { infoChange = (WATRegChangeEventArgs)e; eventRaised.Set(); };
            Stopwatch watch = Stopwatch.StartNew();
            // The change runs at least once, then again about every 100 ms until the event is
            // seen; with the default 5000 ms that is roughly 50 tries. A null result is how the
            // tests assert that a change was not reported.
            do
                change();
            while (!eventRaised.WaitOne(100) && watch.ElapsedMilliseconds < nTimeout);
            return infoChange;
        }

        [Fact]
        public void InitializeTakesLongAndShortHiveNames()
        {
            WatRegNotify watcher = new WatRegNotify();
            Assert.True(watcher.Initialize("HKEY_LOCAL_MACHINE", "Software"));
            Assert.True(watcher.Initialize("HKCU", "Software"));
            Assert.False(watcher.Initialize("HKEY_NOWHERE", "Software"));
        }

        [Fact]
        public void ValueNotifyReportsValueSet()
        {
            using (WatRegValueNotify watcher = new WatRegValueNotify())
            {
                watcher.Initialize("HKCU", m_strSubKey);
                watcher.StrDescription = "values";
                Assert.True(watcher.Start());
                WATRegChangeEventArgs infoChange = Raised(watcher, SetValue);
                Assert.Equal(new[] { "HKCU", m_strSubKey, "values" },
                    new[] { infoChange.StrHive, infoChange.StrSubName, infoChange.StrDescription });
            }
        }

        [Fact]
        public void KeyNotifyReportsSubKeyNotValue()
        {
            using (WatRegKeyNotify watcher = new WatRegKeyNotify())
            {
                watcher.Initialize("HKEY_CURRENT_USER", m_strSubKey);
                watcher.Start();
                // A value write must stay unreported for the one-second wait, while creating a
                // subkey must be reported; the value watcher shows the opposite case.
                Assert.Null(Raised(watcher, SetValue, 1000));
                Assert.NotNull(Raised(watcher, CreateSubKey));
            }
        }

        [Fact]
        public void StartWatchesWithTheFilterGiven()
        {
            using (WatRegKeyNotify watcher = new WatRegKeyNotify())
            {
                watcher.Initialize("HKCU", m_strSubKey);
                // With RegNotifyFilter.Set, the key watcher reports value writes and ignores new
                // subkeys, the reverse of its default.
                watcher.Start(RegNotifyFilter.Set);
                Assert.Null(Raised(watcher, CreateSubKey, 1000));
                Assert.NotNull(Raised(watcher, SetValue));
            }
        }

        [Fact]
        public void WatchSubTreeReportsChangesBelowSubKeys()
        {
            // The grandchild lies two levels below the watched key, so only a watch that covers
            // the subtree sees writes to it.
            RegistryKey keyBelow = m_key.CreateSubKey(@"Child\GrandChild");
            using (WatRegValueNotify watcher = new WatRegValueNotify())
            using (WatRegValueNotify watcherTree = new WatRegValueNotify())
            {
                watcher.Initialize("HKCU", m_strSubKey);
                watcher.WatchSubTree = false;
                watcher.Start();
                watcherTree.Initialize("HKCU", m_strSubKey);
                // WatchSubTree keeps its default here, and the next assertion shows that this
                // default includes the subtree.
                watcherTree.Start();
                Assert.NotNull(Raised(watcherTree, () => SetValue(keyBelow)));
                Assert.Null(Raised(watcher, () => SetValue(keyBelow), 1000));
                Assert.NotNull(Raised(watcher, SetValue));
            }
            keyBelow.Close();
        }

        [Fact]
        public void StopAndDisposeEndTheWatch()
        {
            WatRegNotify watcher = new WatRegNotify();
            watcher.Initialize("HKCU", m_strSubKey);
            Assert.True(watcher.Start());
            // A second Start on a running watcher returns false, as do a second Stop and a Start
            // after Dispose.
            Assert.False(watcher.Start());
            Assert.NotNull(Raised(watcher, SetValue));
            Assert.True(watcher.Stop());
            Assert.Null(Raised(watcher, SetValue, 1000));
            Assert.False(watcher.Stop());
            watcher.Dispose();
            Assert.False(watcher.Start());
        }

        [Fact]
        public void MissingKeyRaisesRegError()
        {
            using (WatRegNotify watcher = new WatRegNotify())
            {
                ManualResetEvent eventError = new ManualResetEvent(false);
                bool bChanged = false;
                watcher.RegError += (sender, e) => eventError.Set();
                watcher.RegChanged += (sender, e) => bChanged = true;
                // Handlers are attached before Start so that an early error is not missed; the
                // subkey does not exist, so RegError must come within five seconds and RegChanged
                // never.
                watcher.Initialize("HKCU", m_strSubKey + @"\Missing");
                watcher.Start();
                Assert.True(eventError.WaitOne(5000));
                Assert.False(bChanged);
            }
        }
    }
}
