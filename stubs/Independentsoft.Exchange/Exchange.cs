// Replacement for the commercial Independentsoft EWS library: the mailbox is a JSON file (path in
// EXCHANGE_MAILBOX, default ~/.roustabout/mailbox.json) of categories and calendar appointments.
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace Independentsoft.Exchange
{
    public enum CategoryColor
    {
    }

    public enum StandardFolder
    {
        Calendar
    }

    public class Category
    {
        public Category(string name, CategoryColor color)
        {
            Name = name;
            Color = color;
        }

        public string Name { get; set; }
        public CategoryColor Color { get; set; }
    }

    public class CategoryList
    {
        public List<Category> Categories { get; set; } = new List<Category>();
    }

    public class Item
    {
    }

    public class Appointment : Item
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsCancelled { get; set; }
        public List<string> Categories { get; set; } = new List<string>();
    }

    public class CalendarView
    {
        public CalendarView(DateTime startDate, DateTime endDate)
        {
            StartDate = startDate;
            EndDate = endDate;
        }

        public DateTime StartDate { get; }
        public DateTime EndDate { get; }
    }

    public class FindItemResponse
    {
        public List<Item> Items { get; } = new List<Item>();
    }

    public class Service
    {
        private class Mailbox
        {
            public List<Category> Categories { get; set; } = new List<Category>();
            public List<Appointment> Appointments { get; set; } = new List<Appointment>();
        }

        private readonly string path;

        /// <summary>
        /// The url and credentials are ignored in this stub, which reads and writes a local JSON
        /// file; the library's Service sends its requests to the Exchange Web Services address
        /// given, signed in with those credentials.
        /// </summary>
        public Service(string url, NetworkCredential credentials)
        {
            path = Environment.GetEnvironmentVariable("EXCHANGE_MAILBOX")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify), ".roustabout", "mailbox.json");
        }

        private Mailbox Load()
        {
            return File.Exists(path) ? JsonConvert.DeserializeObject<Mailbox>(File.ReadAllText(path)) : new Mailbox();
        }

        public CategoryList GetCategoryList()
        {
            return new CategoryList { Categories = Load().Categories };
        }

        public void UpdateCategoryList(CategoryList list)
        {
            var mailbox = Load();
            mailbox.Categories = list.Categories;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, JsonConvert.SerializeObject(mailbox, Formatting.Indented));
        }

        /// <summary>
        /// The appointments that overlap the view, earliest first.
        /// </summary>
        public FindItemResponse FindItem(StandardFolder folder, CalendarView view)
        {
            // The folder is ignored here, while the library searches the folder named.
            var response = new FindItemResponse();
            response.Items.AddRange(Load().Appointments.Where(a => a.StartTime < view.EndDate && a.EndTime > view.StartDate).OrderBy(a => a.StartTime));
            return response;
        }
    }
}
