/*
 * Checks SQLCollector.Initialize against the shipped columns file. As shipped, it returns 0,
 * registers two data protocols and maps the LOGINSID column; with that file's id 5 columns
 * renamed, it returns uint.MaxValue.
 */
using System.IO;
using CollectorProtocols.DataObjects;
using selmcrmi;
using SQLCollector;
using Xunit;

// The tests share the host's data folder, its settings file and the trace.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CollectorTests
{
    public class InitializeTests
    {
        [Fact]
        public void InitializeRegistersTheProtocolsAndMapsTheShippedColumns()
        {
            SQLCollector.SQLCollector collector = new SQLCollector.SQLCollector();
            ConfigurationObject configuration = new ConfigurationObject();

            Assert.Equal(0UL, collector.Initialize(configuration));

            Assert.Equal(new[] { "ReadSettingsAndScan", "StopScan" }, configuration.DataProtocols);
            SQLAuditColumns sid = (SQLAuditColumns)collector.ExtendedMappings["LOGINSID"];
            Assert.Equal("15", sid.Id);
            Assert.Equal(-1, sid.DatabaseId);
            Assert.Equal("login sid", sid.FullColumnName);
        }

        [Fact]
        public void InitializeFailsWithoutTheCollectorsColumns()
        {
            string file = Path.Combine(new GlobalConfig().DataFolder, SQLCollector.SQLCollector.SqlColsFileName);
            string shipped = File.ReadAllText(file);
            try
            {
                // Replace changes every id 5 Columns tag to id 4, so the file keeps its other
                // columns but loses the set the test name calls the collector's.
                File.WriteAllText(file, shipped.Replace("<Columns id=\"5\">", "<Columns id=\"4\">"));

                Assert.Equal((ulong)uint.MaxValue, new SQLCollector.SQLCollector().Initialize(new ConfigurationObject()));
            }
            finally
            {
                // Restored in finally even when the assertion fails, since other tests read the
                // same file and the tests run one at a time.
                File.WriteAllText(file, shipped);
            }
        }
    }
}
