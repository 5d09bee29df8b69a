/*
 * Starts a page host under mono on its own port, from a fresh temporary copy of the built site,
 * and lets tests read and post its pages. Before the start, the example page, the example farm XML
 * and web.config can each be edited. The constructor copies the files and writes App_Data from the
 * example files through Edit, then waits for the host's first output line; Set builds page edits
 * for it to apply. Get and Post talk to that port, while Part and Form use regular expressions to
 * pull one part's markup, or the browser-style form fields, out of the returned HTML. Dispose
 * stops the process and deletes the folder, so each test wraps a Host in using.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace Tests
{
    /// <summary>
    /// The page host from the README's start, run as its own process from a copy of out/host, with
    /// copies of the example farm and page files and the given appSettings.
    /// </summary>
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// Each test process starts from its own block of 20 ports: process ID 4321 gives 18000 +
        /// 321 * 20 = 24420, and its first host takes 24421 after the increment in the constructor.
        /// </summary>
        private static int nextPort = 18000 + Process.GetCurrentProcess().Id % 1000 * 20;
        private readonly Process process;
        private readonly int port;
        public readonly string Folder;

        public static string Root
        {
            get
            {
                // Walks up from the test binaries' folder until one holds WebParts.slnx; if none
                // does, GetDirectoryName ends at null and Path.Combine throws.
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "WebParts.slnx"))) dir = Path.GetDirectoryName(dir);
                return dir;
            }
        }

        /// <summary>
        /// The started host reads these from its working folder; the constructor writes both before
        /// the process starts.
        /// </summary>
        public string FarmPath { get { return Path.Combine(Folder, "App_Data", "farm.xml"); } }
        public string PagePath { get { return Path.Combine(Folder, "App_Data", "page.xml"); } }

        /// <summary>page and farm change the example files before the start.</summary>
        public Host(Action<XDocument> page = null, Dictionary<string, string> appSettings = null, Action<XDocument> farm = null)
        {
            // A new GUID-named folder per host keeps hosts that run side by side apart.
            Folder = Path.Combine(Path.GetTempPath(), "webparthost-" + Guid.NewGuid().ToString("N"));
            string site = Path.Combine(Root, "out", "host");
            // App_Data from the built site is skipped, because the constructor writes its own farm
            // and page files there below.
            foreach (string file in Directory.GetFiles(site, "*", SearchOption.AllDirectories).Where(f => !f.Contains("App_Data")))
            {
                // The path relative to out/host: site.Length + 1 drops the folder and its
                // separator.
                string target = Path.Combine(Folder, file.Substring(site.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            Directory.CreateDirectory(Path.Combine(Folder, "App_Data"));
            // The copied example files are the base; the optional callbacks change them before
            // they are saved into App_Data.
            Edit(Path.Combine(Folder, "example", "page.xml"), PagePath, page);
            Edit(Path.Combine(Folder, "example", "farm.xml"), FarmPath, farm);
            // web.config is loaded and saved over itself, with one add element per setting
            // appended to its appSettings element; null appSettings leaves the settings as they
            // were.
            Edit(Path.Combine(Folder, "web.config"), Path.Combine(Folder, "web.config"), config =>
            {
                foreach (var setting in appSettings ?? new Dictionary<string, string>())
                    config.Root.Element("appSettings").Add(new XElement("add", new XAttribute("key", setting.Key), new XAttribute("value", setting.Value)));
            });

            // Increment happens before use, so concurrent hosts in one process never get the same
            // port.
            port = Interlocked.Increment(ref nextPort);
            // The working directory is the copy, so relative paths resolve to it; standard output
            // is redirected because the readiness line is read from it.
            process = Process.Start(new ProcessStartInfo("mono", "bin/WebPartHost.exe --port " + port)
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Blocks until the host prints its first line; anything but a line starting with
            // Serving, including end of stream when the process dies, makes the constructor throw.
            string line = process.StandardOutput.ReadLine();
            if (line == null || !line.StartsWith("Serving")) throw new InvalidOperationException("The host did not start: " + line);
        }

        /// <summary>
        /// Loads from one path and saves to another, so a null change just copies the document.
        /// </summary>
        private static void Edit(string from, string to, Action<XDocument> change)
        {
            XDocument document = XDocument.Load(from);
            change?.Invoke(document);
            document.Save(to);
        }

        /// <summary>Sets properties of a part in a page file, as a .webpart file does.</summary>
        public static Action<XDocument> Set(string partId, params string[] namesAndValues)
        {
            // The returned action runs on the page document, and several can be combined with +=
            // so that one host gets edits for many parts.
            return page =>
            {
                XElement part = page.Root.Elements("part").FirstOrDefault(p => (string)p.Attribute("id") == partId);
                if (part == null)
                {
                    // A new part: a copy of the first part of the type that the ID starts with.
                    part = new XElement(page.Root.Elements("part").First(p => partId.StartsWith(Regex.Replace((string)p.Attribute("id"), "[0-9]+$", ""))));
                    part.SetAttributeValue("id", partId);
                    page.Root.Add(part);
                }
                // Names and values alternate; each name's old property elements are removed before
                // one new one is added, so a name given twice keeps the last value.
                for (int i = 0; i < namesAndValues.Length; i += 2)
                {
                    part.Elements("property").Where(p => (string)p.Attribute("name") == namesAndValues[i]).Remove();
                    part.Add(new XElement("property", new XAttribute("name", namesAndValues[i]), namesAndValues[i + 1]));
                }
            };
        }

        /// <summary>path names a web below the root, such as "team/".</summary>
        public string Get(string query, string path = "")
        {
            // The query always follows the path: path team/ and query user=x request
            // /team/?user=x.
            using (WebClient client = new WebClient())
                return client.DownloadString("http://127.0.0.1:" + port + "/" + path + "?" + query);
        }

        /// <summary>The chrome and contents of the part with that ID.</summary>
        public static string Part(string page, string partId)
        {
            // The lazy match runs from the part's opening div to the next part's div or the form
            // end; it yields an empty string when no part has that ID.
            return Regex.Match(page, "<div class=\"WebPart\" id=\"" + partId + "\">.*?(?=<div class=\"WebPart\"|</form>)", RegexOptions.Singleline).Value;
        }

        /// <summary>Posts the page's form back as a browser does, with the given fields changed.</summary>
        public string Post(string page, string query, Dictionary<string, string> changes)
        {
            // Starts from what the page's form would send and then overrides it with changes, also
            // adding keys not in the form, such as __EVENTTARGET or OK.
            Dictionary<string, string> fields = Form(page);
            foreach (var change in changes) fields[change.Key] = change.Value;
            using (WebClient client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                // Keys go unescaped and values are percent-escaped, as in a browser's urlencoded
                // body.
                string body = string.Join("&", fields.Select(f => f.Key + "=" + Uri.EscapeDataString(f.Value)));
                try { return client.UploadString("http://127.0.0.1:" + port + "/default.aspx?" + query, body); }
                catch (WebException e) { throw new Exception(new StreamReader(e.Response.GetResponseStream()).ReadToEnd(), e); }
            }
        }

        /// <summary>The values a browser would send: inputs, checked boxes, selected options, text areas.</summary>
        public static Dictionary<string, string> Form(string page)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            // Unnamed inputs and submit buttons are dropped; radio buttons and checkboxes count
            // only if their tag contains checked, and a checked box without a value sends on.
            foreach (Match input in Regex.Matches(page, "<input[^>]*>"))
            {
                string name = Attribute(input.Value, "name"), type = Attribute(input.Value, "type");
                if (name == null || type == "submit" || ((type == "radio" || type == "checkbox") && !input.Value.Contains("checked"))) continue;
                fields[name] = WebUtility.HtmlDecode(Attribute(input.Value, "value") ?? (type == "checkbox" ? "on" : ""));
            }
            // Per named select, the option marked selected wins, or else the first option does; a
            // select with no options sends nothing.
            foreach (Match select in Regex.Matches(page, "<select[^>]*name=\"([^\"]*)\"[^>]*>(.*?)</select>", RegexOptions.Singleline))
            {
                Match option = Regex.Match(select.Groups[2].Value, "<option selected=\"selected\" value=\"([^\"]*)\"");
                if (!option.Success) option = Regex.Match(select.Groups[2].Value, "<option value=\"([^\"]*)\"");
                if (option.Success) fields[select.Groups[1].Value] = WebUtility.HtmlDecode(option.Groups[1].Value);
            }
            // One line break right after the opening tag is dropped, as a browser does, and the
            // contents are HTML-decoded.
            foreach (Match area in Regex.Matches(page, "<textarea[^>]*name=\"([^\"]*)\"[^>]*>\r?\n?(.*?)</textarea>", RegexOptions.Singleline))
                fields[area.Groups[1].Value] = WebUtility.HtmlDecode(area.Groups[2].Value);
            return fields;
        }

        private static string Attribute(string tag, string name)
        {
            // The leading space keeps name from matching data-name; only double-quoted values are
            // found, and null means absent.
            Match match = Regex.Match(tag, " " + name + "=\"([^\"]*)\"");
            return match.Success ? match.Groups[1].Value : null;
        }

        public void Dispose()
        {
            // Kills a still-running host and waits for it to exit before the copy is deleted.
            if (!process.HasExited) process.Kill();
            process.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }
}
