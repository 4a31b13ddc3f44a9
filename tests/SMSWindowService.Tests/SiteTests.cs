using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using netDumbster.smtp;
using Xunit;

namespace SMSWindowService.Tests
{
    // Runs the site server stand-in (stubs/SiteServer) on a new database.
    public class SiteServer : IDisposable
    {
        readonly Process process;

        public SiteServer()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "SMSWindowService.Tests"), Path.Combine("stubs", "SiteServer")).Replace("net48", "net10.0");
            process = Process.Start(new ProcessStartInfo("dotnet", "\"" + Path.Combine(folder, "SiteServer.dll") + "\" \"" + Path.GetTempFileName() + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            process.StandardOutput.ReadLine();
            // Pooled connections still open to a server process killed earlier would fail when
            // reused, so the pools are emptied here and in Dispose.
            SqlConnection.ClearAllPools();
        }

        public void Sql(string sql)
        {
            using (SqlConnection connection = new SqlConnection(ConfigurationManager.AppSettings.Get("SQL")))
            {
                connection.Open();
                new SqlCommand(sql, connection).ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
            SqlConnection.ClearAllPools();
        }
    }

    public class SiteTests : IClassFixture<SiteServer>, IDisposable
    {
        readonly SiteServer site;
        readonly SimpleSmtpServer mail = SimpleSmtpServer.Start(2525);
        readonly TestService service = new TestService();

        public SiteTests(SiteServer site)
        {
            this.site = site;
            // xUnit builds a new SiteTests for each test, so this reset runs before every test:
            // SMS00001 holds PC1 (16777220) and PC2 (16777221), OTHER sits in SMS00002, and only
            // PC2 has inventory dates.
            site.Sql(@"DELETE FROM SMS_FullCollectionMembership; DELETE FROM SMS_R_System; DELETE FROM v_R_System; DELETE FROM v_Package;
                DELETE FROM v_Advertisement; DELETE FROM v_ClientAdvertisementStatus; DELETE FROM SMS_G_System_LastSoftwareScan; DELETE FROM SMS_G_System_WORKSTATION_STATUS;
                INSERT INTO SMS_FullCollectionMembership VALUES ('SMS00001', 'PC1', 16777220), ('SMS00001', 'PC2', 16777221), ('SMS00002', 'OTHER', 16777222);
                INSERT INTO SMS_R_System VALUES (16777220), (16777221);
                INSERT INTO v_R_System VALUES (16777220), (16777221);
                INSERT INTO SMS_G_System_LastSoftwareScan VALUES (16777221, '20261202091000.000000+000');
                INSERT INTO SMS_G_System_WORKSTATION_STATUS VALUES (16777221, '20261204111500.000000+000');
                INSERT INTO v_Package VALUES ('PS100001', 'Office'), ('PS100002', 'Antivirus');
                INSERT INTO v_Advertisement VALUES ('PS120001', 'Antivirus Update', 'PS100002', 'Update'), ('PS120002', 'Office Install', 'PS100001', 'Install');
                INSERT INTO v_ClientAdvertisementStatus VALUES ('PS120001', 16777221, 'Succeeded'), ('PS120002', 16777221, 'Failed'), ('PS120002', 16777220, 'Running');");
            service.scheduler();
            mail.ClearReceivedEmail();
            Log.UseNewFolder();
        }

        public void Dispose() { mail.Dispose(); }

        string[] Mailed(string subject)
        {
            return mail.ReceivedEmail.Where(m => m.Subject == subject).Select(m => m.MessageParts[0].BodyData).ToArray();
        }

        static string[] Lines(string body)
        {
            return body.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void TickMailsTheComputersAddedToAndRemovedFromTheCollection()
        {
            // PC1 and PC2 come as added, and the fourth line is the removed heading because
            // nothing has been removed.
            service.Tick();
            Assert.Equal(new[] { "Recently added computers", "PC1", "PC2", "Recently removed computers" }, Lines(Mailed("Added / Removed Computers").Single()).Take(4));

            mail.ClearReceivedEmail();
            site.Sql("DELETE FROM SMS_FullCollectionMembership WHERE Name = 'PC2'; INSERT INTO SMS_FullCollectionMembership VALUES ('SMS00001', 'PC3', 16777223)");
            service.Tick();
            Assert.Equal(new[] { "Recently added computers", "PC3", "Recently removed computers", "PC2" }, Lines(Mailed("Added / Removed Computers").Single()).Take(4));

            mail.ClearReceivedEmail();
            service.Tick();
            Assert.Empty(Mailed("Added / Removed Computers"));
        }

        [Fact]
        public void RemovedComputerReportHasItsInventoryAndAdvertisementsByNameAndByStatus()
        {
            service.Tick();
            // Both computers leave at once, so two reports come, one per computer; the PC2 report
            // is the one checked, since it has inventory and status rows.
            site.Sql("DELETE FROM SMS_FullCollectionMembership WHERE Name IN ('PC1', 'PC2')");
            service.Tick();
            string[] reports = Mailed("SCCM Removed Computer Report");

            // The stored dates 20261202091000 and 20261204111500 show as 12/02/2026   09:10:00 and
            // 12/04/2026   11:15:00; names are padded to 44 characters, and the status list puts
            // Failed before Succeeded.
            string[] expected =
            {
                "PC2", "Last Software Inventory: 12/02/2026   09:10:00", "Last Hardware Inventory: 12/04/2026   11:15:00",
                "Sorted by Advertisement", "---------------", "Antivirus Update".PadRight(44) + "Succeeded", "Office Install".PadRight(44) + "Failed",
                "Sorted by Status", "---------------", "Office Install".PadRight(44) + "Failed", "Antivirus Update".PadRight(44) + "Succeeded",
            };
            Assert.Equal(2, reports.Length);
            Assert.Equal(expected, Lines(reports.Single(r => r.StartsWith("PC2"))).Take(expected.Length));
        }

        [Fact]
        public void TickKeepsTheLastMembersAndSkipsTheReportWhenASiteQueryFails()
        {
            service.Tick();
            mail.ClearReceivedEmail();
            // With the membership table renamed the site query fails, so that tick must mail
            // nothing; once the table is back, the next tick sees no change, so the last members
            // were kept.
            site.Sql("ALTER TABLE SMS_FullCollectionMembership RENAME TO Gone");
            service.Tick();
            site.Sql("ALTER TABLE Gone RENAME TO SMS_FullCollectionMembership");
            Assert.Empty(mail.ReceivedEmail);
            service.Tick();
            Assert.Empty(mail.ReceivedEmail);

            // With v_Package gone the report query fails: Tick must not throw, PC2's removal is
            // still mailed without a report, and the next tick does not mail it again.
            site.Sql("DELETE FROM SMS_FullCollectionMembership WHERE Name = 'PC2'; ALTER TABLE v_Package RENAME TO Gone");
            Exception failure = Record.Exception(() => service.Tick());
            site.Sql("ALTER TABLE Gone RENAME TO v_Package");
            Assert.Null(failure);
            Assert.Equal(new[] { "Recently added computers", "Recently removed computers", "PC2" }, Lines(Mailed("Added / Removed Computers").Single()).Take(3));
            Assert.Empty(Mailed("SCCM Removed Computer Report"));
            mail.ClearReceivedEmail();
            service.Tick();
            Assert.Empty(mail.ReceivedEmail);
        }

        [Fact]
        public void InventoryGivesTheLastScanDatesOrNoneWithoutInventoryRows()
        {
            // The two dates are joined by \n\r; a computer without inventory rows gets both labels
            // with nothing after them.
            Assert.Equal("Last Software Inventory: 12/02/2026   09:10:00\n\rLast Hardware Inventory: 12/04/2026   11:15:00", service.Inventory("16777221"));
            Assert.Equal("Last Software Inventory: \n\rLast Hardware Inventory: ", service.Inventory("16777220"));
        }

        [Fact]
        public void ConnectReachesTheSiteServer()
        {
            Assert.NotNull(service.Connect("localhost", "sccm", "sccm"));
            Assert.Empty(Log.Entries());
        }
    }

    /// <summary>
    /// This class has no SiteServer fixture, and the assembly's tests do not run in parallel, so
    /// nothing listens on port 1433 while it runs.
    /// </summary>
    public class UnreachableSiteTests
    {
        [Fact]
        public void ConnectLogsAndReturnsNullWhenTheSiteServerIsDown()
        {
            Log.UseNewFolder();
            Assert.Null(new TestService().Connect("localhost", "sccm", "sccm"));
            Assert.Contains("Cannot connect to the SMS provider on localhost", Log.Entries().Single());
        }
    }
}
