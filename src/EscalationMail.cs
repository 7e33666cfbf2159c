/*
 * Reads escalation rules and settings from a database over ODBC and queues mails by appending Mail
 * entries to a PendingMail.xml file in a folder named by a settings row. The first command-line
 * argument picks the category. DNF, the default, groups consecutive rule rows by recipient and
 * rule level, fills a text template per group and can embed an HTML table of details. UnmappedItem
 * builds one Excel workbook per distinct recipient through COM interop and queues it as an
 * attachment. All work runs in the form's Load handler, which calls Application.Exit at the end,
 * and each mail passes from WriteToPendingXML through PendingMailXML to insertXmlNode while
 * progress and most caught errors go to a daily text log.
 */
using System.Configuration;
using System.Data;
using System.Data.Odbc;
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Xml;
using System.IO;
using System.Text.RegularExpressions;
using Excel = Microsoft.Office.Interop.Excel;

namespace BriviBex
{
    /// <summary>
    /// Holds one queued mail as plain strings; insertXmlNode copies each property into a child
    /// element whose name matches the property, so a renamed property leaves the written XML
    /// unchanged unless the element name there is changed too.
    /// </summary>
    public class PendingMailXML
    {
        private string _id;
        private string _scheduledDateTime;
        private string _mailFrom;
        private string _mailTo;
        private string _mailCC;
        private string _mailBCC;
        private string _mailBodyFormat;
        private string _mailImportance;
        private string _mailSubjet;
        private string _mailBody;
        private string _mailAs;
        private string _mailAttachmentsPath;
        private string _sentOn;
        private string _zipAttachement;

        public string ID
        {
            get { return _id; }
            set { _id = value; }
        }
        public string ScheduledDateTime
        {
            get { return _scheduledDateTime; }
            set { _scheduledDateTime = value; }
        }
        public string MailFrom
        {
            get { return _mailFrom; }
            set { _mailFrom = value; }
        }
        public string MailTo
        {
            get { return _mailTo; }
            set { _mailTo = value; }
        }
        public string MailCC
        {
            get { return _mailCC; }
            set { _mailCC = value; }
        }
        public string MailBCC
        {
            get { return _mailBCC; }
            set { _mailBCC = value; }
        }
        public string MailBodyFormat
        {
            get { return _mailBodyFormat; }
            set { _mailBodyFormat = value; }
        }
        public string MailImportance
        {
            get { return _mailImportance; }
            set { _mailImportance = value; }
        }
        public string MailSubjet
        {
            get { return _mailSubjet; }
            set { _mailSubjet = value; }
        }
        public string MailBody
        {
            get { return _mailBody; }
            set { _mailBody = value; }
        }
        public string MailAs
        {
            get { return _mailAs; }
            set { _mailAs = value; }
        }
        public string MailAttachmentsPath
        {
            get { return _mailAttachmentsPath; }
            set { _mailAttachmentsPath = value; }
        }
        public string SentOn
        {
            get { return _sentOn; }
            set { _sentOn = value; }
        }
        public string ZipAttachement
        {
            get { return _zipAttachement; }
            set { _zipAttachement = value; }
        }
    }

