using System;
using System.Collections.Generic;
using System.Data;
using CORE;
using CORE.RequestAndResponses;
using CORE.Synchronizing;
using Newtonsoft.Json.Linq;
using PnP;
using PnP.SyncSide;

namespace NoLIMS.SyncSide
{
    /// <summary>
    /// Talks to the lab over SFTP. Only report delivery, order submission and record changes reach
    /// the server; every other lookup answers with an empty table or null.
    /// </summary>
    public class ClientAccess : IClientAccess
    {

        private AppSettings Settings => Common.Settings;

        public ClientAccess()
        {
            // Reading Settings here loads the shared settings file on first use, so constructing
            // this class can create that file.
            DataAccess = new SFTPDataAccess(Settings);
        }

        //This is the timezone of the Client Lab
        public TimeZoneInfo TimeZone => TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");

        public string ModelKey => "";

        public bool MustHaveContact => true;

        public bool SyncAllPatients => false;

        internal SFTPDataAccess DataAccess { get; }

        public object GetNextHotStamp()
        {
            //You can use a lot of things for hotstamp but if you can get a Stamp here use it:
            return System.Text.Encoding.UTF8.GetBytes(DateTime.Now.ToString());
        }

        public void InformLabPersonal(SynchronizeProcessInfo info)
        {
            //This method is used whenever a synchronization process fails.
        }

        public MessageResponse IsOnline()
        {
            //Test if your FTP site is online.  We will assume the SFTP is online if we can connect.
            return DataAccess.IsOnline();

        }

        public DataTable GetUpdatesFor(string tableName, string uniqueKeyField, object hotStamp, int pageNumber)
        {
            //This is the first method to implement.  It has to deliver the table with unique keys only of all
            //records in the last this to this moment AND in the specified page number.
            //The method is called multiple times until a empty DataTable is returned.
            //Each time the pageNumber needs to increment to +1

            //tableName specifies which repository should be looked in
            switch (tableName)
            {
                // The hotStamp and pageNumber are not passed on, so every call returns whatever
                // GetResults currently yields.
                case "RR_REPORT_DELIVERY_QUEUE":
                    return DataAccess.GetResults();
                // An empty table ends the paging loop at once for any other repository.
                default:
                    return new DataTable();
            }
        }

        public string DownloadResultReports()
        {
            //Ensure the the temp subfolder with ClientCode is created.  We want to make sure results from another lab in the same location
            //Are not possibly picking up this labs results
            string clientTempFolder = System.IO.Path.Combine(Common.AppPath, Common.Settings.TempLocation,
                Common.Settings.ClientCode);
            if (!System.IO.Directory.Exists(clientTempFolder)) System.IO.Directory.CreateDirectory(clientTempFolder);

            //Download from the FTP into the temp subfolder and return that folder.
            DataAccess.GetResults();
            // Callers read the downloaded files from this folder, not from the table GetResults
            // returns.
            return clientTempFolder;
        }

        public void CleanUpIfNeeded()
        {
        }

        public void SetArchiveJournalRecord(string journalKey)
        {
            // The journal key is a file path, and archiving means deleting that file. File.Delete
            // does nothing if the file is already gone.
            System.IO.File.Delete(journalKey);
        }

        public void SetProcessingJournalRecord(string journalKey)
        {
            //We don't need to do anything this time because the filename we are reading already has the information we need.
        }

        //Facility is a location requesting lab tests.
        //This is be a hospital ER, Private Doctors Office, Clinic or other area where customers submit their samples.
        public DataRow GetFacilityInfo(string uniqueKey)
        {
            //Not using that yet, this is for CLI system where physicians submit their requests online.
            return null;
        }

        //pageNumber is the page you should return.
        public DataTable GetActiveFacilities(int pageNumber)
        {
            // An empty table means no facilities and stops paging on the first page.
            return new DataTable();
        }

        public DataTable GetTestsForOrder(string folderNo)
        {
            return new DataTable();
        }

        public DataRow GetTestInfo(string clientUniqueKey)
        {
            //This is used when an order has BEEN voided, NOLims calls the approperiate methods to get the void orders data
            //So we can inform the client to how it was voided.
            //further more this is used to get auditing details that are not in your standard Repository Tables.
            return null;
        }

        public DataTable GetAllTests(int pageNumber)
        {
            return new DataTable();
        }

        //page number needs to be updated to contain the next page number to be fetched.
        public DataTable GetUpdatesForTest(object hotStamp, int pageNumber)
        {
            return new DataTable();
        }

        public DataRow GetContactInfo(string clientUniqueKey)
        {
            return null;
        }

        public DataTable GetContactsForFacility(string rasClientID, int page)
        {
            return new DataTable();
        }

        //Not used.
        public DataTable GetContactsForTestOrder(string folderNo)
        {
            return new DataTable();
        }

        public DataTable GetPatientsForFacility(string rasClientId, int pageNumber)
        {
            return new DataTable();
        }

        public DataTable GetPatientInsurance(string patientId)
        {
            return new DataTable();
        }

        public DataRow GetPatientInfo(string patientId)
        {
            return null;
        }

        public MessageResponse BeforeUpdateToTestOrder(string clientKey)
        {
            // Always succeeds, so no update is ever blocked here.
            return MessageResponse.IsSuccessful();
        }

        public DataTable GetTestsForTestOrder(string folderNo)
        {
            return new DataTable();
        }

        public DataTable GetTestOrdersForFacility(string rasClientId, int pageNumber)
        {
            return new DataTable();
        }

        public DataRow GetTestOrder(string clientUniqueKey)
        {
            return null;
        }

        public DataRow GetReportInfo(string clientUniqueKey)
        {
            return null;
        }

        public DataTable GetReportsForTestOrder(string folderNo)
        {
            return new DataTable();
        }

        public string GetReport(string starDoc)
        {
            return string.Empty;
        }

        public DataTable GetStaticDataFor(string category)
        {
            return new DataTable();
        }

        public DataRow GetStaticDataInfo(string clientUniqueKey)
        {
            return null;
        }

        public MessageResponse SubmitNewOrder(
            Dictionary<string, object> slimOrder,
            Dictionary<string, object> fullOrder)
        {
            // Only the slim order goes to the server; fullOrder is not used.
            return DataAccess.SubmitNewOrder(slimOrder);
        }

        public MessageResponse ModifyRecords(string repoName, Dictionary<string, object> slimModel,
            Dictionary<string, object> fullModel)
        {
            // As with orders, only the slim model is sent.
            return DataAccess.ModifyRecords(repoName, slimModel);
        }
    }
}
