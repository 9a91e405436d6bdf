/*
 * Extension methods over a Selenium WebDriver that open pages, find and click elements by CSS
 * selector, id or visible text, run JavaScript in the page, and poll until a condition holds.
 * Every polling wait goes through RepeatUntil, which calls an action and then tests a predicate
 * every 100 ms until a deadline, and throws TimeoutException if the predicate never returned true.
 * Many helpers return the driver so calls can be chained. Check508 throws on the first
 * page-structure rule the current page breaks.
 */
using OpenQA.Selenium;
using System;
using System.Linq;
using System.Threading;

namespace roustabout {
    public static class BrowserHelper {
        /// <summary>
        /// Lookup failures are swallowed, so a missing element leaves ele null and polling
        /// continues; with the default of 15 the id is searched for up to 15 seconds before
        /// TimeoutException.
        /// </summary>
        public static void WaitForId(this IWebDriver driver, string id, int timeout = 15) {
            IWebElement ele = null;
            RepeatUntil(() => { 
                try {
                    ele = driver.FindElement(By.Id(id)); 
                } catch {
                }
            }, () => ele != null, $"Id not found in {timeout} seconds", timeout);
        }
        public static void Open(this IWebDriver driver, string url) {
            driver.Navigate().GoToUrl(url);
        }
        public static IWebDriver Click(this IWebDriver driver, string selector) {
            driver.FindElement(By.CssSelector(selector)).Click();
            driver.Wait(50);
            return driver;
        }
        public static IWebDriver JSClick(this IWebDriver driver, string selector) {
            // The selector is pasted inside single quotes into a call to the page's $ function,
            // then focus and click run on the result in the browser rather than through Selenium.
            driver.Script("$('" + selector + "').focus().click()");
            return driver;
        }
        public static IWebDriver ClickText(this IWebDriver driver, string text) {
            // The XPath matches any element whose own text contains the given text; only the first
            // displayed and enabled match is used, otherwise NoSuchElementException is thrown.
            var ele = driver.FindElements(By.XPath($"//*[contains(text(),'{text}')]")).FirstOrDefault(e => e.Displayed && e.Enabled)
                ?? throw new NoSuchElementException($"No visible, enabled element contains '{text}'");
            // Scrolls so the element's top edge is at the viewport top before clicking; an element
            // at Y 1200 gives window.scroll(0, 1200).
            var position = ele.Location.Y;
            ((IJavaScriptExecutor)driver).ExecuteScript("window.scroll(0, " + position + ")");
            ele.Click();
            return driver;
        }
        public static IWebElement FindText(this IWebDriver driver, string text) {
            try {
                // Returns the first match in document order, visible or not, and null when nothing
                // matches or the lookup throws.
                return driver.FindElement(By.XPath($"//*[contains(text(),'{text}')]"));
            } catch {
                return null;
            }
        }
        public static object Script(this IWebDriver driver, string script) {
            // Escaped quotes become plain ones, so a script written as alert(\"hi\") runs as
            // alert("hi").
            script = script.Replace("\\\"", "\"");
            return ((IJavaScriptExecutor)driver).ExecuteScript(script);
        }
        public static object GetJavascriptValue(this IWebDriver driver, string variableName) {
            // Reads window.<name>; an undefined global comes back as null, which is what the
            // global-variable waits poll on.
            return ((IJavaScriptExecutor)driver).ExecuteScript("return window." + variableName + ";");
        }
        /// <summary>
        /// The deadline is fixed once at the start. Exceptions from until count as not done, but
        /// exceptions from repeat propagate at once. A timeout of zero or less skips the loop and
        /// throws immediately; a 15 second timeout allows at most about 150 passes, fewer when
        /// repeat is slow.
        /// </summary>
        public static void RepeatUntil(Action repeat, Func<bool> until, string errorMessage, int timeout = 15) {
            var time = DateTime.Now + TimeSpan.FromSeconds(timeout);
            bool complete = false;
            while (DateTime.Now < time) {
                repeat();
                try {
                    if (until()) {
                        complete = true;
                        break;
                    }
                } catch (Exception) {
                }
                Thread.Sleep(100);
            }
            if (!complete) {
                throw new TimeoutException(errorMessage);
            }
        }
        public static IWebDriver WaitForPolymer(this IWebDriver driver) {
            object isLoaded = null;
            // Waits up to a fixed 15 seconds for window.WebComponents to be non-null.
            RepeatUntil(() => isLoaded = driver.GetJavascriptValue("WebComponents"), () => isLoaded != null, "Polymer did not load in 15 seconds", 15);
            return driver;
        }
        public static IWebDriver WaitForJSVal(this IWebDriver driver, string script, object val) {
            object isLoaded = null;
            // Compares string forms of both values, so a JS true formats as "True" and matches a
            // bool true passed as val, but not the string "true".
            RepeatUntil(() => isLoaded = ((IJavaScriptExecutor)driver).ExecuteScript(@"return " + script + ";"), () => $"{isLoaded}" == $"{val}"
            , $"{script} did not load in 15 seconds", 15);
            return driver;
        }
        public static IWebDriver WaitForGlobalVar(this IWebDriver driver, string globalvar, int sec = 60) {
            object isLoaded = null;
            // Same polling as WaitForPolymer but on any global, with a caller-chosen timeout that
            // defaults to 60 seconds.
            RepeatUntil(() => isLoaded = driver.GetJavascriptValue(globalvar), () => isLoaded != null, globalvar + $" did not load in {sec} seconds", sec);
            return driver;
        }
        public static IWebDriver Wait(this IWebDriver driver, int ms = 2000) {
            // Blocks the calling thread; the default is 2000 ms.
            Thread.Sleep(ms);
            return driver;
        }
        public static IWebElement Wait(this IWebElement ele, int ms = 2000) {
            Thread.Sleep(ms);
            return ele;
        }
        public static IWebElement Find(this IWebDriver driver, string selector) {
            // A 50 ms pause precedes the lookup; Find throws when nothing matches, while FindAll
            // returns an empty array.
            driver.Wait(50);
            return driver.FindElement(By.CssSelector(selector));
        }
        public static IWebElement[] FindAll(this IWebDriver driver, string selector) {
            driver.Wait(50);
            return driver.FindElements(By.CssSelector(selector)).ToArray();
        }
        public static void Check508(this IWebDriver driver) {
            driver.Wait(50);
            // Every img must have a non-empty alt attribute.
            var images = driver.FindElements(By.TagName("img"));
            foreach (var img in images) {
                if (string.IsNullOrEmpty(img.GetAttribute("alt"))) {
                    throw new Exception("508 Compliance: <img /> missing alt attribute");
                }
            }
            var tables = driver.FindElements(By.TagName("table"));
            foreach (var table in tables) {
                // A table passes if its class contains jsgrid-table in any letter case, or if it
                // has at least one th anywhere inside it.
                if (!table.GetAttribute("class").ToLower().Contains("jsgrid-table") && !table.FindElements(By.TagName("th")).Any()) {
                    throw new Exception("508 Compliance: <table /> missing th (header) elements");
                }
            }
            if (string.IsNullOrEmpty(driver.Title)) {
                throw new Exception("508 Compliance: No page title in <head/>");
            }
            var links = driver.FindElements(By.TagName("a"));
            foreach (var link in links) {
                try {
                    if (link.Enabled && link.Displayed) {
                        if (string.IsNullOrEmpty(link.Text)) {
                        }
                    }
                } catch (StaleElementReferenceException) {

                }
            }
            var headers = driver.FindElements(By.TagName("h1"));
            // The page needs at least one h1 element.
            if (!headers.Any()) {
                throw new Exception("508 Compliance: missing <h1/>");
            }
        }
    }
}
