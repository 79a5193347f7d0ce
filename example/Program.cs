/*
 * Watches the registry key named by the first two command-line arguments: a WatRegNotify is
 * initialized with the hive and subkey, given console handlers for changes and errors, started,
 * and disposed by the using block once Enter is read.
 */
using System;

namespace GarlaRel.RegNotify.Example
{
    /// <summary>
    /// Watches the key HIVE SUBKEY of the command line and prints its changes until Enter is pressed
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            using (WatRegNotify watcher = new WatRegNotify())
            {
                // A false result means the hive name was not recognised; the tests show that long
                // names such as HKEY_LOCAL_MACHINE and short ones such as HKCU both pass.
                if (!watcher.Initialize(args[0], args[1]))
                {
                    Console.WriteLine("Unknown hive: " + args[0]);
                    return 1;
                }
                watcher.StrDescription = "changed";
                watcher.RegChanged += (sender, e) =>
                {
                    WATRegChangeEventArgs infoChange = (WATRegChangeEventArgs)e;
                    Console.WriteLine("{0}\\{1} {2}", infoChange.StrHive, infoChange.StrSubName, infoChange.StrDescription);
                };
                watcher.RegError += (sender, e) => Console.WriteLine("The key can't be watched");
                watcher.Start();
                Console.WriteLine("Watching {0}\\{1}; press Enter to stop", args[0], args[1]);
                Console.ReadLine();
            }
            return 0;
        }
    }
}
