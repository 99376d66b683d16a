/*
 * Builds SharePoint search query text for birthdays in a window starting today and turns the
 * returned rows into BirthdayPerson objects. The constructor clamps the day count, applies
 * defaults for the source and date property, and fixes the start and end month and day. The
 * queries compare the date property against those values placed in the year 2000, so only month
 * and day vary. When the window crosses the year end, reading Query1 returns the part up to the
 * year end and stores Query2 for the part from January onward.
 */
using Birthday.BLL.Models;
using Microsoft.SharePoint.Client.Search.Query;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Briretro.BLL.Managers;

namespace Birthday.BLL.Manager
{
    public class BirthdayManager
    {
        private Guid sourceId;
        private string managedProp;
        private int plusDays;
        private string department;
        private string location;
        private readonly ProfilePictureManager _profilePictureManager;
        /// <summary>
        /// Set only by the Query1 getter; stays null before that and when the window does not wrap.
        /// </summary>
        private string _Query2;
        /// <summary>
        /// Month and day of today and of today plus plusDays, taken once in the constructor.
        /// </summary>
        private int startMonth, startDay, endMonth, endDay;

        public BirthdayManager(ProfilePictureManager profilePictureManager, int plusDays, string sourceId, string managedProp, string department,
            string location)
        {
            _profilePictureManager = profilePictureManager;
            DateTime today = DateTime.Now.Date;
            DateTime sameDayNextYear;

            // On 29 February the next year has no such day, so the 28th is used; e.g. from
            // 2024-02-29 the gap to 2025-02-28 is 365 days.
            if (today.Month == 2 && today.Day == 29)
                sameDayNextYear = new DateTime(DateTime.Now.Year + 1, DateTime.Now.Month, 28);
            else
                sameDayNextYear = new DateTime(DateTime.Now.Year + 1, DateTime.Now.Month, DateTime.Now.Day);

            int daysUntilNextYear = (sameDayNextYear - today).Days;
            // Keeps the end date before the same month and day next year; e.g. from 2023-03-10 the
            // gap is 366 days, so a plusDays of 400 becomes 365.
            if (plusDays >= daysUntilNextYear)
                plusDays = (daysUntilNextYear - 1);

            bool idParsed = false;
            if (sourceId != null)
                idParsed = Guid.TryParse(sourceId, out this.sourceId);
            // A missing or unparsable source id falls back to this fixed id.
            if (!idParsed)
                this.sourceId = new Guid("b09a7990-05ea-4af9-81ef-edfab16c4e31");

            // The literal "undefined" is treated like an empty value, so the default date property
            // is used.
            if (!string.IsNullOrEmpty(managedProp) && managedProp != "undefined")
                this.managedProp = managedProp;
            else
                this.managedProp = "w365Birthday";

            this.plusDays = plusDays;
            this.department = department;
            this.location = location;
            var start = DateTime.Now;
            startMonth = start.Month;
            startDay = start.Day;

            var end = DateTime.Now.AddDays(plusDays);
            endMonth = end.Month;
            endDay = end.Day;
        }

        /// <summary>
        /// A null result set yields an empty list rather than null.
        /// </summary>
        public IEnumerable<BirthdayPerson> FillFromResults(IEnumerable<IDictionary<string, object>> results)
        {
            List<BirthdayPerson> resultsAsPerson = new List<BirthdayPerson>();
            if (results != null)
                foreach (var row in results)
                {
                    BirthdayPerson personResult = new BirthdayPerson();
                    FillFromRow(personResult, row);
                    resultsAsPerson.Add(personResult);
                }
            return resultsAsPerson;
        }

        /// <summary>
        /// Returns null for a missing key so callers can fall back with ?? instead of handling an
        /// exception.
        /// </summary>
        private object GetDictionaryValue(IDictionary<string, object> resultRow, string key)
        {
            if (!resultRow.ContainsKey(key))
                return null;
            return resultRow[key];
        }

