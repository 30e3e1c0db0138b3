/*
 * Switches an Azure SQL database between the Standard S3 and S4 tiers and reports each change by
 * mail. Main first reads the current service objective through the OpDb connection. It then signs
 * in to Azure AD for a management-API bearer token and keeps it in a static field that both
 * scaling methods read, so the token must be set before either method runs. The day, the hour and
 * the current tier pick at most one tier change. That change goes out as a PATCH to the configured
 * databaseUri, followed by an Outlook mail item describing it.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using System.Data;
using System.Data.SqlClient;
using Microsoft.Office.Interop.Outlook;

namespace DTUScaling
{
    class Program
    {
        private static string accesstoken = string.Empty;
        private static string RunPost = string.Empty;
        private static string RunPost2 = string.Empty;

        private static string sTo = string.Empty;
        private static string sCC = string.Empty;
        private static string sSubject = string.Empty;
        private static string sName = string.Empty;
        private static string sSource1 = string.Empty;
        private static string sBody = string.Empty;
        private static Application oApp;

        private static string serviceObjective = string.Empty;
        /// <summary>
        /// Captured once at type initialization, so a run that crosses midnight keeps the starting
        /// day. DayOfWeek enum names are English whatever the culture, which the Saturday and
        /// Sunday string comparisons in Main rely on.
        /// </summary>
        private static string dayOfWeek = DateTime.Now.DayOfWeek.ToString();

        //Database
        private static string queryString = @"SELECT  d.name,   
                                                 slo.*
                                            FROM sys.databases d
                                            JOIN sys.database_service_objectives slo
                                            ON d.database_id = slo.database_id;";
        /// <summary>
        /// Read at type initialization, so a missing OpDb entry fails with a
        /// TypeInitializationException before Main's first statement runs.
        /// </summary>
        private static string connectionString = ConfigurationManager.ConnectionStrings["OpDb"].ConnectionString;

        static void Main(string[] args)
        {

            //OpDb SERVICE OBJECTIVE
            SqlConnection connection = new SqlConnection(connectionString);
            SqlCommand command = new SqlCommand(queryString, connection);
            connection.Open();
            SqlDataReader reader = command.ExecuteReader(CommandBehavior.CloseConnection);
            try
            {
                // The query returns one row per database the connection can see, and each pass
                // overwrites the field, so only the last row's objective is kept. With no rows the
                // field stays empty, which later falls into the scale-to-S4 branch.
                while (reader.Read())
                {
                    serviceObjective = string.Format("{0}", reader["service_objective"]);
                }
            }
            finally
            {
                // Always call Close when done reading; it closes the connection too.
                reader.Close();
            }

            //Generate Access Token
            Task<AuthenticationResult> access_token = getAccessToken();
            // Blocks the synchronous Main until sign-in finishes. A failed sign-in throws here,
            // with its cause, and the job ends before any tier change.
            access_token.Wait();
            accesstoken = access_token.Result.AccessToken;
            Console.WriteLine("Access token acquired.");

            Console.WriteLine(dayOfWeek);
            // Because && binds tighter than ||, this reads as (Saturday and S3) or (Sunday and
            // S3). On weekends an S3 database is left alone, but a weekend S4 database still
            // reaches the else and is scaled down to S3.
            if (dayOfWeek == "Saturday" && serviceObjective == "S3" || dayOfWeek == "Sunday" && serviceObjective == "S3")  //pag nag saturday or sunday
            {
            }
            else //pag hindi nagsaturday
            {
                // Uses local time, so any weekday run from 02:00 to 02:59 leaves an S3 database as
                // is and sends no mail. For example, Tuesday 02:15 with S3 returns here, while
                // Tuesday 09:00 with S3 reaches ScaleS4.
                if (DateTime.Now.Hour == 2 && serviceObjective == "S3")
                {
                    //do nothing
                    return;
                 
                }
                else if (serviceObjective == "S4") //S4
                {
                    RunPost = ScaleS3();
                    SendMailS3();
                }
                else //S3               
                {
                    // Reached by every objective other than S4, including S3 outside the 2 o'clock
                    // hour and an empty or unrecognized value.
                    RunPost2 = ScaleS4();
                    SendMailS4();
                }

            }
        }

        /// <summary>
        /// Builds a user-password credential and asks the tenant's authority for a token for the
        /// Azure management endpoint. It returns the whole result, and Main reads AccessToken from
        /// it.
        /// </summary>
        public static async Task<AuthenticationResult> getAccessToken()
        {

            Console.WriteLine("Generating Access Token. . .");
            // NOTE: For this sample we are hard coding the credentials in the code. Not
            // a recommended approach. The credentials and configuration can be read from 
            // a configuration file instead.
            string hardcodedUsername = "scaling.user@tenant.example";
            string hardcodedPassword = "<password>";
            string tenant = "tenant.example";
            string clientId = "<client-id>";
            string resourceHostUri = "https://management.azure.com/";

            //
            // Authenticate with Azure Active Directory
            //

            // Set up some variables to get an auth token from Azure Active Directory
            string aadInstance = ConfigurationManager.AppSettings["aadInstance"];
            // aadInstance is used as a composite format string with the tenant as argument {0}. If
            // the setting lacks that placeholder, the tenant is dropped. If the setting is
            // missing, string.Format throws ArgumentNullException.
            string authority = string.Format(CultureInfo.InvariantCulture, aadInstance, tenant);

            // New AuthenticationContext using the instance and the tenant to
            // derive the authority
            var authContext = new AuthenticationContext(authority);
            AuthenticationResult result = null;

            // Errors are written out, then rethrown to the caller.
            try
            {
                // Acquire a token
                result = await authContext.AcquireTokenAsync(resourceHostUri,
                    clientId, new UserPasswordCredential(hardcodedUsername, hardcodedPassword));
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex.StackTrace);
                Debug.WriteLine(ex.Message);                
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }

            return result;
        }

        /// <summary>
        /// Sends a PATCH that sets the database resource at databaseUri to the Standard S3 SKU,
        /// authorized with the bearer token Main stored. The response status and body are echoed to
        /// the console.
        /// </summary>
        private static string ScaleS3()
        {    
                Console.WriteLine("Scaling Service Tier to S3. . . ");
            WebRequest request = WebRequest.Create(ConfigurationManager.AppSettings["databaseUri"]);
                request.Headers.Add("Authorization", "Bearer " + accesstoken);
                request.Method = "PATCH";
                // 107374182400 is 100 × 1024³, or 100 GiB, sent as a string. The collation and
                // maximum size are sent with every tier change alongside the SKU.
                string postData =
                    @"{
            'sku': {
                        'name': 'S3',
                        'tier': 'Standard'
                        },
                    'properties': {
                        'collation': 'SQL_Latin1_General_CP1_CI_AS',
                        'maxSizeBytes': '107374182400'
                        }
                    }";
                byte[] byteArray = Encoding.UTF8.GetBytes(postData);
                request.ContentType = "application/json; charset=utf-8";
                // ContentLength is the UTF-8 byte count, not the character count, and it must be
                // set before GetRequestStream opens the body.
                request.ContentLength = byteArray.Length;
                Stream dataStream = request.GetRequestStream();

                dataStream.Write(byteArray, 0, byteArray.Length);
                dataStream.Close();
                // GetResponse throws a WebException for a non-success status, such as 401 for a
                // rejected token. In that case the success line below never prints, and Main
                // creates no mail item.
                WebResponse response = request.GetResponse();
                Console.WriteLine(((HttpWebResponse)response).StatusDescription);

                dataStream = response.GetResponseStream();
                StreamReader reader = new StreamReader(dataStream);
                string responseFromServer = reader.ReadToEnd();
                Console.WriteLine(responseFromServer);
                reader.Close();
                dataStream.Close();
                response.Close();
                Console.WriteLine("Successfully updated Service Tier to S3. . . ");

            return RunPost;
        }

        /// <summary>
        /// Mirrors ScaleS3 except for the SKU name S4, so any change to the request shape in one
        /// method must also be made in the other.
        /// </summary>
        private static string ScaleS4()
        {
            Console.WriteLine("Scaling Service Tier to S4. . . ");
            WebRequest request = WebRequest.Create(ConfigurationManager.AppSettings["databaseUri"]);
            request.Headers.Add("Authorization", "Bearer " + accesstoken);
            request.Method = "PATCH";
            string postData =
                @"{
            'sku': {
                        'name': 'S4',
                        'tier': 'Standard'
                        },
                    'properties': {
                        'collation': 'SQL_Latin1_General_CP1_CI_AS',
                        'maxSizeBytes': '107374182400'
                        }
                    }";
            byte[] byteArray = Encoding.UTF8.GetBytes(postData);
            request.ContentType = "application/json; charset=utf-8";
            request.ContentLength = byteArray.Length;

            Stream dataStream = request.GetRequestStream();

            dataStream.Write(byteArray, 0, byteArray.Length);
            dataStream.Close();
            WebResponse response = request.GetResponse();
            Console.WriteLine(((HttpWebResponse)response).StatusDescription);

            dataStream = response.GetResponseStream();
            StreamReader reader = new StreamReader(dataStream);
            string responseFromServer = reader.ReadToEnd();
            Console.WriteLine(responseFromServer);
            reader.Close();
            dataStream.Close();
            response.Close();
            Console.WriteLine("Successfully updated Service Tier to S4. . . ");

            return RunPost2;
        }

        /// <summary>
        /// Opens Outlook through COM, so Outlook must be installed where the job runs, and builds
        /// an HTML mail item announcing the move to S3.
        /// </summary>
        private static void SendMailS3()
        {  

                    Application outlookApp = new Application();
                    MailItem mailItem = (MailItem)outlookApp.CreateItem(OlItemType.olMailItem);

                    mailItem.To = "scaling.alerts@mail.example";
                    mailItem.CC = "dba.one@company.example;dba.two@company.example";
                    // The '/' in the custom format is replaced by the current culture's date
                    // separator, so the subject's date text depends on the machine's culture, as
                    // does the DateTime.Now text in the body.
                    mailItem.Subject = "DTU Scaling to S3 " + DateTime.Today.ToString("MM/dd/yyyy");
                    mailItem.HTMLBody = "<html>" +
                                    "<head>" +
                                    "<title>OpDb</title>" +
                                    "</head>" +
                                    "<body style='background-color:#FFFFFF;'>" +
                                    "<div style='font-family: Calibri, Arial; font-size:14px; '>" +
                                    "Hi," +
                                    "<br /><br />" +
                                    "Successfully scaled Service Tier to S3 at " + DateTime.Now + "." +
                                    "<br /><br /><br />" +
                                    "Thanks & Regards" +
                                    "<br /><br />" +
                                    "Azure Server" +
                                    "</div>" +
                                    "</body>" +
                    "</html>";

                    //Save email
                    var docFormatDate = DateTime.Today.ToString("MM-dd-yyyy");
                    // Save stores the item in Outlook without sending it.
                    mailItem.Save();

        }

        /// <summary>
        /// Same as SendMailS3, but the subject and body name S4.
        /// </summary>
        private static void SendMailS4()
        {
                    Application outlookApp = new Application();
                    MailItem mailItem = (MailItem)outlookApp.CreateItem(OlItemType.olMailItem);

                    mailItem.To = "scaling.alerts@mail.example";
                    mailItem.CC = "dba.one@company.example;dba.two@company.example";
                    mailItem.Subject = "DTU Scaling to S4 " + DateTime.Today.ToString("MM/dd/yyyy");
                    mailItem.HTMLBody = "<html>" +
                                    "<head>" +
                                    "<title>OpDb</title>" +
                                    "</head>" +
                                    "<body style='background-color:#FFFFFF;'>" +
                                    "<div style='font-family: Calibri, Arial; font-size:14px; '>" +
                                    "Hi," +
                                    "<br /><br />" +
                                    "Successfully scaled Service Tier to S4 at " + DateTime.Now + "." +
                                    "<br /><br /><br />" +
                                    "Thanks & Regards" +
                                    "<br /><br />" +
                                    "Azure Server" +
                                    "</div>" +
                                    "</body>" +
                    "</html>";

                    //Save email
                    var docFormatDate = DateTime.Today.ToString("MM-dd-yyyy");
                    mailItem.Save();

        }
    }

}
