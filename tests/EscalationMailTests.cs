/*
 * Runs the built EscalationMail.exe under mono once per test, against the same database its config
 * names, and checks the log text and queued mails it leaves behind. xUnit builds a new instance
 * for each test: the constructor makes a fresh mailer folder holding a copy of PendingMail.xml,
 * clears test rows, saves the two folder settings and points them at that folder. Dispose restores
 * those settings, clears the rows again and deletes the folder. Each test inserts rows through
 * Distributor, Item or Execute, calls Run with a category, then inspects the returned log and the
 * Mail elements that Mails reads.
 */
using System;
using System.Data.Odbc;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using ClosedXML.Excel;
using Xunit;

namespace BriviBex.Tests
{
    /// <summary>
    /// Runs the built EscalationMail.exe as the scheduler does, on rows each test inserts into
    /// the database of scripts/setup; the mailer's folder is pointed at a folder of the test's.
    /// </summary>
    public class EscalationMailTests : IDisposable
    {
        /// <summary>
        /// Four levels above the test binaries' folder; the program's build output and its
        /// MailBodyFormat and Mailer folders are found from here.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        static readonly string Exe = Path.Combine(Root, "src/bin/Debug/net48/EscalationMail.exe");

        readonly string mailer = Path.Combine(Path.GetTempPath(), "EscalationMailTests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The connection string is read from the program's own config, so the tests' rows land in
        /// the database the program reads.
        /// </summary>
        readonly OdbcConnection db = new OdbcConnection(Setting(Exe + ".config", "ConnectionString").Value);
        /// <summary>
        /// The settings' values from before the test, kept so Dispose can put them back.
        /// </summary>
        readonly string mailerPath, uploadedData;

        public EscalationMailTests()
        {
            Directory.CreateDirectory(Path.Combine(mailer, "PendingMail"));
            File.Copy(Path.Combine(Root, "src/Mailer/PendingMail/PendingMail.xml"), Path.Combine(mailer, "PendingMail/PendingMail.xml"));
            db.Open();
            // Clearing before the test as well as after means rows left by an aborted earlier run
            // cannot change the counts the tests assert.
            Clear();
            // Both values must be read before the two updates below overwrite them, or Dispose
            // would restore the test folder.
            mailerPath = Scalar("select name from settings where id = ?", "SAPLMAILERPATH");
            uploadedData = Scalar("select name from settings where id = ?", "MailUploadedData");
            Execute("update settings set name = ? where id = ?", mailer, "SAPLMAILERPATH");
            Execute("update settings set name = ? where id = ?", mailer + "/", "MailUploadedData");
        }

        public void Dispose()
        {
            // xUnit calls Dispose whether the test passed or failed, so the shared settings are
            // restored either way.
            Execute("update settings set name = ? where id = ?", mailerPath, "SAPLMAILERPATH");
            Execute("update settings set name = ? where id = ?", uploadedData, "MailUploadedData");
            Clear();
            db.Close();
            // Recursive, so it also removes the program copy made by the unreachable-database test
            // and any workbooks written by the program.
            Directory.Delete(mailer, true);
        }

        [Fact]
        public void OtherCategoryLogsItsStartAndEndAndQueuesNothing()
        {
            Distributor("D1", "DIST001", "one@example.com", 10);
            string log = Run("Other");
            Assert.Contains("Application Started for Other", log);
            Assert.Contains("Application Ended", log);
            Assert.Empty(Mails());
        }

        [Fact]
        public void DatabaseOutOfReachLogsPageLoadErrorWithTheCategory()
        {
            // The whole build folder is copied so its config can be changed without touching the
            // build the other tests run; the copy writes its log under its own Log folder, which
            // is where Run looks.
            string copy = Path.Combine(mailer, "program");
            Directory.CreateDirectory(copy);
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(Exe)))
                File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
            string config = Path.Combine(copy, "EscalationMail.exe.config");
            XmlAttribute connection = Setting(config, "ConnectionString");
            // Nothing is expected to listen on port 1, so the program's connection fails.
            connection.Value = connection.Value.Replace("Port=1433", "Port=1");
            connection.OwnerDocument.Save(config);

            string log = Run("DNF", Path.Combine(copy, "EscalationMail.exe"));
            Assert.Contains("Page_load Error DNF", log);
            Assert.DoesNotContain("Application Ended", log);
        }

