/*
 * Runs as a scheduled job that copies Application Insights query results into SQL Server tables.
 * Execute first gathers the analytics switch, the Azure resource names and the queries from the
 * Meldevia XML configuration, and credentials and a connection string from app settings. It
 * returns silently if any of these is missing. For each query, ImportAIData builds the management
 * query URL and fetches JSON through GetAIRESTData, which gets a bearer token from
 * GetAccessToken's password grant. The first result table is then written over one connection:
 * EnsureDBSchema adds the table and columns, and AddRowToDB inserts each row whose itemId is not
 * yet present. Failures are logged, never rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.EntityClient;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Xml.XPath;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Briretro.BLL;
using Briretro.BLL.Managers;

namespace Analytics.BLL.TimerJobs
{
    public class ApplicationInsightsDataImport : IMeldeviaTimerJob
    {
        private static string aadInstance = "https://login.windows.net/{0}";
        private static string tenant = "common";
        private static string clientId = "00000000-0000-0000-0000-000000000000";
        private static string resourceId = "https://management.azure.com/";
        /// <summary>
        /// aadInstance with tenant substituted for {0}; it is used only to build authContext.
        /// </summary>
        private static string authority = String.Format(CultureInfo.InvariantCulture, aadInstance, tenant);
        /// <summary>
        /// Static, so it is shared by every instance; ImportAIData replaces it on each call, and
        /// GetAIRESTData clears its token cache after a 401.
        /// </summary>
        private static AuthenticationContext authContext = null;
        
        /// <summary>
        /// Json.NET binds the query response to this; only Tables[0] is ever read.
        /// </summary>
        public class AIResultObject
        {
            public Table[] Tables { get; set; }
        }

        public class Table
        {
            public string TableName { get; set; }
            public Column[] Columns { get; set; }
            /// <summary>
            /// Each inner array lines up by index with Columns, so Rows[r][c] is the value of
            /// Columns[c].
            /// </summary>
            public object[][] Rows { get; set; }
        }

        public class Column
        {
            public string ColumnName { get; set; }
            public string DataType { get; set; }
            public string ColumnType { get; set; }
        }

        /// <summary>
        /// One configured query, deserialized from a JSON array in the Query element, e.g.
        /// [{"QueryText":"...","TableName":"..."}].
        /// </summary>
        public class Query
        {
            public string QueryText { get; set; }
            public string TableName { get; set; }
        }

        private readonly ILogger _logger;
        private readonly IAppSettingsManager _appSettingsManager;
        private readonly IConfigurationManager _configurationManager;

        /// <summary>
        /// These values are requested by the IMeldeviaTimerJob contract; this class does not read
        /// them itself.
        /// </summary>
        public int DefaultIntervalInMinutes => 15;
        public string Name => GetType().Name;
        public int TimeoutAfterHoursDefaultValue => 2;

        public ApplicationInsightsDataImport(	ILogger logger, IAppSettingsManager appSettingsManager, IConfigurationManager configurationManager)
        {
            _logger = logger;
            _appSettingsManager = appSettingsManager;
            _configurationManager = configurationManager;
        }

        /// <summary>
        /// Explicit interface implementation, so the job can only be started through an
        /// IMeldeviaTimerJob reference.
        /// </summary>
        void IMeldeviaTimerJob.Execute()
        {
            // http://swagger.mms.microsoft.com/v1/Swagger/AppInsights
            // https://dev.applicationinsights.io/documentation/Using-the-API/Query

            try
            {

                _logger.Info("Initializing settings");

                // Only run if AI instrumentation key is set on the root Meldevia portal
                if (String.IsNullOrEmpty(_appSettingsManager.GetAppSetting("ApplicationInsightsInstrumentationKey"))) return;

                // Check if Analytics enabled
                if (!(_configurationManager.GetMeldeviaConfiguration(true).XPathSelectElement("/Config/Analytics/AnalyticsEnabled")?.Value != null &&
                      Convert.ToBoolean(_configurationManager.GetMeldeviaConfiguration(true).XPathSelectElement("/Config/Analytics/AnalyticsEnabled").Value))) return;

                // Each lookup re-reads the configuration; a missing element yields null through ?.
                // and is caught by the checks below.
                string sSubscriptionID      = _configurationManager.GetMeldeviaConfiguration(true).XPathSelectElement("/Config/Analytics/SubscriptionID")?.Value;
                string sResourceGroup       = _configurationManager.GetMeldeviaConfiguration(true).XPathSelectElement("/Config/Analytics/ResourceGroup")?.Value;
                string sAIInstanceName      = _configurationManager.GetMeldeviaConfiguration(true).XPathSelectElement("/Config/Analytics/AIInstanceName")?.Value;

                List<Query> oQueries;
                try
                {
                    // A missing Query element passes null, which Json.NET rejects with an
                    // exception; the catch turns that into an empty list, and the run then stops
                    // at the Count check.
                    oQueries = JsonConvert.DeserializeObject<List<Query>>(_configurationManager.GetMeldeviaConfiguration(true).XPathSelectElement("/Config/Analytics/Query")?.Value);
                }
                catch (Exception ex)
                {
                    _logger.Warn("Analytics query configuration is missing or invalid: " + ex.Message, ex);
                    oQueries = new List<Query>();
                }

                string sUsername            = _appSettingsManager.GetAppSetting("ApplicationInsightsUsername");
                string sPassword            = _appSettingsManager.GetAppSetting("ApplicationInsightsPassword");
                string ConnectionString     = null;

                // Improper configuration comes in different forms, need to cover them all here. 
                try
                {
                    // The dedicated connection string is optional: a throw is swallowed, and a
                    // throw or an empty value falls back to the main container string.
                    ConnectionString = _appSettingsManager.GetConnectionString("ApplicationInsightsDataImport");
                }
                catch (Exception) { }
                if (String.IsNullOrEmpty(ConnectionString))
                {
                    ConnectionString = _appSettingsManager.GetConnectionString("MeldeviaContainer");
                    // MeldeviaContainer holds an Entity Framework connection string; the builder
                    // extracts the inner provider string that SqlConnection accepts.
                    ConnectionString = new EntityConnectionStringBuilder(ConnectionString).ProviderConnectionString;
                }

                _logger.Info("All settings initialized");


                // These checks run only after every setting is loaded; each missing value ends the
                // run without any log entry.
                if (String.IsNullOrEmpty(sSubscriptionID)) return; 
                if (String.IsNullOrEmpty(sResourceGroup)) return;
                if (String.IsNullOrEmpty(sAIInstanceName)) return;
                if (String.IsNullOrEmpty(sUsername)) return; 
                if (String.IsNullOrEmpty(sPassword)) return; 
                if (String.IsNullOrEmpty(ConnectionString)) return; 
                if (oQueries.Count == 0) return; 

                // Queries run in list order. An exception in one skips the rest, because control
                // jumps to the outer catch.
                foreach (var Q in oQueries) ImportAIData(sSubscriptionID, sResourceGroup, sAIInstanceName, Q.QueryText, Q.TableName, sUsername, sPassword, ConnectionString);

                _logger.Info("DONE");
            }
            catch (Exception ex)
            {
                // Catch-all, so the job never throws to its host; only the message and exception
                // are logged.
                _logger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Imports one query's result into one table; the schema is ensured before any row is
        /// written, so every column named in the MERGE exists.
        /// </summary>
        private void ImportAIData(string sSubscriptionID, string sResourceGroup, string sAIInstanceName, string sQuery, string sTableName, string sUsername, string sPassword, string sConnectionString)
        {
            _logger.Info("Importing AI data from query: " + sQuery + " to table: " + sTableName);

            // The base URL can be overridden; its trailing slash is trimmed so the path joins with
            // a single slash, and the query text is URL-encoded into the query string.
            string sURL = (_appSettingsManager.GetAppSetting("AzureManagementBaseUrl") ?? "https://management.azure.com").TrimEnd('/') + "/subscriptions/" + sSubscriptionID + 
                          "/resourcegroups/" + sResourceGroup +
                          "/providers/microsoft.insights/components/" + sAIInstanceName +
                          "/api/query?api-version=2014-12-01-preview&query=" + HttpUtility.UrlEncode(sQuery);
 
            _logger.Info("Authenticating");
            // A new context is built for every query, replacing the shared static one.
            authContext = new AuthenticationContext(authority);

            _logger.Info("Getting AI REST data");
            // A failed request returns an empty body, which leaves aiRes null and gives a row
            // count of zero below.
            AIResultObject aiRes = JsonConvert.DeserializeObject<AIResultObject>(GetAIRESTData(sURL, sUsername, sPassword));

            // Counts only the first table; e.g. three row arrays give 3.
            int iRowCount = aiRes?.Tables[0]?.Rows?.Count() ?? 0;

            _logger.Info($"Got {iRowCount} rows");

            // No rows. No need to connect to the destination database
            if (iRowCount == 0) return; 

            _logger.Info("Connecting to destination database");

            // One connection serves the schema work and every row of this query, and is disposed
            // when the loop ends.
            using (SqlConnection sqlConnection = new SqlConnection(sConnectionString))
            {
                sqlConnection.Open();

                _logger.Info("Ensuring database schema on table " + sTableName);
                EnsureDBSchema(aiRes.Tables[0].Columns, sTableName, sqlConnection);

                _logger.Info("Adding missing rows to DB");

                for (int iRow = 0; iRow < aiRes.Tables[0].Rows.Count(); iRow++)
                {
                    // Keyed by column name; duplicate column names would make Add throw, ending
                    // this import.
                    var d = new Dictionary<string, object>();
                    for (int iCol = 0; iCol < aiRes.Tables[0].Columns.Count(); iCol++)
                    {
                        Column oCol = aiRes.Tables[0].Columns[iCol];
                        object[] oRow = aiRes.Tables[0].Rows[iRow];

                        var key = oCol.ColumnName;
                       
                        // Object array always have the data types V3 conversion, so we need to convert it back properly
                        // MERGE don't support single quoted datetime, so we must stick with the actual object types
                        var value = oCol.DataType.ToLower() == "datetime" ? oRow[iCol] : oRow[iCol]?.ToString();
                        // Non-datetime values become strings, e.g. a number 42 becomes "42" for an
                        // NVARCHAR column; null stays null and becomes DBNull in AddRowToDB.
                        d.Add(key, value);
                    }

                    // One MERGE per row, each with its own command.
                    AddRowToDB(d, sTableName, sqlConnection);
                }
                _logger.Info("All rows added to DB");
            }
        }

        /// <summary>
        /// Splits the name into up to three parts with PARSENAME and brackets each part with
        /// QUOTENAME. "dbo.Events" gives "[dbo].[Events]", and "db..T" gives "[db]..[T]" through
        /// the CASE branch. For a four-part name, the first part is dropped. An empty or unparsable
        /// name yields NULL, which reaches the ArgumentException.
        /// </summary>
        private string GetQuotedTableName(string sTableName, SqlConnection oConn)
        {
            const string sqlQuoteTableName = @"SELECT ISNULL(QUOTENAME(PARSENAME(@table, 3)) + N'.', N'')
                                                    + ISNULL(QUOTENAME(PARSENAME(@table, 2)) + N'.', CASE WHEN PARSENAME(@table, 3) IS NULL THEN N'' ELSE N'.' END)
                                                    + QUOTENAME(PARSENAME(@table, 1))";

            using (SqlCommand sqlCommand = new SqlCommand(sqlQuoteTableName, oConn))
            {
                // A null name is sent as "", so it fails through the ArgumentException path rather
                // than as an unsupplied parameter.
                sqlCommand.Parameters.AddWithValue("table", sTableName ?? "");
                var quotedName = sqlCommand.ExecuteScalar() as string;
                if (String.IsNullOrEmpty(quotedName)) throw new ArgumentException("Invalid table name: " + sTableName);
                return quotedName;
            }
        }

        private void EnsureDBSchema(Column[] columns, string sTableName, SqlConnection oConn)
        {
            // Table names can't be parameters, so the quoted form is spliced into the SQL text,
            // while the raw name still goes as @table to OBJECT_ID and COL_LENGTH.
            string sQuotedTableName = GetQuotedTableName(sTableName, oConn);

            // Ensure the table exists
            var sqlEnsureTableSchema = $@"IF OBJECT_ID(@table, N'U') IS NULL
                                  BEGIN 
                                    CREATE TABLE {sQuotedTableName} ([itemId] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY, [timestamp] DATETIME)
                                  END";

            // This one command is reused for every column, with its parameters cleared before each
            // reuse.
            SqlCommand sqlCommand = new SqlCommand("", oConn) { CommandText = sqlEnsureTableSchema };
            sqlCommand.Parameters.AddWithValue("table", sTableName);
            sqlCommand.ExecuteNonQuery();

            // Add all needed columns
            foreach (var oCol in columns)
            {
                _logger.Info("Ensuring field exists: " + oCol.ColumnName);

                // Only "datetime", in any letter case, maps to DATETIME. Existing columns such as
                // itemId and timestamp are skipped by the COL_LENGTH check and keep their type.
                string columnDataType = oCol.DataType.ToLower() == "datetime" ? "DATETIME" : "NVARCHAR(MAX)";

                // COL_LENGTH is NULL only for a missing column. The ALTER is built as dynamic SQL:
                // single quotes in the quoted table name are doubled because it sits inside an N''
                // literal, and the column name is bracketed server-side by QUOTENAME.
                var sqlEnsureColumnExists =  $@"IF COL_LENGTH(@table, @column) IS NULL
                                       BEGIN
                                         DECLARE @sql NVARCHAR(MAX) = N'ALTER TABLE " + sQuotedTableName.Replace("'", "''") + " ADD ' + QUOTENAME(@column) + N' " + columnDataType + @"';
                                         EXEC (@sql)
                                       END";

                sqlCommand.CommandText = sqlEnsureColumnExists;
                sqlCommand.Parameters.Clear();
                sqlCommand.Parameters.AddWithValue("table", sTableName);
                sqlCommand.Parameters.AddWithValue("column", oCol.ColumnName);

                sqlCommand.ExecuteNonQuery();
            }

        }
        
        private void AddRowToDB(IDictionary<string, object> dRow, string sTableName, SqlConnection oConn)
        {
            string sQuotedTableName = GetQuotedTableName(sTableName, oConn);
            var keys = dRow.Keys.ToList();

            // For keys itemId and name, this builds USING (SELECT @p0 AS [itemId], @p1 AS [name])
            // S, then INSERT ([itemId],[name]) VALUES (S.[itemId],S.[name]). Any ] in a name is
            // doubled. A row whose itemId already exists is left unchanged.
            var sqlInsertOrUpdateTable = $@"MERGE {sQuotedTableName} T
                             USING (SELECT {string.Join(",", keys.Select((k, i) => "@p" + i + " AS [" + k.Replace("]", "]]") + "]"))}) S
                             ON (T.itemId = S.itemId)
                             WHEN NOT MATCHED BY TARGET THEN
                                 INSERT ({string.Join(",", dRow.Keys.Select(k => "[" + k.Replace("]", "]]") + "]"))})
                                 VALUES ({string.Join(",", dRow.Keys.Select(k => "S.[" + k.Replace("]", "]]") + "]"))});";

            using (SqlCommand sqlCommand = new SqlCommand(sqlInsertOrUpdateTable, oConn))
            {
                for (int i = 0; i < keys.Count; i++)
                {
                    // @pN must follow the order of keys. Null becomes DBNull.Value, because
                    // ADO.NET treats a parameter with a null Value as not supplied.
                    sqlCommand.Parameters.AddWithValue("p" + i, dRow[keys[i]] ?? DBNull.Value);
                }

                sqlCommand.ExecuteNonQuery();
            }

        }

        /// <summary>
        /// ImportAIData calls GetAIRESTData with the default, GET.
        /// </summary>
        private enum httpMethod
        {
            GET,
            PUT,
            POST,
            DELETE,
        }

        /// <summary>
        /// Fetches a fresh token on every call and blocks on each task's Result. It returns the
        /// body on success, and an empty string after logging on any other status.
        /// </summary>
        private string GetAIRESTData(string url, string sUserId, string sPassword, httpMethod method = httpMethod.GET, HttpContent content = null)
        {
            var resStr = "";
            
            using (HttpClient client = new HttpClient())
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", GetAccessToken(sUserId, sPassword));

                HttpResponseMessage response;
                switch (method)
                {
                    case httpMethod.PUT:
                        response = client.PutAsync(url, content).Result;
                        break;
                    case httpMethod.POST:
                        response = client.PostAsync(url, content).Result;
                        break;
                    case httpMethod.DELETE:
                        response = client.DeleteAsync(url).Result;
                        break;
                    default:
                        response = client.GetAsync(url).Result;
                        break;
                }

                if (response.IsSuccessStatusCode)
                {
                    resStr = response.Content.ReadAsStringAsync().Result;
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    _logger.Error("Access denied! Check parameters, try again");
                    _logger.Error(response.Content.ReadAsStringAsync().Result);

                    // After a 401, clears the shared context's token cache before returning an
                    // empty body.
                    authContext.TokenCache.Clear();
                    
                }
                else
                {
                    _logger.Error(string.Format("Error getting REST data: {0}", response.StatusCode));
                    _logger.Error(response.Content.ReadAsStringAsync().Result);
                }
            }

            return resStr;
        }

        /// <summary>
        /// Posts an OAuth2 resource-owner password grant as form data and returns the access_token
        /// field of the JSON reply.
        /// </summary>
        private string GetAccessToken(string UserId, string Password)
        {
            List<KeyValuePair<string, string>> vals = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("resource", resourceId),
                new KeyValuePair<string, string>("grant_type", "password"),
                new KeyValuePair<string, string>("username", UserId),
                new KeyValuePair<string, string>("password", Password),
                new KeyValuePair<string, string>("client_id", clientId)       
            };

            using (HttpClient client = new HttpClient())
            {
                // Base URL lookup order: ApplicationInsightsAzureAdBaseUrl, then AzureAdBaseUrl,
                // then the public default.
                string aadBaseUrl = _appSettingsManager.GetAppSetting("ApplicationInsightsAzureAdBaseUrl") ?? _appSettingsManager.GetAppSetting("AzureAdBaseUrl") ?? "https://login.microsoftonline.com";
                // {1} takes the trimmed base and {0} the tenant, giving
                // <base>/common/oauth2/token?api-version=1.0.
                string address = string.Format("{1}/{0}/oauth2/token?api-version=1.0", tenant, aadBaseUrl.TrimEnd('/'));
                client.BaseAddress = new Uri(address);

                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                FormUrlEncodedContent content = new FormUrlEncodedContent(vals);
                // The relative "token" resolves against BaseAddress by replacing its last segment,
                // so the request goes to <base>/common/oauth2/token without the query string.
                var result = client.PostAsync("token", content).Result;
                string resultContent = result.Content.ReadAsStringAsync().Result;

                dynamic obj = JToken.Parse(resultContent);
                return obj.access_token;
            }
        }

    }
}