    static class Program
    {
        /// <summary>
        /// A single-threaded apartment is needed by Windows Forms and by the Excel COM objects
        /// created later on this thread. Application.Run returns once the Load handler calls
        /// Application.Exit, so the program ends without any user action.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new EscalationMail(args));            
        }
    }

    /// <summary>
    /// The form is only a host for the run. Its Load handler does all the work, and the fields
    /// below are read once there and then shared by the mail-building helpers.
    /// </summary>
    public class EscalationMail : Form
    {
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Rebuilt from the executable's folder on every WriteToLog call, so its starting value is
        /// never used.
        /// </summary>
        String logFilePath = "";
        /// <summary>
        /// The date is fixed when the form is constructed, so a run that crosses midnight keeps
        /// writing to the log file of the day it started.
        /// </summary>
        String logFile = "EscalationMailsLog_" + DateTime.Now.Date.ToString("yyyyMMdd") + ".txt";
        /// <summary>
        /// Folder whose PendingMail subfolder holds the queue file; it is set from a settings row
        /// in the Load handler, before the first mail is queued.
        /// </summary>
        String TORVOLORMailerPath = "";
        String MailBodyFormatPath = "";
        /// <summary>
        /// Shared between both categories and overwritten for every rule row, so it only ever names
        /// the template of the row being processed.
        /// </summary>
        String strMailBodyFile = "";
        String strEmailSubjectDNF = "";
        String strMailFrom = "";
        String strMailUploadData = "";
        String strEmailSubjectUnmappedItem = "";
        
        /// <summary>
        /// Chooses the branch in the Load handler and the body format in WriteToPendingXML. Only
        /// "DNF" and "UnmappedItem" queue mails; any other value only logs the start and the end.
        /// </summary>
        String strStaticCategory=string.Empty;

        /// <summary>
        /// Nothing ever adds to components, so it stays null and the check keeps the call from
        /// running on null.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The only place the Load handler is attached, so all processing starts when
        /// Application.Run shows the form.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 261);
            this.Name = "EscalationMail";
            this.Text = "EscalationMail";
            this.Load += new System.EventHandler(this.EscalationMail_Load);
            this.ResumeLayout(false);
        }

        public EscalationMail(string[] args)
        {
            InitializeComponent();

            // Only the first argument is read; extra arguments are ignored, and the match on it is
            // case-sensitive later on.
            if (args.Length > 0)
                strStaticCategory = args[0];
            else
                strStaticCategory = "DNF";
        }

        private void EscalationMail_Load(object sender, EventArgs e)
        {
            OdbcConnection connSAPLAT;
            String sqlConn;

            // The connection is created outside the try block, so the finally block can check its
            // state and close it whether or not the work succeeds.
            connSAPLAT = new OdbcConnection(ConfigurationSettings.AppSettings["ConnectionString"]);

            try
            {
                WriteToLog("Page_load Event", "Application Started for " + strStaticCategory);

                sqlConn = ConfigurationSettings.AppSettings["SqlConnectionString"];

                connSAPLAT.Open();
                strEmailSubjectDNF = ConfigurationSettings.AppSettings["EMailSubjectDNF"];
                // @Date becomes a two-digit day, an abbreviated month name and a four-digit year;
                // the month name and the "/" separator follow the current culture.
                strEmailSubjectDNF = strEmailSubjectDNF.Replace("@Date", DateTime.Today.ToString("dd/MMM/yyyy"));

                strEmailSubjectUnmappedItem = ConfigurationSettings.AppSettings["EMailSubjectUnmappedItem"];
                strEmailSubjectUnmappedItem = strEmailSubjectUnmappedItem.Replace("@Date", DateTime.Today.ToString("dd/MMM/yyyy"));



                // Each lookup takes the name column of the settings row with the given id. A
                // missing row makes ExecuteScalar return null, ToString then throws, and the catch
                // below logs it and ends the run before any mail is queued.
                OdbcCommand cmdPath = new OdbcCommand("select name from settings where id='SAPLMAILERPATH'", connSAPLAT);
                TORVOLORMailerPath = cmdPath.ExecuteScalar().ToString();
                
                cmdPath = new OdbcCommand("select name from settings where id='MailBodyFormatPath'", connSAPLAT);
                MailBodyFormatPath = cmdPath.ExecuteScalar().ToString();

                cmdPath = new OdbcCommand("select name from settings where id='MAILFROM'", connSAPLAT);
                strMailFrom = cmdPath.ExecuteScalar().ToString();

                cmdPath = new OdbcCommand("select name from settings where id='MailUploadedData'", connSAPLAT);
                strMailUploadData = cmdPath.ExecuteScalar().ToString();
                // The setting is joined by plain concatenation, so it has to end with a path
                // separator for the subfolder to land inside it.
                strMailUploadData = strMailUploadData + "UnmappedItemExcel\\";
                if (!Directory.Exists(strMailUploadData))
                {
                    Directory.CreateDirectory(strMailUploadData);
                }

                if (strStaticCategory.Equals("DNF"))
                {
                    DataSet dsRules = new DataSet();
                    String strQRules = "exec prDistributorEscalationMail '1:000000000000001'";
                    OdbcDataAdapter daRules = new OdbcDataAdapter(strQRules, connSAPLAT);
                    // A timeout of zero lets the stored procedure run with no time limit.
                    daRules.SelectCommand.CommandTimeout = 0;
                    daRules.Fill(dsRules);

                    DataTable dtRule = new DataTable();
                    // When the procedure returns no result set, the empty table keeps the loop
                    // from running and nothing is queued.
                    if (dsRules.Tables.Count > 0)
                    {
                        dtRule = dsRules.Tables[0];
                    }

                    // strEmailId holds the "EMailIds-RuleLevel" key of the next row, and
                    // strDistributorIdsInRuleLevel collects the distributor ids of the current
                    // group until its mail is written.
                    string strEmailId = "";
                    string strDistributorIdsInRuleLevel = "";
                    if (dtRule.Rows.Count > 0)
                    {
                        // Rows with the same recipient and rule level must arrive next to each
                        // other, since only adjacent rows are grouped. For keys A-1, A-1, B-1, row
                        // 0 matches the next key and only adds its id, row 1 differs from B-1 and
                        // queues one mail for both ids, and row 2 is last and queues its own mail.
                        for (int i = 0; i < dtRule.Rows.Count; i++)
                        {
                            string strMailBody = "";
                            // The last row gets an empty key, so it never matches and always
                            // closes its group.
                            if (i == dtRule.Rows.Count - 1)
                                strEmailId = "";
                            else
                                strEmailId = dtRule.Rows[i + 1]["EMailIds"].ToString() + "-" + dtRule.Rows[i + 1]["RuleLevel"].ToString();

                            // DISTRIBUTOR rows, matched in any case, skip grouping. Each gets its
                            // own mail from one shared template file, with no details table.
                            if (dtRule.Rows[i]["ActionBy"].ToString().ToUpper().Equals("DISTRIBUTOR"))
                            {
                                using (StreamReader sReaderBody = System.IO.File.OpenText(MailBodyFormatPath + "\\MailBodyEscalation.txt"))
                                {
                                    strMailBody = sReaderBody.ReadToEnd();
                                    // Angle brackets become {{ and }} and double quotes become
                                    // single quotes, so the stored body carries none of these
                                    // characters.
                                    strMailBody = strMailBody.Replace("<", "{{").Replace(">", "}}").Replace("\"", "'");
                                }

                                strMailBody = strMailBody.Replace("@LagDays", dtRule.Rows[i]["RuleLagDays"].ToString());
                                strMailBody = strMailBody.Replace("@Date", DateTime.Today.ToString("dd/MMM/yyyy"));
                                strMailBody = strMailBody.Replace("@ToName", dtRule.Rows[i]["ToName"].ToString());

                                // Runs again after substitution, so brackets or double quotes
                                // coming from the row values are converted too.
                                strMailBody = strMailBody.Replace("<", "{{").Replace(">", "}}").Replace("\"", "'");

                                // A row without an address is only logged under its rule level and
                                // distributor id.
                                if (!string.IsNullOrEmpty(dtRule.Rows[i]["EMailIds"].ToString()))
                                    WriteToPendingXML(strEmailSubjectDNF, strMailBody, dtRule.Rows[i]["EMailIds"].ToString(), dtRule.Rows[i]["CCEmailId"].ToString(), Convert.ToString(dtRule.Rows[i]["RuleLevel"]), "", "", strStaticCategory);
                                else
                                    WriteToLog("EMailId Missing ", "For RuleLevel=" + Convert.ToString(dtRule.Rows[i]["RuleLevel"]) + "For " + Convert.ToString(dtRule.Rows[i]["DistributorId"]));
                            }
                            else
                            {
                            // Non-distributor rows use a template named after their RuleId, and
                            // that file has to exist in the template folder.
                            strMailBodyFile = "MailBodyEscalation_" + Convert.ToString(dtRule.Rows[i]["RuleId"]) + ".txt";

                            if (System.IO.File.Exists(MailBodyFormatPath + "\\" + strMailBodyFile))
                           {
                                // A different key on the next row means this row ends its group,
                                // so the mail is written now. A matching key defers the mail and
                                // only adds the id below.
                                if (dtRule.Rows[i]["EMailIds"].ToString() + "-" + Convert.ToString(dtRule.Rows[i]["RuleLevel"]) != strEmailId)
                                {
                                    // Each id is wrapped in doubled single quotes and followed by
                                    // a comma; this form appears in the log, and the details query
                                    // gets a converted copy.
                                    strDistributorIdsInRuleLevel = strDistributorIdsInRuleLevel + "''" + dtRule.Rows[i]["DistributorId"].ToString() + "'',";

                                    using (StreamReader sReaderBody = System.IO.File.OpenText(MailBodyFormatPath + "\\" + strMailBodyFile))
                                    {
                                        strMailBody = sReaderBody.ReadToEnd();
                                        strMailBody = strMailBody.Replace("<", "{{").Replace(">", "}}").Replace("\"", "'");

                                        strMailBody = strMailBody.Replace("@LagDays", dtRule.Rows[i]["RuleLagDays"].ToString());
                                        strMailBody = strMailBody.Replace("@Date", DateTime.Today.ToString("dd/MMM/yyyy"));
                                        strMailBody = strMailBody.Replace("@ToName", dtRule.Rows[i]["ToName"].ToString());

                                        // Only templates that contain @Details cost an extra
                                        // query, and only for the ids of the current group.
                                        if (strMailBody.Contains("@Details"))
                                        {
                                            String strQDetails = "exec prDistributorEscalationMailDetails ?";
                                            // The string is never empty here because the line
                                            // above has just added an id. For ''D1'',''D2'', the
                                            // trailing comma is dropped and the doubled quotes are
                                            // halved, giving 'D1','D2'.
                                            String strDetailIds = strDistributorIdsInRuleLevel.Substring(0, strDistributorIdsInRuleLevel.Length - 1).Replace("''", "'");
                                            WriteToLog("getDetails ", strQDetails + " " + strDetailIds);

                                            DataSet dsDetails = new DataSet();
                                            daRules = new OdbcDataAdapter(strQDetails, connSAPLAT);
                                            daRules.SelectCommand.CommandTimeout = 0;
                                            // ODBC binds parameters by position to the ?
                                            // placeholder, so the name given here plays no part.
                                            // The whole quoted list is sent as a single string
                                            // value.
                                            daRules.SelectCommand.Parameters.AddWithValue("@DistributorIds", strDetailIds);
                                            daRules.Fill(dsDetails);
                                            // A procedure that returns no result set throws here,
                                            // and the outer catch then ends the whole run.
                                            DataTable dtDetails = dsDetails.Tables[0];
                                            // The table's tags pass through the bracket conversion
                                            // below like the rest of the body.
                                            string htmlTableDetails = ConvertDataTableToHTML(dtDetails);

                                            strMailBody = strMailBody.Replace("@Details", htmlTableDetails);
                                        }
                                    }

                                    // The body is converted again after @Details is replaced,
                                    // because the inserted HTML table still has its own angle
                                    // brackets and quotes.
                                    strMailBody = strMailBody.Replace("<", "{{").Replace(">", "}}").Replace("\"", "'");

                                    // The distributor list is passed only as log text; it is not
                                    // stored in the mail.
                                    if (!string.IsNullOrEmpty(dtRule.Rows[i]["EMailIds"].ToString()))
                                        WriteToPendingXML(strEmailSubjectDNF, strMailBody, dtRule.Rows[i]["EMailIds"].ToString(), dtRule.Rows[i]["CCEmailId"].ToString(), Convert.ToString(dtRule.Rows[i]["RuleLevel"]), " For Distributors:" + strDistributorIdsInRuleLevel, "", strStaticCategory);
                                    else
                                        WriteToLog("EMailId Missing ", "For RuleLevel=" + Convert.ToString(dtRule.Rows[i]["RuleLevel"]) + " for " + strDistributorIdsInRuleLevel);

                                    // Cleared after the group's mail, so the next group starts
                                    // with no ids.
                                    strDistributorIdsInRuleLevel = "";
                                }
                                else
                                    strDistributorIdsInRuleLevel = strDistributorIdsInRuleLevel + "''" + dtRule.Rows[i]["DistributorId"].ToString() + "'',";
                            }
                            else
                                {
                                    // With its template missing, the row is logged and its
                                    // distributor is not added to any group.
                                    WriteToLog("Mail Body Format File Missing",MailBodyFormatPath + "\\" + strMailBodyFile);
                                }
                            }
                        }
                    }
                }
                else if (strStaticCategory.Equals("UnmappedItem"))
                {
                    DataSet dsRules = new DataSet();
                    String strQRules;

                    String strMailBody = "";
                    // One call returns every unmapped item row, and the rows are then split by
                    // recipient address in memory.
                    strQRules = "exec prDistributorEscalationMail_UnmappedItem '1:000000000000001'";
                    OdbcDataAdapter daRules = new OdbcDataAdapter(strQRules, connSAPLAT);
                    daRules.SelectCommand.CommandTimeout = 0;
                    daRules.Fill(dsRules);
                    

                    OdbcCommand cmdRuleLevel = new OdbcCommand("select id from MailRuleMaster where Category='UnmappedItem' ", connSAPLAT);
                    // The first id found for the UnmappedItem category names both the template
                    // file and the rule level shown in the log.
                    string strRuleLevel = cmdRuleLevel.ExecuteScalar().ToString();

                    if (dsRules.Tables.Count > 0)
                    {
                        DataTable dtRule = dsRules.Tables[0];

                        DataView distinctView = new DataView(dtRule);
                        // The distinct view gives one row per address, so each recipient gets one
                        // mail and one workbook however many items they have. A null address
                        // yields its own row.
                        DataTable distinctEmailId = distinctView.ToTable(true, "EMailIds");


                        for (int i = 0; i < distinctEmailId.Rows.Count; i++)
                        {

                            // A null address reads as an empty string through ToString and goes to
                            // the else branch, which only logs the distributors.
                            if (!string.IsNullOrEmpty(distinctEmailId.Rows[i]["EMailIds"].ToString()))
                            {
                                // Single quotes in an address are doubled so the DataTable filter
                                // expression still parses.
                                string strFilter = "EMailIds = '" + distinctEmailId.Rows[i]["EMailIds"].ToString().Replace("'", "''") + "'";
                                DataRow[] foundRows;
                                foundRows = dtRule.Select(strFilter);

                                // The name uses the first row's ToName and a timestamp to the
                                // second, so workbooks from different runs do not overwrite each
                                // other.
                                string strAttachment = strMailUploadData + "UnmappedItem_" + foundRows[0]["ToName"].ToString() + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".xlsx";
                                // Every column of the matching rows goes to the workbook, except
                                // the three that the method cuts from the column count.
                                UnmappedItemsUsingExcelObject(foundRows, strAttachment, "", "", "", "", "", true, true);

                                // All unmapped item recipients share the one template chosen by
                                // the rule level read above.
                                strMailBodyFile = "MailBodyEscalation_" + strRuleLevel + ".txt";
                                if (System.IO.File.Exists(MailBodyFormatPath + "\\" + strMailBodyFile))
                                {
                                    using (StreamReader sReaderBody = System.IO.File.OpenText(MailBodyFormatPath + "\\" + strMailBodyFile))
                                    {
                                        strMailBody = sReaderBody.ReadToEnd();
                                        strMailBody = strMailBody.Replace("<", "{{").Replace(">", "}}").Replace("\"", "'");

                                        strMailBody = strMailBody.Replace("@Date", DateTime.Today.ToString("dd/MMM/yyyy"));
                                        strMailBody = strMailBody.Replace("@ToName", foundRows[0]["ToName"].ToString());
                                    }
                                }

                                // The attachment path is always passed here, and WriteToPendingXML
                                // stores it because this category is not DNF.
                                WriteToPendingXML(strEmailSubjectUnmappedItem, strMailBody, foundRows[0]["EMailIds"].ToString(), foundRows[0]["CCEmailId"].ToString(), strRuleLevel, "", strAttachment, strStaticCategory);

                            }
                            else
                            {
                                string strFilter = "EMailIds is null";
                                DataRow[] foundRows;
                                foundRows = dtRule.Select(strFilter);
                                DataView distinctRows = new DataView(foundRows.CopyToDataTable());
                                // The codes are reduced to distinct values first, so each
                                // distributor appears once in the log line.
                                DataTable distinctDistributorCode = distinctRows.ToTable(true, "DistributorCode");

                                string strDistCodes = "";
                                foreach (DataRow row in distinctDistributorCode.Rows)
                                {
                                    strDistCodes = strDistCodes + row["DistributorCode"] + ",";
                                }
                                WriteToLog("EMailId Missing For Distributors : ", strDistCodes);
                            }
                        }

                    }
                }
                // Reached only when no exception occurred, so a log without this line shows that
                // the run stopped early.
                WriteToLog("Page_load Event", "Application Ended");
            }
            catch (Exception exc)
            {
                // Only the message is logged, without a stack trace, and no mail after the failing
                // step is queued.
                WriteToLog("Page_load Error " + strStaticCategory, exc.Message);
            }
            finally
            {
                // Closes the ODBC connection and exits on success and on failure alike.
                if (connSAPLAT.State == System.Data.ConnectionState.Open)
                    connSAPLAT.Close();

                // Ends the message loop, so Application.Run in Main returns and the process ends
                // after a single run.
                Application.Exit();
            }
        }

        /// <summary>
        /// The rows must come from one table and there must be at least one, because the columns
        /// are read from the first row. All cells are collected into arrays first and written with
        /// one Value2 assignment per range, rather than one COM call per cell.
        /// </summary>
        public void UnmappedItemsUsingExcelObject(DataRow[] dtRows, string fileName, string CName, string ReportTitle, string Control, string WC, string Criteria, Boolean isColumnHeader, Boolean isSrno)
        {
            Excel.Application oXL = null;
            Excel._Workbook oWB = null;
            Excel._Worksheet oSheet = null;

            object misValue = System.Reflection.Missing.Value;

            // Excel is started before the try block, so a failure to start it is not caught here;
            // it reaches the caller's catch and ends the run.
            oXL = new Excel.Application();
            oXL.SheetsInNewWorkbook = 1;
            oWB = oXL.Workbooks.Add(misValue);
            oSheet = (Excel._Worksheet)oWB.Worksheets[1];

            try
            {
                int iColCount = 0;
                int colsCount = 0;
                int rowsCount = 0;
                string tmp = "";
                int columnsCount = 0;

                columnsCount = dtRows[0].Table.Columns.Count;
                // There is one array row per data row plus one spare row, which stays empty and
                // lands under the last data row.
                object[,] dataArray = new object[dtRows.Length + 1, columnsCount];
                string[,] headers = new string[1, columnsCount];
                int j = 0;
                foreach (DataRow DataRow in dtRows)
                {

                    iColCount = 0;
                    colsCount = 0;
                    rowsCount++;

                    foreach (DataColumn dc in DataRow.Table.Columns)
                    {
                        // Header names are filled while the first row is processed.
                        if (rowsCount == 1)
                        {
                            headers[0, iColCount] = dc.ColumnName;
                            iColCount++;
                        }
                        tmp = DataRow[dc].ToString();

                        // A value with a dot is rounded to three decimals as a decimal, so
                        // 12.34567 is written as 12.346. Other numbers become doubles parsed with
                        // the current culture, and 1,234 is accepted because the pattern allows
                        // commas.
                        if (IsNumber(tmp))
                        {
                            if (tmp.Contains("."))
                            {
                                dataArray[j, colsCount] = Math.Round(Convert.ToDecimal(tmp), 3);
                            }
                            else
                            {
                                dataArray[j, colsCount] = Convert.ToDouble(tmp);
                            }
                        }
                        else
                        {
                            // The apostrophe keeps Excel from reading text such as 007 as a number.
                            dataArray[j, colsCount] = "'" + tmp.Trim();
                        }
                        colsCount++;
                    }
                    j++;
                }
                // The narrower header and data ranges below make Excel write only the leading
                // columns of each array, so the last three columns of the rows are left out of the
                // sheet.
                columnsCount -= 3;

                if (isColumnHeader)
                {
                    // Headers go in row 1 and data always starts in row 2, so with isColumnHeader
                    // false, row 1 stays blank.
                    oSheet.get_Range(oSheet.Cells[1, 1], oSheet.Cells[1, columnsCount]).Value2 = headers;
                    oSheet.get_Range(oSheet.Cells[1, 1], oSheet.Cells[1, columnsCount]).Font.Bold = true;
                    // ColorTranslator.ToOle turns the color into the OLE integer that Excel's
                    // Interior.Color expects.
                    oSheet.get_Range(oSheet.Cells[1, 1], oSheet.Cells[1, columnsCount]).Interior.Color = ColorTranslator.ToOle(Color.LightCyan);
                }

                oSheet.get_Range(oSheet.Cells[2, 1], oSheet.Cells[dtRows.Length + 2, columnsCount]).Value2 = dataArray;
                WriteToLog("", "Excel Created successfully");
            }
            catch (Exception ex)
            {
                WriteToLog("Excel Creation failed", ex.ToString());
            }
            finally
            {
                // Runs even if filling the sheet failed, so a workbook is still saved under
                // fileName. The caller attaches that path either way.
                oWB.Close(true, fileName, System.Type.Missing);
                // Closing the workbooks and quitting the application lets the Excel process end
                // once the COM references below are released.
                oXL.Workbooks.Close();
                oXL.Quit();
                // Each wrapper is released and collected, so no live reference keeps the Excel
                // process running after the method returns.
                releaseObject(oXL);
                releaseObject(oWB);
                releaseObject(oSheet);
            }
        }
        public Boolean IsNumber(string strValue)
        {
            // Accepts an optional minus, digits with commas between them and an optional dot with
            // decimals, so 1,234 counts as a number; a code with leading zeros such as 007, a bare
            // dot or 1.2.3 stays text.
            Match objMatch = Regex.Match(strValue, "^-?(0|[1-9][0-9]*(,[0-9]+)*)(\\.[0-9]+)?$");

            if (objMatch.Success)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Errors during release are swallowed, so cleanup never stops the run. GC.Collect in
        /// finally runs even when the release fails.
        /// </summary>
        private void releaseObject(object exbook)
        {
            try
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(exbook);
            }
            catch (Exception)
            {
            }
            finally
            {
                GC.Collect();
            }
        }

        /// <summary>
        /// The header row uses td cells, just like the data rows. Cell text goes in as it is, and
        /// an empty table gives a table with only the header row.
        /// </summary>
        public static string ConvertDataTableToHTML(DataTable dt)
        {
            string html = "<table border='1' >";
            //add header row
            html += "<tr>";
            for (int i = 0; i < dt.Columns.Count; i++)
                html += "<td>" + dt.Columns[i].ColumnName + "</td>";
            html += "</tr>";
            //add rows
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                html += "<tr>";
                for (int j = 0; j < dt.Columns.Count; j++)
                    html += "<td>" + dt.Rows[i][j].ToString() + "</td>";
                html += "</tr>";
            }
            html += "</table>";
            return html;
        }

        /// <summary>
        /// Builds one pending entry and hands it to insertXmlNode. Any exception is logged and
        /// swallowed, so one failed mail does not stop the loop in the Load handler.
        /// </summary>
        public void WriteToPendingXML(String strSubject, String strMailBody, String strEmailId, String strCCEmailId, String strRuleLevel, String strDistIdsForDetails,String MailAttachmentsPath,String strCategory)
        {
            try
            {
                PendingMailXML createElement = new PendingMailXML();

                // Every entry gets the same ID, so the ID does not tell entries apart in the file.
                createElement.ID = "1";
                // The scheduled time is the current local time, written in the current culture's
                // default format.
                createElement.ScheduledDateTime = DateTime.Now.ToString();
                createElement.MailFrom = strMailFrom;
                createElement.MailTo = strEmailId;

                if (strCCEmailId != "")
                    createElement.MailCC = strCCEmailId;
                else
                    createElement.MailCC = "";

                createElement.MailBCC = "";

                // DNF mails are stored as plain text with no attachment. Every other category is
                // stored as HTML with the given attachment path.
                if (strCategory.Equals("DNF"))
                {
                    createElement.MailBodyFormat = "TEXT";
                    createElement.MailImportance = "NORMAL";
                    createElement.MailAs = "BODY";
                    createElement.MailAttachmentsPath="";
                }
                else
                {
                    createElement.MailBodyFormat = "HTML";
                    createElement.MailImportance = "NORMAL";
                    createElement.MailAs = "Attachment";
                    createElement.MailAttachmentsPath = MailAttachmentsPath;
                }

                createElement.MailSubjet = strSubject;
                createElement.MailBody = strMailBody;
                createElement.SentOn = "";
                createElement.ZipAttachement = "";


                // A false result means insertXmlNode has already logged the full exception, so
                // only a short line is added here.
                Boolean insertNodeStatus = insertXmlNode(createElement);

                if (insertNodeStatus)
                {
                    WriteToLog("WriteToPendingXML ", "Entry Added Successfully for EmailId " + strEmailId + " for Rule " + strRuleLevel + strDistIdsForDetails);
                }
                else
                {
                    WriteToLog("WriteToPendingXML ", "Entry Adding Failed");
                }
            }
            catch (Exception ex)
            {
                WriteToLog("WriteToPendingXML Error ", ex.Message);
            }
        }


        /// <summary>
        /// Loads the whole queue file, appends one Mail element to the root and saves it back. The
        /// file has to exist and have a root element, otherwise the error is logged and false is
        /// returned.
        /// </summary>
        public Boolean insertXmlNode(PendingMailXML createelement)
        {
            Boolean insertSucceed = false;
            try
            {
                string strXMLFileName = TORVOLORMailerPath + "\\PendingMail\\PendingMail.xml";
                XmlDocument mailDetailsDoc = new XmlDocument();
                // With no resolver, loading the document fetches no external resources.
                mailDetailsDoc.XmlResolver = null;
                mailDetailsDoc.Load(strXMLFileName);

                // Each call reloads the file before adding to it, so entries saved by earlier
                // calls in the same run are kept.
                XmlNode MailsElement = mailDetailsDoc.CreateNode(XmlNodeType.Element, "Mail", null);

                XmlNode ID = mailDetailsDoc.CreateElement("ID");
                ID.InnerText = createelement.ID;

                XmlNode ScheduledDateTime = mailDetailsDoc.CreateElement("ScheduledDateTime");
                ScheduledDateTime.InnerText = createelement.ScheduledDateTime;

                XmlNode MailFrom = mailDetailsDoc.CreateElement("MailFrom");
                MailFrom.InnerText = createelement.MailFrom;

                XmlNode MailTo = mailDetailsDoc.CreateElement("MailTo");
                MailTo.InnerText = createelement.MailTo;

                XmlNode MailCC = mailDetailsDoc.CreateElement("MailCC");
                MailCC.InnerText = createelement.MailCC;

                XmlNode MailBCC = mailDetailsDoc.CreateElement("MailBCC");
                MailBCC.InnerText = createelement.MailBCC;

                XmlNode MailBodyFormat = mailDetailsDoc.CreateElement("MailBodyFormat");
                MailBodyFormat.InnerText = createelement.MailBodyFormat;


                XmlNode MailImportance = mailDetailsDoc.CreateElement("MailImportance");
                MailImportance.InnerText = createelement.MailImportance;

                XmlNode MailSubjet = mailDetailsDoc.CreateElement("MailSubjet");
                MailSubjet.InnerText = createelement.MailSubjet;


                XmlNode MailBody = mailDetailsDoc.CreateElement("MailBody");
                MailBody.InnerText = createelement.MailBody;

                XmlNode MailAs = mailDetailsDoc.CreateElement("MailAs");
                MailAs.InnerText = createelement.MailAs;

                XmlNode MailAttachmentsPath = mailDetailsDoc.CreateElement("MailAttachmentsPath");
                MailAttachmentsPath.InnerText = createelement.MailAttachmentsPath;

                XmlNode SentOn = mailDetailsDoc.CreateElement("SentOn");
                SentOn.InnerText = createelement.SentOn;


                XmlNode ZipAttachement = mailDetailsDoc.CreateElement("ZipAttachement");
                ZipAttachement.InnerText = createelement.ZipAttachement;

                // The children are appended in a fixed order, so every Mail element has the same
                // fourteen elements in the same sequence.
                MailsElement.AppendChild(ID);
                MailsElement.AppendChild(ScheduledDateTime);
                MailsElement.AppendChild(MailFrom);
                MailsElement.AppendChild(MailTo);
                MailsElement.AppendChild(MailCC);
                MailsElement.AppendChild(MailBCC);
                MailsElement.AppendChild(MailBodyFormat);
                MailsElement.AppendChild(MailImportance);
                MailsElement.AppendChild(MailSubjet);
                MailsElement.AppendChild(MailBody);
                MailsElement.AppendChild(MailAs);
                MailsElement.AppendChild(MailAttachmentsPath);
                MailsElement.AppendChild(SentOn);
                MailsElement.AppendChild(ZipAttachement);

                mailDetailsDoc.DocumentElement.AppendChild(MailsElement);
                // The file is saved only after the new element is attached, so a failure before
                // this line leaves the file as it was.
                mailDetailsDoc.Save(strXMLFileName);

                insertSucceed = true;
            }
            catch (Exception ex)
            {
                WriteToLog("insertXmlNode method ", ex.ToString());
            }

            return insertSucceed;

        }

        /// <summary>
        /// Each entry is three lines: a separator, the timestamp and "name ### message". Every
        /// exception is swallowed, so a logging failure never stops the work that called it.
        /// </summary>
        public void WriteToLog(String FunctionName, String message)
        {
            try
            {
                logFilePath = System.IO.Path.GetDirectoryName(Application.ExecutablePath);
                // The path is built with forward slashes, which Windows file APIs accept alongside
                // backslashes.
                logFilePath += "//Log//";

                if (!System.IO.Directory.Exists(logFilePath))
                {
                    System.IO.Directory.CreateDirectory(logFilePath);
                }
                // Create the file if it does not exist.
                if (!System.IO.File.Exists(logFilePath + logFile))
                {
                    System.IO.FileStream fs = System.IO.File.Create(logFilePath + logFile);
                    fs.Close();
                }

                // Opening in append mode keeps earlier entries. The file is opened and closed on
                // every call, so each entry is on disk as soon as the call returns.
                System.IO.TextWriter stream = new System.IO.StreamWriter(logFilePath + logFile, true);
                stream.WriteLine(" ------------------------------------------- ");
                stream.WriteLine(System.DateTime.Now);
                stream.WriteLine(FunctionName + " ### " + message);
                stream.Close();
            }
            catch (Exception)
            {
            }
        }
    }
}