        [Fact]
        public void DnfQueuesOneTextMailForEachOverdueDistributor()
        {
            // Upload ages 4, 5 and 1 days: the assertions expect mails only for the first two, so
            // D3 is not yet overdue.
            Distributor("D1", "DIST001", "one@example.com", 4, "Mr <One> \"Uno\"");
            Distributor("D2", "DIST002", "two@example.com", 5);
            Distributor("D3", "DIST003", "three@example.com", 1);

            // A null category turns into nothing after the quoted path, so the program starts with
            // no argument; the assertions expect the same DNF mails a DNF run produces.
            Run(null);
            XElement[] mails = Mails();
            Assert.Equal(new[] { "one@example.com", "two@example.com" }, mails.Select(m => (string)m.Element("MailTo")));
            Assert.All(mails, m => Assert.Equal("TEXT", (string)m.Element("MailBodyFormat")));
            string body = (string)mails[0].Element("MailBody");
            // The name's angle brackets must come out as double braces and its double quotes as
            // single quotes; the checks below forbid the raw characters anywhere in the body.
            Assert.Contains("Dear Mr {{One}} 'Uno',", body);
            // The body is expected to say 3 days for the distributor inserted 4 days back.
            Assert.Contains("As on " + DateTime.Today.ToString("dd/MMM/yyyy") + ", your data has not been uploaded for 3 days", body);
            Assert.DoesNotContain("@", body);
            Assert.Equal(-1, body.IndexOfAny(new[] { '<', '>', '"' }));
        }

        [Fact]
        public void DnfGroupsTheDistributorsOfOneRecipientAndLevelIntoOneMailWithDetails()
        {
            Distributor("D1", "DIST001", "one@example.com", 8);
            Distributor("D2", "DIST002", "two@example.com", 9);

            string log = Run("DNF");
            XElement[] grouped = Mails().Where(m => (string)m.Element("MailTo") == "asm@example.com").ToArray();
            Assert.Single(grouped);
            string body = (string)grouped[0].Element("MailBody");
            Assert.Contains("Dear Area Sales Manager,", body);
            Assert.Contains("{{td}}DIST001{{/td}}{{td}}Name of DIST001{{/td}}", body);
            Assert.Contains("{{td}}DIST002{{/td}}{{td}}Name of DIST002{{/td}}", body);
            // The distributor ids appear in the log wrapped in doubled single quotes, each
            // followed by a comma.
            Assert.Contains("for Rule 2 For Distributors:''D1'',''D2'',", log);
            Assert.Equal(3, Mails().Length);
        }

        [Fact]
        public void DnfLogsAMissingAddressAndAMissingTemplateAndQueuesNothing()
        {
            Distributor("D1", "DIST001", null, 4);
            // Rule 99 has no MailBodyEscalation_99.txt template, which the program is expected to
            // log; Clear deletes this row again.
            Execute("insert into MailRuleMaster (id, Category, RuleLevel, RuleLagDays, ActionBy, ToName, EMailIds) values (99, 'DNF', 3, 4, 'RSM', 'Regional Sales Manager', 'rsm@example.com')");

            string log = Run("DNF");
            // The expected text keeps the program's exact spacing, including the double space and
            // the missing space before For.
            Assert.Contains("EMailId Missing  ### For RuleLevel=1For D1", log);
            // The path is joined with a backslash; MONO_IOMAP, set in Run, lets mono resolve such
            // paths.
            Assert.Contains("Mail Body Format File Missing ### " + Path.Combine(Root, "src/MailBodyFormat") + "\\MailBodyEscalation_99.txt", log);
            Assert.Empty(Mails());
        }

        [Fact]
        public void UnmappedItemWritesAWorkbookAndQueuesAnHtmlMailForEachRecipient()
        {
            // Age 0 keeps these distributors out of the DNF rules; only their unmapped items
            // matter here.
            Distributor("D1", "DIST001", "one@example.com", 0);
            Distributor("D2", "DIST002", "two@example.com", 0);
            Item("D1", "IT1", 12.34567m);
            Item("D1", "IT2", 5m);
            Item("D2", "007", 1.5m);
            Item("D2", "1.2.3", 2m);
            // IT4 is inserted already mapped, so it must not reach D2's workbook, which holds a
            // header and two rows.
            Execute("insert into DistributorItem (DistributorId, ItemCode, ItemName, Rate, IsMapped) values ('D2', 'IT4', 'Mapped', 1, true)");

            Run("UnmappedItem");
            XElement[] mails = Mails();
            Assert.Equal(new[] { "one@example.com", "two@example.com" }, mails.Select(m => (string)m.Element("MailTo")));
            Assert.All(mails, m => Assert.Equal("HTML", (string)m.Element("MailBodyFormat")));
            Assert.Contains("Dear Name of DIST001,", (string)mails[0].Element("MailBody"));

            string[] header = { "DistributorCode", "DistributorName", "ItemCode", "ItemName", "Rate" };
            using (XLWorkbook book = new XLWorkbook((string)mails[0].Element("MailAttachmentsPath")))
            {
                IXLWorksheet sheet = book.Worksheet(1);
                Assert.Equal(header, sheet.Row(1).Cells(1, 5).Select(c => c.GetString()));
                Assert.True(sheet.Cell(1, 1).Style.Font.Bold);
                // The rate 12.34567 is expected rounded to three places, 12.346, and read back as
                // a number.
                Assert.Equal(new object[] { "DIST001", "Name of DIST001", "IT1", "Item IT1", 12.346 }, sheet.Row(2).Cells(1, 5).Select(c => c.Value));
                Assert.Equal("IT2", sheet.Cell(3, 3).GetString());
                Assert.Equal(5, sheet.LastColumnUsed().ColumnNumber());
                Assert.Equal(3, sheet.LastRowUsed().RowNumber());
            }
            using (XLWorkbook book = new XLWorkbook((string)mails[1].Element("MailAttachmentsPath")))
            {
                IXLWorksheet sheet = book.Worksheet(1);
                Assert.Equal(header, sheet.Row(1).Cells(1, 5).Select(c => c.GetString()));
                // Codes such as 007 and 1.2.3 must stay text, keeping their leading zeros and
                // dots.
                Assert.Equal("007", sheet.Cell(2, 3).GetString());
                Assert.Equal("1.2.3", sheet.Cell(3, 3).GetString());
                Assert.Equal(3, sheet.LastRowUsed().RowNumber());
            }
        }

