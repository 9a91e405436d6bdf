/*
 * Signs in to the time-entry site in a Chrome driver, using the URL, user, password and domain
 * held in SecureLocalStore, and returns the text of each favorite on the page that follows. The
 * driver is created and disposed inside a single call, so every call opens a new browser and signs
 * in again.
 */
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using System;
using System.Linq;

namespace roustabout.Groups
{
    /// <summary>
    /// Reads the Time and Expense favorites of the stored login through Chrome.
    /// </summary>
    public class DeltekHelper
    {
        private readonly bool headless;

        public DeltekHelper(bool headless)
        {
            this.headless = headless;
        }

        public string[] GetFavories()
        {
            var options = new ChromeOptions();
            if (headless)
            {
                // Headless runs Chrome without a window; the other switches turn off sandboxing,
                // GPU use, background networking, component updates, sync and first-run setup.
                options.AddArguments("--headless", "--no-sandbox", "--disable-gpu", "--disable-background-networking", "--disable-component-update", "--disable-sync", "--no-first-run");
            }
            using (var driver = new ChromeDriver(options))
            {
                driver.Open(SecureLocalStore.GetValueOrDefault("cptime_url", "https://time.corp.example/DeltekTC/welcome.msv"));
                driver.WaitForId("uid");
                driver.Find("#uid").SendKeys(SecureLocalStore.GetValueOrDefault("cptime_user", ""));
                driver.Find("#passField").SendKeys(SecureLocalStore.GetValueOrDefault("cptime_pass", ""));
                driver.Find("#dom").SendKeys(SecureLocalStore.GetValueOrDefault("cptime_domain", ""));
                driver.Click("#loginButton");
                // The site answers with the favorites, or the login form again with an error.
                BrowserHelper.RepeatUntil(() => { }, () => driver.FindElements(By.CssSelector("#favorites, #loginError")).Any(), "Time and Expense did not answer in 30 seconds", 30);
                // The error element is checked before the favorites are read, so a rejected
                // sign-in throws with the site's own message instead of returning an empty array.
                var error = driver.FindElements(By.Id("loginError"));
                if (error.Any())
                {
                    throw new InvalidOperationException("Time and Expense login failed: " + error[0].Text);
                }
                // Each element with class favorite inside #favorites contributes its visible text,
                // in page order.
                return driver.FindAll("#favorites .favorite").Select(f => f.Text).ToArray();
            }
        }
    }
}