        private void FillFromRow(BirthdayPerson person, IDictionary<string, object> oResultRow)
        {
            person.AccountName = GetDictionaryValue(oResultRow, "AccountName")?.ToString() ?? "";
            person.Name = GetDictionaryValue(oResultRow, "Title")?.ToString() ?? "";

            DateTime d;
            // The date text is tried first with the fixed pattern M/d/yyyy hh:mm:ss tt in the
            // invariant culture, then with the current culture, then with the culture named in the
            // row's Culture value; if all three fail, Date stays null.
            if (DateTime.TryParseExact(GetDictionaryValue(oResultRow, managedProp)?.ToString() ?? "", "M/d/yyyy hh:mm:ss tt", CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                person.Date = d;
            else if (DateTime.TryParse(GetDictionaryValue(oResultRow, managedProp)?.ToString() ?? "", null, DateTimeStyles.RoundtripKind, out d))
                person.Date = d;
            else if (DateTime.TryParse(GetDictionaryValue(oResultRow, managedProp)?.ToString() ?? "", new CultureInfo(oResultRow["Culture"].ToString()), DateTimeStyles.None, out d))
                person.Date = d;

            person.Email = GetDictionaryValue(oResultRow, "WorkEmail")?.ToString() ?? "";
            person.PictureURL = _profilePictureManager
                .GetProxyUrl(GetDictionaryValue(oResultRow, "PictureURL")?.ToString() ?? "");

            string path = GetDictionaryValue(oResultRow, "Path")?.ToString() ?? "";
            // Only the text before the first space is kept, e.g. "a/b c" becomes "a/b"; a path
            // without spaces is used as is.
            person.PublicUrl = path.IndexOf(" ") >= 0 ? path.Substring(0, path.IndexOf(" ")) : path;
        }

        public string Query1
        {
            get
            {
                StringBuilder queryString = new StringBuilder();
                // With zero extra days the query matches the start month and day exactly, e.g.
                // prop="2000-3-10"; months and days are not zero-padded.
                if (plusDays == 0)
                    queryString.Append(string.Format("{0}=\"2000-{1}-{2}\"", managedProp, startMonth, startDay));
                else
                {
                    // An end earlier in the calendar than the start means the window wraps past
                    // the year end; e.g. from 20 December with 20 days the end is 9 January,
                    // giving Query1 prop>="2000-12-20" and Query2 prop<"2000-1-9".
                    if (startMonth > endMonth ||
                        (startMonth == endMonth && startDay > endDay))
                    {
                        queryString.Append(string.Format("{0}>=\"2000-{1}-{2}\"", managedProp, startMonth, startDay));
                        // Query2 carries its own department and location filters because it is
                        // sent as a separate search.
                        _Query2 = string.Format("{0}<\"2000-{1}-{2}\"", managedProp, endMonth, endDay);
                        
                        if (!string.IsNullOrWhiteSpace(department))
                            _Query2 += string.Format(" AND Department=\"{0}\"", department);
                        if (!string.IsNullOrWhiteSpace(location))
                            _Query2 += string.Format(" AND Location:'{0}'", location);

                    }
                    else
                        queryString.Append(string.Format("({0}>=\"2000-{1}-{2}\" AND {0}<\"2000-{3}-{4}\")",
                            managedProp, startMonth, startDay, endMonth, endDay));
                }
                // The filters are appended to every shape of Query1. In the non-wrapping branch
                // the upper bound uses <, so from 10 March with 5 days the range is
                // prop>="2000-3-10" AND prop<"2000-3-15", and the end day is not matched.
                if (!string.IsNullOrWhiteSpace(department))
                    queryString.Append(string.Format(" AND Department=\"{0}\"", department));
                if (!string.IsNullOrWhiteSpace(location))
                    queryString.Append(string.Format(" AND Location:'{0}'", location));

                return queryString.ToString();
            }
        }

        public string Query2
        {
            get { return _Query2; }
        }
        

        /// <summary>
        /// Builds the whole window as one query text: a wrapping window becomes an OR of the two
        /// bounds instead of two separate queries, and the filters are appended in every branch.
        /// </summary>
        public string Query
        {
            get
            {
                StringBuilder queryString = new StringBuilder();
                if (plusDays == 0)
                {
                    queryString.Append(string.Format("{0}=\"2000-{1}-{2}\"", managedProp, startMonth, startDay));

                    if (!string.IsNullOrWhiteSpace(department))
                        queryString.Append(string.Format(" AND Department=\"{0}\"", department));
                    if (!string.IsNullOrWhiteSpace(location))
                        queryString.Append(string.Format(" AND Location:'{0}'", location));
                }
                else if (startMonth > endMonth)
                {
                    queryString.Append(GetOrStatement(department, location, managedProp, startDay, startMonth, endDay, endMonth));
                }
                else if (startMonth == endMonth && startDay > endDay)
                {
                    queryString.Append(GetOrStatement(department, location, managedProp, startDay, startMonth, endDay, endMonth));
                }
                else
                {
                    queryString.Append(GetAndStatement(department, location, managedProp, startDay, startMonth, endDay, endMonth));
                }

                return queryString.ToString();
            }
        }

        /// <summary>
        /// Either bound matches in a wrapped window, e.g. prop&gt;="2000-12-20" OR
        /// prop&lt;"2000-1-9"; the filters apply to the whole parenthesised group.
        /// </summary>
        private string GetOrStatement(string department, string location, string managedProp, int startDay, int startMonth, int endDay, int endMonth)
        {
            string orStatement = string.Format("({0}>=\"2000-{1}-{2}\" OR {0}<\"2000-{3}-{4}\")",
                managedProp, startMonth, startDay, endMonth, endDay);

            if (!string.IsNullOrWhiteSpace(department))
                orStatement += string.Format(" AND Department=\"{0}\"", department);
            if (!string.IsNullOrWhiteSpace(location))
                orStatement += string.Format(" AND Location:'{0}'", location);

            return orStatement;
        }

        private string GetAndStatement(string department, string location, string managedProp, int startDay, int startMonth, int endDay, int endMonth)
        {
            string andStatement = string.Format("({0}>=\"2000-{1}-{2}\" AND {0}<\"2000-{3}-{4}\")",
                managedProp, startMonth, startDay, endMonth, endDay);
            if (!string.IsNullOrWhiteSpace(department))
                andStatement += string.Format(" AND Department=\"{0}\"", department);
            if (!string.IsNullOrWhiteSpace(location))
                andStatement += string.Format(" AND Location:'{0}'", location);

            return andStatement;
        }

        /// <summary>
        /// Fixed list of result properties requested from every search.
        /// </summary>
        public string[] Properties
        {
            get { return new[] { "Title", "Path", "PictureURL", "Url", "WorkEmail", "w365Birthday", "AccountName" }; }
        }

        public Guid SourceId
        {
            get
            {
                return sourceId;
            }
        }

        public string ManagedProperty
        {
            get
            {
                return managedProp;
            }
        }

        public int PlusDays
        {
            get
            {
                return plusDays;
            }
        }
        
    }
}