        [Fact]
        public void UnmappedItemLogsTheDistributorsWithoutAnAddressAndQueuesNothing()
        {
            Distributor("D1", "DIST001", null, 0);
            // Both a null and an empty address count as missing, and the log lists the codes, each
            // followed by a comma.
            Distributor("D2", "DIST002", "", 0);
            Item("D1", "IT1", 1m);
            Item("D1", "IT2", 2m);
            Item("D2", "IT3", 3m);

            string log = Run("UnmappedItem");
            Assert.Contains("EMailId Missing For Distributors :  ### DIST001,DIST002,", log);
            Assert.Empty(Mails());
            // Directory.GetFiles throws when the folder is absent, so this also requires the
            // program to have created UnmappedItemExcel.
            Assert.Empty(Directory.GetFiles(Path.Combine(mailer, "UnmappedItemExcel")));
        }

        /// <summary>
        /// Starts the program as the scheduler does, waits for it to exit by itself and returns
        /// what it added to the day's log.
        /// </summary>
        static string Run(string category, string exe = null)
        {
            exe = exe ?? Exe;
            // The program appends to one log per day, so the file's current length marks where
            // this run's text begins.
            string logFile = Path.Combine(Path.GetDirectoryName(exe), "Log", "EscalationMailsLog_" + DateTime.Now.ToString("yyyyMMdd") + ".txt");
            long start = File.Exists(logFile) ? new FileInfo(logFile).Length : 0;
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + category) { UseShellExecute = false };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process program = Process.Start(info))
            {
                // After 60 seconds the program is killed and the test fails, showing whatever it
                // had logged so far.
                bool exited = program.WaitForExit(60000);
                if (!exited)
                    program.Kill();
                Assert.True(exited, "The program did not exit; its log:\n" + NewLog(logFile, start));
            }
            return NewLog(logFile, start);
        }

        static string NewLog(string logFile, long start)
        {
            if (!File.Exists(logFile))
                return "";
            // FileShare.ReadWrite lets the log be opened even while another handle on it allows
            // writing.
            using (FileStream stream = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Position = start;
                return new StreamReader(stream).ReadToEnd();
            }
        }

        static XmlAttribute Setting(string config, string key)
        {
            XmlDocument document = new XmlDocument();
            document.Load(config);
            // The attribute node is returned rather than its text, so a caller can change it and
            // save it through OwnerDocument.
            return (XmlAttribute)document.SelectSingleNode("/configuration/appSettings/add[@key='" + key + "']/@value");
        }

        XElement[] Mails()
        {
            return XDocument.Load(Path.Combine(mailer, "PendingMail/PendingMail.xml")).Root.Elements("Mail").ToArray();
        }

        void Distributor(string id, string code, string eMailIds, int daysSinceUpload, string toName = null)
        {
            // current_date minus the day count gives the last upload date; name is derived from
            // the code and ToName defaults to it.
            Execute("insert into Distributor (id, code, name, ToName, EMailIds, LastUploadDate) values (?, ?, ?, ?, ?, current_date - ?)",
                id, code, "Name of " + code, toName ?? "Name of " + code, eMailIds, daysSinceUpload);
        }

        void Item(string distributorId, string itemCode, decimal rate)
        {
            Execute("insert into DistributorItem (DistributorId, ItemCode, ItemName, Rate) values (?, ?, ?, ?)", distributorId, itemCode, "Item " + itemCode, rate);
        }

        void Clear()
        {
            Execute("delete from Distributor");
            Execute("delete from MailRuleMaster where id = 99");
        }

        string Scalar(string sql, params object[] values)
        {
            return Command(sql, values).ExecuteScalar().ToString();
        }

        void Execute(string sql, params object[] values)
        {
            Command(sql, values).ExecuteNonQuery();
        }

        OdbcCommand Command(string sql, object[] values)
        {
            OdbcCommand command = new OdbcCommand(sql, db);
            foreach (object value in values)
                command.Parameters.AddWithValue("?", value ?? DBNull.Value);
            return command;
        }
    }
}
