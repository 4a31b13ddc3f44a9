/*
 * Runs a Windows service that watches one SCCM collection, emails a list of computers that joined
 * or left it, and emails per-computer advertisement status reports. A timer drives
 * ServiceTimer_Tick, which reloads the membership through ComputerinNewComputer and compares it
 * with the previous snapshot. Removed computers get a report built from SQL advertisement rows
 * (Connection) plus WMI inventory dates (Inventory), formatted by CreateReport and sent by
 * EmailReports. All state lives in two pairs of parallel lists, current and previous, which each
 * tick replaces after diffing. Settings such as servers, collection, SQL connection and mail
 * addresses come from appSettings.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.Net;
using System.Net.Mail;
using System.Data.SqlClient;
using System.Collections;
using System.ServiceProcess;
using System.Timers;
using System.Management;
using Microsoft.ConfigurationManagement.ManagementProvider;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;

namespace SMSWindowService
{
    public class SMSNewComp : ServiceBase
    {
        private System.Timers.Timer timer;
        private string sEvent;
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Computers1 and ResourceIDS1 are parallel: index i holds a member's name and its
        /// ResourceID as text, refilled on every scan.
        /// </summary>
        ArrayList Computers1 = new ArrayList();
        /// <summary>
        /// Snapshot of the previous scan, kept parallel with PreResourceIDS1; the diff nulls
        /// matched entries, so only removed computers stay non-null until the snapshot is retaken.
        /// </summary>
        ArrayList PreComputers1 = new ArrayList();
        ArrayList ResourceIDS1 = new ArrayList();
        ArrayList PreResourceIDS1 = new ArrayList();
        string sSource = "SCCM Computer Collection Program";
        string sLog = "SCCM";
        public SMSNewComp()
        {           
            InitializeComponent();
        }
        protected override void OnStart(string[] args)
        {           
            // The event log name must be set before the first WriteEntry so entries land in the
            // SCCM log.
            EventLog.Log = sLog;

            EventLog.WriteEntry(sSource, "Started");
            // scheduler creates the timer, so it has to run before the timer properties below are
            // touched.
            scheduler();
            EventLog.WriteEntry(sSource, "SCCM Collection monitor running");
            timer.AutoReset = true;
            timer.Enabled = true;
            timer.Start();            
        }
        protected override void OnStop()
        {
            timer.AutoReset = false;
            timer.Enabled = false;
            timer.Stop();
        }
        protected override void OnPause()
        {
            // Pausing only stops ticks; the lists keep the last snapshot, so the first tick after
            // continuing diffs against it.
            timer.Stop();
        }
        protected override void OnContinue()
        {
            timer.Start();
        }
        public void scheduler()
        {
            //The !precise! interval at which the timer fires the event
            double tInterval = 2000/*every 2 second's*/;
         
            // Starts with two-second ticks, which ServiceTimer_Tick lengthens once it has lined up
            // with the clock.
            timer = new System.Timers.Timer(tInterval);
            timer.Elapsed += new ElapsedEventHandler(ServiceTimer_Tick);
            // EmailReports rethrows SmtpException, so a mail failure here propagates out of
            // OnStart before the timer starts.
            EmailReports("SCCM computer collection service has been Started!\n\r\n\r", "Service was Started");
        }
        /// <summary>
        /// Makes a fresh list of the items' string forms, so later nulling or clearing of one list
        /// does not touch the other.
        /// </summary>
        ArrayList CopyArrayList(ArrayList Temp)
        {
            ArrayList a = new ArrayList();
            for (int i = 0; i < Temp.Count; i++)
                a.Add(Temp[i].ToString());
            return a;
         }       
        
        /// <summary>
        /// Each tick first aligns its interval with the clock, then rescans the collection, reports
        /// the differences and, at fixed times, sends a report for every member.
        /// </summary>
        private void ServiceTimer_Tick(object sender, ElapsedEventArgs e)
        {            
            string AddedComputers = "";
            string RemovedComputers = "";
            DataSet dsAdvertisement = new DataSet();
            // A two-second tick waits for the first moment in the first half of a minute, then
            // switches to one-minute ticks so later ticks land near the same second.
            if (timer.Interval == 2000)
            {
                DateTime TimeNow = DateTime.Now;
                if (TimeNow.Second <= 30)
                    timer.Interval = 60000;
                else
                    return;
            }
            if (timer.Interval == 60000)
            {
                // One-minute ticks fall through to the scan only at minute 0 or 30; every other
                // tick returns without doing any work.
                if (DateTime.Now.Minute == 30 || DateTime.Now.Minute == 0)
                    timer.Interval = 1800000;
                else
                    return;
            }
            if (timer.Interval == 1800000)
            {
                if (DateTime.Now.Minute != 30 || DateTime.Now.Minute != 0)
                    timer.Interval = 60000;
            }
            // Refills Computers1 and ResourceIDS1; the copy in Temp can be nulled out without
            // changing the current list.
            ComputerinNewComputer();           
            ArrayList Temp = CopyArrayList(Computers1);
            // ArrayEqual is order-sensitive, so a reordered but identical membership still goes
            // through the diff and simply yields empty added and removed text.
            if (!ArrayEqual())
            {                                
                
                // Pairs each previous name with a current one and nulls both, along with the
                // previous ResourceID. Example: previous [A,B], current [B,C] leaves Temp [null,C]
                // and previous [A,null], so C is added and A removed.
                for (int j = 0; j < PreComputers1.Count; j++)
                {
                    if (PreComputers1.Count > 0 && Temp.IndexOf(PreComputers1[j]) > -1)
                    {
                        Temp[Temp.IndexOf(PreComputers1[j])] = null;
                        PreComputers1[j] = null;
                        PreResourceIDS1[j] = null;
                    }   
                }

                // Second pass over the remaining current names catches any that still appear among
                // the previous names.
                for (int i = 0; i < Temp.Count; i++)
                {
                    if (PreComputers1.Contains(Temp[i]))
                    {
                        int ipos = PreComputers1.IndexOf(Temp[i]);
                        PreComputers1[ipos] = null;
                        Temp[i] = null;
                        PreResourceIDS1[ipos] = null;
                    }
                }

                for (int i = 0; i < Temp.Count; i++)
                    if (Temp[i] != null)
                        AddedComputers = AddedComputers + Temp[i] + "\n\r";
                for (int j = 0; j < PreComputers1.Count; j++)
                    if (PreComputers1[j] != null)
                        RemovedComputers = RemovedComputers + PreComputers1[j] + "\n\r";

            }

            if (AddedComputers.Length > 0 | RemovedComputers.Length > 0)
                EmailReports("Recently added computers\n\r" + AddedComputers + "\n\r\n\rRecently removed computers\r\n" + RemovedComputers, "Added / Removed Computers");
         
            // Only previous entries that are still non-null belong to removed computers, so their
            // ResourceIDs drive one report each.
            if (RemovedComputers.Length > 0)
            {
                for (int i = 0; i < PreComputers1.Count; i++)
                {
                    if (PreResourceIDS1[i] != null)
                    {
                        try
                        {
                            dsAdvertisement = Connection(PreResourceIDS1[i].ToString());
                        }
                        catch (Exception SQLError)
                        {
                            sEvent = SQLError.Message + SQLError.InnerException;
                            EventLog.WriteEntry(sSource, sEvent);
                            // A failed SQL query is logged and that computer's report is skipped,
                            // while the rest are still tried.
                            continue;
                        }
                        CreateReport(dsAdvertisement, PreResourceIDS1[i].ToString(), "SCCM Removed Computer Report");
                    }
                }
            }
            // The snapshot is taken only after the removal reports, since CreateReport looks up
            // removed names in the previous lists.
            PreComputers1 = CopyArrayList(Computers1);
            PreResourceIDS1 = CopyArrayList(ResourceIDS1);

            // Scans only run on minute 0 or 30, so these half-hour marks can match; the comparison
            // uses the current culture's short time text.
            if (DateTime.Now.ToShortTimeString() == "7:30 AM" || DateTime.Now.ToShortTimeString() == "12:30 PM" || DateTime.Now.ToShortTimeString() == "4:30 PM")
            {
                foreach (string ComputerID in ResourceIDS1)
                {
                    dsAdvertisement = Connection(ComputerID);
                    CreateReport(dsAdvertisement, ComputerID, "SCCM Collection Report");
                }
            }

            GC.Collect();
        }


        /// <summary>
        /// Builds two text tables of the same advertisement rows, one in query order and one sorted
        /// by Status, and mails them under the computer name and inventory dates.
        /// </summary>
        private void CreateReport(DataSet dsAdv, string ComputerID, string MsgSubject)
        {
            string byAdv = "";
            string byStatus = "";

            string space = "";
            string TheMessage = "";
            foreach (DataRow dr in dsAdv.Tables[0].Rows)
            {
                // Pads each name to column 44 so statuses line up: a 10-character name gets 34
                // spaces, and a name of 44 or more gets a fixed 5.
                if (44 - dr["Advertisement"].ToString().Length > 0)
                    space = new string(' ', 44 - dr["Advertisement"].ToString().Length);
                else
                    space = new string(' ', 5);

                byAdv = byAdv + dr["Advertisement"].ToString() + space + dr["Status"].ToString() + "\n\r";

            }
            DataView view = new DataView(dsAdv.Tables[0]);
            view.Sort = "Status";
            foreach (DataRowView rowView in view)
            {
                if (44 - rowView["Advertisement"].ToString().Length > 0)
                    space = new string(' ', 44 - rowView["Advertisement"].ToString().Length);
                else
                    space = new string(' ', 5);
                byStatus = byStatus + rowView["Advertisement"].ToString() + space + rowView["Status"].ToString() + "\n\r";
            }
            string theName;
            // Neither subject used by ServiceTimer_Tick contains "New", so the name comes from the
            // previous lists, which still hold removed computers and equal the current lists by
            // the time the timed report runs.
            if (MsgSubject.IndexOf("New") > 0)
            {
                theName = Computers1[ResourceIDS1.IndexOf(ComputerID)].ToString();
                TheMessage = theName + "\r\n\r\n" + Inventory(ComputerID) + "\n\r\n\rSorted by Advertisement\n\r---------------\n\r" + byAdv + "\n\r\n\rSorted by Status\n\r---------------\n\r" + byStatus;
            }
            else
            {
                theName = PreComputers1[PreResourceIDS1.IndexOf(ComputerID)].ToString();
                TheMessage = theName + "\r\n\r\n" + Inventory(ComputerID) + "\n\r\n\rSorted by Advertisement\n\r---------------\n\r" + byAdv + "\n\r\n\rSorted by Status\n\r---------------\n\r" + byStatus;
            }
                    
            EmailReports(TheMessage, MsgSubject);
        }
        /// <summary>
        /// Opens a connection per call, fills one table with the advertisements, packages, programs
        /// and last states tied to the ResourceID, and closes the connection even when the query
        /// throws.
        /// </summary>
        private DataSet Connection(string ResourceID)
        {
            DataSet dsAdvertisement = new DataSet();
            SqlConnection con = new SqlConnection(ConfigurationManager.AppSettings.Get("SQL"));
            try
            {
                con.Open();
                SqlDataAdapter adAdv = new SqlDataAdapter("SELECT distinct adv.AdvertisementName as Advertisement,stat.LastStateName as Status,pkg.Name as Package ,adv.ProgramName as Program FROM v_Advertisement adv JOIN v_Package pkg ON adv.PackageID = pkg.PackageID JOIN v_ClientAdvertisementStatus stat ON stat.AdvertisementID = adv.AdvertisementID JOIN v_R_System sys ON stat.ResourceID=@ResourceID", con);
                // The ResourceID is passed as a SQL parameter rather than spliced into the
                // statement text.
                adAdv.SelectCommand.Parameters.AddWithValue("@ResourceID", ResourceID);
                adAdv.Fill(dsAdvertisement, "Advertisments");

            }
            finally
            {
                con.Close();
            }
            return dsAdvertisement;
        }
        /// <summary>
        /// Sends one message to the configured recipient, adding each CC only when its setting is
        /// non-empty, and stamps the body with the send time.
        /// </summary>
        private void EmailReports(string theBody, string Subject)
        {
            SmtpClient smtpClient;
            
            MailAddress fromAddress;
            MailAddress toAddress;
            MailAddress ccAddress;
            MailAddress ccAddress2;
            MailMessage message;

            try
            {
                smtpClient = new SmtpClient(ConfigurationManager.AppSettings.Get("MailRelay"));

                smtpClient.Credentials = CredentialCache.DefaultNetworkCredentials;
                fromAddress = new MailAddress(ConfigurationManager.AppSettings.Get("MailFrom"));
                toAddress = new MailAddress(ConfigurationManager.AppSettings.Get("MailTo"));
                message = new MailMessage(fromAddress, toAddress);
                if (ConfigurationManager.AppSettings.Get("MailCC1").Length > 0)
                {
                    ccAddress = new MailAddress(ConfigurationManager.AppSettings.Get("MailCC1"));
                    message.CC.Add(ccAddress);
                }
                if (ConfigurationManager.AppSettings.Get("MailCC2").Length > 0)
                {
                    ccAddress2 = new MailAddress(ConfigurationManager.AppSettings.Get("MailCC2"));
                    message.CC.Add(ccAddress2);
                }
                message.Subject = Subject;

                message.Body = theBody + " \n\r\n\r" + DateTime.Now.ToShortTimeString();

                smtpClient.Send(message);
                EventLog.WriteEntry(sSource, "SCCM Report Sent");
            }
            catch (SmtpException emailerr)
            {
                string eName = emailerr.Message + emailerr.InnerException;
                EventLog.WriteEntry(sSource, eName);
                // The failure is logged and then rethrown, so callers see it.
                throw;
            }
        }
        /// <summary>
        /// Reads the last software and hardware scan times over WMI and returns them as two
        /// labelled lines; on any failure it logs and returns whatever text was built so far.
        /// </summary>
        public string Inventory(string ResourceID)
        {
            string LastScanDate = "";

            try
            {
                ManagementScope scope = new ManagementScope(@"\\" + ConfigurationManager.AppSettings.Get("PrimaryServer") + "\\root\\sms\\site_" + ConfigurationManager.AppSettings.Get("PrimarySitecode"));               

                ObjectQuery query;
                ManagementObjectSearcher search;
                ManagementObjectCollection collection;
                string sname = "";

                LastScanDate = "Last Software Inventory: ";
                query = new ObjectQuery("select SMS_G_System_LastSoftwareScan.LastScanDate from SMS_R_System inner join SMS_G_System_LastSoftwareScan on SMS_G_System_LastSoftwareScan.ResourceID =" + ResourceID);
                search = new ManagementObjectSearcher(scope, query);
                collection = search.Get();
                // Only the first result is used; with none, the label stays without a time.
                foreach (ManagementObject result in collection)
                {


                    sname = result["LastScanDate"].ToString();
                    
                    // The value is a CIM datetime, where characters 0-3 are the year, 4-5 the
                    // month, 6-7 the day and 8-13 the hour, minute and second; it is rearranged to
                    // month/day/year then hour:minute:second.
                    LastScanDate = LastScanDate + sname.Substring(4, 2) + "/" + sname.Substring(6, 2) + "/" + sname.Substring(0, 4) + "   " + sname.Substring(8, 2) + ":" + sname.Substring(10, 2) + ":" + sname.Substring(12, 2);
                    
                    break;
                }

                LastScanDate = LastScanDate + "\n\rLast Hardware Inventory: ";
                query = new ObjectQuery("select SMS_G_System_WORKSTATION_STATUS.LastHardwareScan from SMS_R_System inner join SMS_G_System_WORKSTATION_STATUS on SMS_G_System_WORKSTATION_STATUS.ResourceID =" + ResourceID);
                search = new ManagementObjectSearcher(scope, query);
                collection = search.Get();
                foreach (ManagementObject result in collection)
                {

                    sname = result["LastHardwareScan"].ToString();
                    
                    LastScanDate = LastScanDate + sname.Substring(4, 2) + "/" + sname.Substring(6, 2) + "/" + sname.Substring(0, 4) + "   " + sname.Substring(8, 2) + ":" + sname.Substring(10, 2) + ":" + sname.Substring(12, 2);
                    break;
                }
             }

            catch (Exception HWQueryError)
            {
                sEvent = HWQueryError.Message + HWQueryError.InnerException;
                EventLog.WriteEntry(sSource, sEvent);
            }
            return LastScanDate;
        }

        /// <summary>
        /// Connects to the SMS provider with the current identity when the server is this machine
        /// and with the given credentials otherwise; SMS or access errors are logged and give null.
        /// </summary>
        public WqlConnectionManager Connect(string serverName, string userName, string userPassword)
        {
            try
            {
                SmsNamedValuesDictionary namedValues = new SmsNamedValuesDictionary();
                WqlConnectionManager connection = new WqlConnectionManager(namedValues);

                if (Dns.GetHostName().ToUpper() == serverName.ToUpper())
                {
                    connection.Connect(serverName);
                }
                else
                {
                    connection.Connect(serverName, userName, userPassword);
                }

                return connection;


            }
            catch (SmsException smEx)
            {
                sEvent = smEx.Message + smEx.InnerException;
                EventLog.WriteEntry(sSource, sEvent);
                return null;
            }
            catch (UnauthorizedAccessException unAuthorizedEx)
            {
                sEvent = unAuthorizedEx.Message + unAuthorizedEx.InnerException;
                EventLog.WriteEntry(sSource, sEvent);
                return null;
            }
        }
        void ComputerinNewComputer()
        {
            WqlConnectionManager connection = Connect(ConfigurationManager.AppSettings.Get("PrimaryServer"),ConfigurationManager.AppSettings.Get("Userid"), ConfigurationManager.AppSettings.Get("PWD"));
            if (PreComputers1.Count < 0)
                PreComputers1 = CopyArrayList(Computers1);
            // The current lists are emptied before the query, so a partial failure would leave
            // them half filled until the catch restores them.
            Computers1.Clear();
            ResourceIDS1.Clear();
            try
            {
                string query = "SELECT Name,ResourceID FROM SMS_FullCollectionMembership WHERE CollectionID = '" + ConfigurationManager.AppSettings.Get("CollectionID") + "'";

                IResultObject queryResults = connection.QueryProcessor.ExecuteQuery(query);

                foreach (IResultObject result in queryResults)
                {
                    Computers1.Add(result["Name"].StringValue);
                    ResourceIDS1.Add(result["ResourceID"].IntegerValue.ToString());
                }
            }
            catch (SmsException smEx)
            {
                sEvent = smEx.Message + smEx.InnerException;
                EventLog.WriteEntry(sSource, sEvent);
                // On an SMS query error the previous snapshot is restored, so the tick sees no
                // change instead of every computer removed.
                Computers1 = CopyArrayList(PreComputers1);
                ResourceIDS1 = CopyArrayList(PreResourceIDS1);
            }
        }
        bool ArrayEqual()
        {
            if (Computers1.Count != PreComputers1.Count) return false;
            for (int loop = 0; loop < Computers1.Count; loop++)
            {
                if (!object.Equals(Computers1[loop], PreComputers1[loop])) return false;                
            }
            return true;
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            this.CanPauseAndContinue = true;
            this.ServiceName = "SMSService";
        }
    }
}
