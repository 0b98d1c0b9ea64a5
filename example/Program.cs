using System;
using CollectorProtocols.DataObjects;

namespace Example
{
    /// <summary>
    /// Does the host's part: initializes the collector, passes each line of standard input to it as
    /// a data protocol ("ReadSettingsAndScan", "StopScan") and uninitializes it at the end of the input.
    /// </summary>
    public static class Program
    {
        public static int Main()
        {
            IPluginInterface collector = new SQLCollector.SQLCollector();
            if (collector.Initialize(new ConfigurationObject()) != 0)
            {
                Console.Error.WriteLine("The collector failed to initialize.");
                return 1;
            }
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                collector.ProcessData(line.Trim(), null, false, "Example", false);
            }
            collector.UnInitialize(null);
            return 0;
        }
    }
}
