/*
 * Defines four verbs in the time group plus two date helpers. Three of the verbs read a username,
 * password and domain from SecureLocalStore, prompting for any that are missing (or for all of
 * them with -f), then fetch favorites through DeltekHelper. One stops there, one pushes missing
 * favorites to Timular as activities, and one adds them as Exchange calendar categories. They
 * share one set of store keys, so values entered through any of them are reused by the others. The
 * track verb instead reads calendar appointments over Exchange Web Services for a chosen window
 * and prints hours per category for each day.
 */
using CommandLine;
using Independentsoft.Exchange;
using Newtonsoft.Json;
using OpenQA.Selenium;
using OpenQA.Selenium.Remote;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace roustabout.Groups
{
    [VerbGroup("time")]
    [Verb("deltek-login", HelpText = "Deltek login ")]
    public class DeltekLoginTime : Command
    {
        [Option('f', Default = false, HelpText = "Force Login")]
        public bool Force { get; set; }

        public override async Task<int> Run()
        {

            // A missing key comes back as the empty string, which the checks below treat the same
            // as a value never stored.
            var username = SecureLocalStore.GetValueOrDefault("cptime_user", "");
            var password = SecureLocalStore.GetValueOrDefault("cptime_pass", "");
            var domain = SecureLocalStore.GetValueOrDefault("cptime_domain", "");

            SuperConsole.Log("Please login with your Time and Expense credentails");
            // Each value is prompted for only when it is empty or -f is given, and the answer is
            // stored at once, so a later failure still leaves it saved.
            if (string.IsNullOrEmpty(username) || Force)
            {
                username = SuperConsole.Prompt("User: ");
                SecureLocalStore.StoreValue("cptime_user", username);
            }
            if (string.IsNullOrEmpty(password) || Force)
            {
                password = SuperConsole.SecurePrompt("Pass: ");
                SecureLocalStore.StoreValue("cptime_pass", password);
            }
            if (string.IsNullOrEmpty(domain) || Force)
            {
                domain = SuperConsole.Prompt("Domain: ");
                SecureLocalStore.StoreValue("cptime_domain", domain);
            }
            // Any exception thrown while fetching favorites, a failed login included, ends as exit
            // code 1 with nothing logged.
            try
            {
                var d = new DeltekHelper(true);
                d.GetFavories();
            }
            catch
            {
                return 1;
            }
            return 0;
        }
    }

    [VerbGroup("time")]
    [Verb("update-timular", HelpText = "Add Favorites to timular")]
    public class DeltekToTimular : Command
    {
        [Option('f', Default = false, HelpText = "Force Login")]
        public bool Force { get; set; }

        public override async Task<int> Run()
        {
            var username = SecureLocalStore.GetValueOrDefault("cptime_user", "");
            var password = SecureLocalStore.GetValueOrDefault("cptime_pass", "");
            var domain = SecureLocalStore.GetValueOrDefault("cptime_domain", "");
            // The Timular key has its own store key and is read and prompted for the same way as
            // the credentials.
            var timularkey = SecureLocalStore.GetValueOrDefault("timualr_key", "");

            SuperConsole.Log("Please login with your Time and Expense credentails");
            if (string.IsNullOrEmpty(username) || Force)
            {
                username = SuperConsole.Prompt("User: ");
                SecureLocalStore.StoreValue("cptime_user", username);
            }
            if (string.IsNullOrEmpty(password) || Force)
            {
                password = SuperConsole.SecurePrompt("Pass: ");
                SecureLocalStore.StoreValue("cptime_pass", password);
            }
            if (string.IsNullOrEmpty(domain) || Force)
            {
                domain = SuperConsole.Prompt("Domain: ");
                SecureLocalStore.StoreValue("cptime_domain", domain);
            }
            if (string.IsNullOrEmpty(timularkey) || Force)
            {
                timularkey = SuperConsole.Prompt("Timular key: ");
                SecureLocalStore.StoreValue("timualr_key", timularkey);
            }
            try
            {
                var d = new DeltekHelper(true);
                var favs = d.GetFavories();
                var timular = new Timular(timularkey);
                var activities = await timular.GetActivities();
                // Only favorites whose prefixed name is not already an activity are added; with
                // favorites A and B and only A's prefixed name present, just B is added.
                foreach (var fav in favs.Where(f => !activities.Contains("Deltek: " + f)))
                {
                    SuperConsole.Log("Adding Favorite: " + fav);
                    await timular.AddActivity("Deltek: " + fav);
                }
                SuperConsole.Log("Saving Cagtegories");
            }
            catch (Exception)
            {
                return 1;
            }
            return 0;
        }
    }

    [VerbGroup("time")]
    [Verb("update-outlook", HelpText = "Add Favorites to outlook categories")]
    public class DeltekToOutlookTime : Command
    {
        [Option('f', Default = false, HelpText = "Force Login")]
        public bool Force { get; set; }

        public override async Task<int> Run()
        {
            var username = SecureLocalStore.GetValueOrDefault("cptime_user", "");
            var password = SecureLocalStore.GetValueOrDefault("cptime_pass", "");
            var domain = SecureLocalStore.GetValueOrDefault("cptime_domain", "");

            SuperConsole.Log("Please login with your Time and Expense credentails");
            if (string.IsNullOrEmpty(username) || Force)
            {
                username = SuperConsole.Prompt("User: ");
                SecureLocalStore.StoreValue("cptime_user", username);
            }
            if (string.IsNullOrEmpty(password) || Force)
            {
                password = SuperConsole.SecurePrompt("Pass: ");
                SecureLocalStore.StoreValue("cptime_pass", password);
            }
            if (string.IsNullOrEmpty(domain) || Force)
            {
                domain = SuperConsole.Prompt("Domain: ");
                SecureLocalStore.StoreValue("cptime_domain", domain);
            }
            try
            {
                var d = new DeltekHelper(true);
                var favs = d.GetFavories();

                var uri = new Uri("https://mail.corp.example/");
                // Exchange is reached with the running process's default credentials, not with the
                // username and password gathered above.
                NetworkCredential credentials = CredentialCache.DefaultCredentials.GetCredential(uri, "Basic");

                Service service = new Service("https://mail.corp.example/ews/Exchange.asmx", credentials);

                // The whole category list is read, extended in memory and written back in a single
                // update call, so nothing is saved if an exception occurs first.
                var cats = service.GetCategoryList();
                foreach (var fav in favs)
                {
                    // An exact match on the prefixed name leaves an existing category alone
                    // instead of adding it twice.
                    if (!cats.Categories.Any(c => c.Name == "Deltek: " + fav))
                    {
                        SuperConsole.Log("Adding Favorite: " + fav);
                        // Every new category gets the same fixed color value.
                        cats.Categories.Add(new Category("Deltek: " + fav, (CategoryColor)15));
                    }
                }
                service.UpdateCategoryList(cats);
                SuperConsole.Log("Saving Cagtegories");
            }
            catch
            {
                return 1;
            }
            return 0;
        }
    }

    public static class DateTimeExtensions
    {
        /// <summary>
        /// Steps back to the most recent startOfWeek on or before dt and drops the time; adding 7
        /// keeps the modulo non-negative. Example: a Wednesday with Sunday gives (7+3)%7 = 3 days
        /// back, and a Sunday with Monday gives (7-1)%7 = 6.
        /// </summary>
        public static DateTime StartOfWeek(this DateTime dt, DayOfWeek startOfWeek)
        {
            int diff = (7 + (dt.DayOfWeek - startOfWeek)) % 7;
            return dt.AddDays(-1 * diff).Date;
        }

        /// <summary>
        /// Splits each month of dt into two halves: days 1 to 15, and day 16 to the month's last
        /// day, each ending at 23:59:59. Example: day 20 of a 28-day month gives the 16th at
        /// 00:00:00 to the 28th at 23:59:59; day 15 gives the 1st to the 15th.
        /// </summary>
        public static Tuple<DateTime, DateTime> PayPeriod(this DateTime dt)
        {
            if (dt.Day > 15)
            {
                DateTime FP = new DateTime(dt.Year, dt.Month, 16, 0, 0, 0);
                DateTime LP = new DateTime(dt.Year, dt.Month, DateTime.DaysInMonth(dt.Year, dt.Month), 23, 59, 59);

                return new Tuple<DateTime, DateTime>(FP, LP);
            }
            else
            {
                DateTime FP = new DateTime(dt.Year, dt.Month, 1, 0, 0, 0);
                DateTime LP = new DateTime(dt.Year, dt.Month, 15, 23, 59, 59);
                return new Tuple<DateTime, DateTime>(FP, LP);
            }
        }

    }

    /// <summary>
    /// Each option sets one calendar window, and later checks in Run replace earlier ones: -p
    /// overrides -w, which overrides -s/-e, which overrides -o.
    /// </summary>
    [VerbGroup("time")]
    [Verb("track", HelpText = "Track to spreadsheet in ")]
    public class TrackTime : Command
    {
        [Option('s', Default = "today", Required = false, HelpText = "Start Date")]
        public string StartDate { get; set; }
        [Option('e', Default = "today", Required = false, HelpText = "End Date")]
        public string EndDate { get; set; }
        [Option('w', Default = false, Required = false, HelpText = "Weeks")]
        public bool Weeks { get; set; }
        [Option('o', Default = 0, Required = false, HelpText = "Date Offset (all values are days back in time and weeks if -w enabled)")]
        public int Offset { get; set; }
        [Option('p', Default = false, Required = false, HelpText = "Use Pay Period")]
        public bool PayPeriod { get; set; }

        [Option('f', Default = false, HelpText = "Force Login")]
        public bool Force { get; set; }
        public RemoteWebDriver Browser { get; private set; }

        public RemoteLogs Logs { get; private set; }

        public override async Task<int> Run()
        {
            var uri = new Uri("https://mail.corp.example/");
            NetworkCredential credentials = CredentialCache.DefaultCredentials.GetCredential(uri, "Basic");

            Service service = new Service("https://mail.corp.example/ews/Exchange.asmx", credentials);

            // Offset counts days back, so it is negated before being added to today. Example: -o 2
            // gives a window from midnight two days ago to midnight one day ago.
            Offset = Offset * -1;
            CalendarView view = new CalendarView(DateTime.Today.AddDays(Offset), DateTime.Today.AddDays(Offset+1));
            // A given -s/-e covers the start day through the end day; "today" means today.
            if (StartDate != "today" || EndDate != "today")
                view = new CalendarView(Day(StartDate), Day(EndDate).AddDays(1));
            if(Weeks)
            {
                var allWeeks = DateTime.Today.StartOfWeek(DayOfWeek.Sunday);
                // With -w, the offset counts whole weeks back from this week's Sunday. Example: -w
                // -o 1 gives last Sunday at midnight through this Sunday at midnight.
                view = new CalendarView(allWeeks.AddDays(Offset * 7), allWeeks.AddDays((Offset * 7) + 7));
            }

            if(PayPeriod)
            {
                // The pay period is always taken from today, so -o has no effect together with -p.
                var pp = DateTime.Today.PayPeriod();
                view = new CalendarView(pp.Item1, pp.Item2);
            }

            FindItemResponse response = service.FindItem(StandardFolder.Calendar, view);
            SuperConsole.Clear("");
            // Only appointments are kept, grouped by the date they start on, so an appointment
            // spanning midnight counts entirely toward its start day.
            var days = response.Items.Where(i => i is Appointment).Cast<Appointment>().GroupBy(i => i.StartTime.Date);
            foreach (var day in days.ToList())
            {
                var catcount = new Dictionary<string, double>();
                foreach (var item in day.ToList())
                {
                    if (!item.IsCancelled)
                    {
                        // The full length of each appointment is added to every one of its
                        // categories, so a 90-minute meeting with two categories adds 90 to both.
                        double minutes = item.EndTime.Subtract(item.StartTime).TotalMinutes;
                        foreach (var cat in item.Categories)
                        {
                            // Holiday entries are skipped so that they never appear in the totals.
                            if (cat == "Holiday")
                                continue;

                            if (catcount.ContainsKey(cat))
                            {
                                catcount[cat] = catcount[cat] + minutes;
                            }
                            else
                            {
                                catcount[cat] = minutes;
                            }
                        }

                    }
                }
                SuperConsole.Log("----------------------------------------------------------------");
                SuperConsole.Log("Day: " + day.Key.Date.ToShortDateString());
                foreach (var kv in catcount)
                {
                    // Minutes are printed as hours, so 90 minutes prints as 1.5. Appointments
                    // without categories add nothing, so a day with only those prints just its
                    // header.
                    SuperConsole.Log(string.Format("{0} = {1}", kv.Key, kv.Value / 60.0));
                }
            }
            return 0;
        }

        /// <summary>
        /// DateTime.Parse follows the current culture and throws on text it cannot read; any time
        /// part of the parsed value is dropped.
        /// </summary>
        private static DateTime Day(string date) => date == "today" ? DateTime.Today : DateTime.Parse(date).Date;
    }
}
