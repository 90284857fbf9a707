/*
 * Integration tests for DashboardProbe against the database named by the "ERP" connection string.
 * Each test clears the tables, inserts rows with raw SQL through Ice, and then runs the probe
 * through Dashboards or Program.Main. The tests check filtering, BAQ links, menu paths, chunk
 * assembly and warnings. Two tests swap Console streams to capture output.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Common;
using System.IO;
using System.Linq;
using Brironix.ERPAnalyser.Probe;
using Brironix.ERPAnalyser.Schema;
using Xunit;

namespace Brironix.ERPAnalyser.Tests
{
    // Runs against the ERP database that the .config names: the stand-in from stubs/erp-db.sh.
    public class DashboardProbeTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with these five tables
        /// empty.
        /// </summary>
        public DashboardProbeTests()
        {
            // All five tables are cleared in one batch, so no rows left from an earlier test can
            // change the counts below.
            Ice("DELETE FROM DashBdDef; DELETE FROM DashBdBAQ; DELETE FROM DashBdChunk; DELETE FROM Menu; DELETE FROM QueryHdr");
        }

        /// <summary>
        /// Opens its own connection for each call and runs the SQL as one non-query command, so
        /// several statements can be sent together.
        /// </summary>
        private static void Ice(string sql)
        {
            var erp = ConfigurationManager.ConnectionStrings["ERP"];
            using (var connection = DbProviderFactories.GetFactory(erp.ProviderName).CreateConnection())
            {
                connection.ConnectionString = erp.ConnectionString;
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Interpolated bools become True or False in the SQL. A new Guid makes each inserted row
        /// differ even when only the ID changes.
        /// </summary>
        private static void AddDashboard(string definitionID, bool delivered = false, bool systemFlag = false) =>
            Ice($"INSERT INTO DashBdDef VALUES ('EPIC06', 'EP', '', '{definitionID}', 'Open orders', NULL, 'manager', " +
                $"{delivered}, {systemFlag}, FALSE, TRUE, 0x00, '{Guid.NewGuid()}')");

        /// <summary>
        /// Runs the probe on a fresh report, the same way Program.Main does, and returns only the
        /// dashboard list.
        /// </summary>
        private static List<Schema.Dashboard> Dashboards()
        {
            var reportAnalysis = new ReportAnalysis();
            new DashboardProbe().Run(reportAnalysis);
            return reportAnalysis.Custom.Dashboards;
        }

        [Fact]
        public void ReportsCustomDashboardsOnly()
        {
            // Only the row with neither delivered nor systemFlag set should be reported, so Single
            // below expects exactly one dashboard.
            AddDashboard("Orders");
            AddDashboard("Delivered", delivered: true);
            AddDashboard("System", systemFlag: true);

            var dashboard = Dashboards().Single();

            Assert.Equal("Orders", dashboard.DefinitionID);
            Assert.Equal("Open orders", dashboard.Description);
            // MobileAccess is expected to come from the inserted row.
            Assert.True(dashboard.MobileAccess);
        }

        [Fact]
        public void ListsBAQsAndIsUpdatableWhenOneOfThemIs()
        {
            AddDashboard("Orders");
            AddDashboard("Parts");
            // Orders links OpenOrders (not updatable) and EditOrders (updatable). Parts links only
            // OpenOrders.
            Ice("INSERT INTO DashBdBAQ VALUES ('EPIC06', 'EP', '', 'Orders', 'OpenOrders'), " +
                "('EPIC06', 'EP', '', 'Orders', 'EditOrders'), ('EPIC06', 'EP', '', 'Parts', 'OpenOrders'); " +
                "INSERT INTO QueryHdr VALUES ('EPIC06', 'OpenOrders', FALSE), ('EPIC06', 'EditOrders', TRUE)");

            var dashboards = Dashboards();

            var orders = dashboards.Single(d => d.DefinitionID == "Orders");
            // The IDs are sorted first so the assertion holds whatever order the probe returns
            // them in.
            Assert.Equal(new[] { "EditOrders", "OpenOrders" }, orders.BAQIDs.OrderBy(id => id));
            // One updatable BAQ is enough to make a dashboard Updatable. Parts, whose only BAQ is
            // not updatable, stays false.
            Assert.True(orders.Updatable);
            Assert.False(dashboards.Single(d => d.DefinitionID == "Parts").Updatable);
        }

        [Fact]
        public void LinksMenusFromTheTopDownAndMarksRunTimeMenus()
        {
            AddDashboard("Orders");
            AddDashboard("Cust.1-A");
            // SAL is a top folder named Sales. SAL01 under it opens Orders through a "-d Orders"
            // argument. SAL02 points at an assembly instead.
            Ice("INSERT INTO Menu VALUES ('SAL', 'MAINMENU', 'F', 'Sales', NULL, NULL), " +
                "('SAL01', 'SAL', 'D', 'Order board', NULL, '-d Orders'), " +
                "('SAL02', 'SAL', 'C', 'Custom board', 'Ice.UI.App.CustApp1_A.dll', NULL)");

            var dashboards = Dashboards();

            var orders = dashboards.Single(d => d.DefinitionID == "Orders");
            // The location is built from the parent's name down to the entry's: "Sales" then
            // "Order board", joined with a backslash.
            Assert.Equal("Sales\\Order board", orders.MenuLinks.Single().Location);
            Assert.False(orders.RunTime);
            // Cust.1-A has no "-d" link. It is expected to be RunTime through the SAL02 entry,
            // while Orders is not.
            Assert.True(dashboards.Single(d => d.DefinitionID == "Cust.1-A").RunTime);
        }

        [Fact]
        public void JoinsChunksInSeqNumOrderAndCountsViews()
        {
            AddDashboard("Orders");
            // The rows are inserted out of order. Joined by SeqNum 1 then 2, they give
            // <Dashboard><DashboardView/><DashboardView/><DashboardViewCustomizations/></Dashboard>,
            // which has 2 views and 1 customization. Joined in insertion order, the XML would not
            // parse.
            Ice("INSERT INTO DashBdChunk VALUES ('EPIC06', 'EP', '', 'Orders', 2, '<DashboardViewCustomizations/></Dashboard>'), " +
                "('EPIC06', 'EP', '', 'Orders', 1, '<Dashboard><DashboardView/><DashboardView/>')");

            var dashboard = Dashboards().Single();

            Assert.Equal(2, dashboard.NumberOfViews);
            Assert.Equal(1, dashboard.NumberOfCustomizations);
        }

        [Fact]
        public void WarnsWhenChunksAreNotXml()
        {
            AddDashboard("Orders");
            // The only chunk never closes <Dashboard>, so parsing it must fail.
            Ice("INSERT INTO DashBdChunk VALUES ('EPIC06', 'EP', '', 'Orders', 1, '<Dashboard><DashboardView/>')");
            var standardError = Console.Error;
            var error = new StringWriter();
            // Standard error is redirected so the warning written by Logger can be read back.
            Console.SetError(error);

            var dashboard = Dashboards().Single();

            // The stream is restored before the assertions so later tests write to the real
            // standard error.
            Console.SetError(standardError);
            Assert.Contains("Failed to parse XML for dashboard Orders in company EPIC06", error.ToString());
            // A chunk that fails to parse leaves the view count at 0, and the dashboard is still
            // reported.
            Assert.Equal(0, dashboard.NumberOfViews);
        }

        [Fact]
        public void MainPrintsTheReport()
        {
            AddDashboard("Orders");
            var standardOutput = Console.Out;
            var output = new StringWriter();
            // Standard output is captured because Main serializes the report to Console.Out.
            Console.SetOut(output);

            Program.Main();

            Console.SetOut(standardOutput);
            Assert.Contains("<DefinitionID>Orders</DefinitionID>", output.ToString());
        }
    }
}
