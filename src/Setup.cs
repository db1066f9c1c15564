/*
 * Downloads a remote update manifest, fetches the files it lists into a "setup" folder beside the
 * executable, and launches the manifest's start file once every listed file is present. Main
 * blocks on DataUpdater.Start, which starts a one-second timer, subscribes the console handler and
 * awaits Check. Check reads the manifest into update_version, which Download then walks. Download
 * and the timer both raise named events into Instance_EventReceived, which keeps the shared files
 * list under a lock and redraws a progress line. The "updater_ready" event starts the setup
 * process and exits.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

class Program
{
    static void Main(string[] args)
    {
        // Blocking on Result keeps Main running until the whole check and download chain finishes,
        // unless the ready handler ends the process first.
        var runner = new NorraRo.DataUpdater();
        _ = runner.Start().Result;
    }
}

namespace NorraRo
{
    public class DataUpdater
    {
        #region Properties
        private string ExecutionPath = "";
        /// <summary>
        /// The constructor interval is replaced in Start, which sets 1000 ms.
        /// </summary>
        private System.Timers.Timer timer = new System.Timers.Timer(10000000);
        /// <summary>
        /// Names of files already handled, shared between timer ticks and download events, so every
        /// access goes through lock(files) in the handler.
        /// </summary>
        private List<string> files = new List<string>();
        private UpdateJson update_version = null;
        /// <summary>
        /// Last spinner glyph drawn; Getprogress advances from it.
        /// </summary>
        private string lastbar = "/";
        #endregion

        public async Task<bool> Start()
        {
            Console.WriteLine("SyveNia Setup");
            Console.WriteLine("Downloading Setup Files, Please Wait");

            ExecutionPath = AppDomain.CurrentDomain.BaseDirectory;

            timer.Enabled = true;
            timer.AutoReset = true;
            timer.Interval = 1000;
            timer.Elapsed += Timer_Elapsed;
            timer.Start();

            EventReceived += Instance_EventReceived;
            await Check();
            return true;
        }

        private void Timer_Elapsed(Object sender, System.Timers.ElapsedEventArgs e)
        {

            // Passes the handler itself as the delegate, so ticks reach only
            // Instance_EventReceived rather than every EventReceived subscriber.
            TriggerEventReceived(Instance_EventReceived, "timer_tick", new { });
        }
        public class HttpHeader
        {
            public string Name { get; set; }
            public string Value { get; set; }
        }

        #region Http Methods
        /// <summary>
        /// Sends a GET with a JSON Accept header plus the caller's headers, blocking on each async
        /// step. The status goes in obj1 and the body string in obj. MessageType is Success only
        /// for a 2xx status. Only thrown exceptions trigger a retry, so a 404 returns at once,
        /// while a network failure gets up to six attempts in total.
        /// </summary>
        public ReturnMessageJ GetJson(string URL, List<HttpHeader> headers, int retry = 0)
        {
            ReturnMessageJ retMsg = new ReturnMessageJ() { MessageType = MessageTypeJ.Error };
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    using (var request = new HttpRequestMessage(new HttpMethod("GET"), URL))
                    {
                        request.Headers.TryAddWithoutValidation("Accept", "application/json");

                        if (headers != null && headers.Any())
                        {
                            foreach (var header in headers)
                            {
                                // Headers with an empty name or a null value are skipped rather
                                // than sent.
                                if (!string.IsNullOrEmpty(header.Name) && header.Value != null)
                                {
                                    request.Headers.TryAddWithoutValidation(header.Name, header.Value);
                                }
                            }
                        }


                        var response = client.SendAsync(request).Result;

                        retMsg.obj1 = new { response.IsSuccessStatusCode, response.StatusCode };
                        retMsg.obj = response.Content.ReadAsStringAsync().Result;
                        retMsg.MessageType = response.IsSuccessStatusCode ? MessageTypeJ.Success : MessageTypeJ.Error;
                    }
                }
            }
            catch (Exception ex)
            {
                retMsg.Message = ex.Message;
                retMsg.MessageType = MessageTypeJ.Error;
                if (retry < 5)
                {
                    retry++;
                    return GetJson(URL, headers, retry);
                }
            }
            return retMsg;
        }
        public async Task<bool> Check()
        {
            try
            {
                // The manifest URL comes from UPDATER_JSON_URL when that variable is set,
                // otherwise from the built-in address.
                ReturnMessageJ response = GetJson(Environment.GetEnvironmentVariable("UPDATER_JSON_URL") ?? "https://cdn.syvenia.example/software/ralvedex-plugin-self/autoupdater.json", null);
                if (response.MessageType == MessageTypeJ.Success)
                {
                    update_version = JsonConvert.DeserializeObject<UpdateJson>((string)response.obj);
                    // Raised before Download so the handler prints "Files - 1 / N" before the
                    // first file starts.
                    TriggerEventReceived(eventReceived, "updater_downloading", new { });

                    return await Download();
                }
            }
            catch (Exception es)
            {
                Console.WriteLine(es.Message);
            }
            return false;
        }

        private async Task<bool> Download()
        {
            try
            {
                if (update_version != null)
                {
                    // Stays false unless the start file is found and the ready event fires, so a
                    // null file list or a missing file returns false.
                    bool UpdatedStarted = false;
                    var uri = update_version.folder;

                    if (update_version.files != null)
                    {
                        var updateFolder = Path.Combine(ExecutionPath, "setup");
                        if (!Directory.Exists(updateFolder))
                        {
                            Directory.CreateDirectory(updateFolder);
                        }

                        using (WebClient myWebClient = new WebClient())
                        {
                            foreach (var file in update_version.files)
                            {
                                // A name that resolves outside the setup folder yields null and is
                                // skipped. No downloaded event is raised for it.
                                var target = GetSetupPath(updateFolder, file);
                                if (target == null)
                                {
                                    continue;
                                }
                                if (File.Exists(target))
                                {
                                    // The local hash is base64 with an "md5=" prefix to match the
                                    // form of the md5 entry in the x-goog-hash header. An empty
                                    // result on either side counts as a mismatch, so the file is
                                    // deleted and fetched again.
                                    var fileMd5 = "md5=" + CalculateMD5(target);
                                    var GoogleMd5 = GetMD5(uri + "/" + file);
                                    if (fileMd5 != GoogleMd5)
                                    {
                                        File.Delete(target);
                                    }
                                }
                                // Covers both a file that was never downloaded and one just
                                // deleted for a hash mismatch.
                                if (!File.Exists(target))
                                {
                                    await myWebClient.DownloadFileTaskAsync(new Uri(uri + "/" + file), target);

                                }
                                // Raised for every resolved file, including one kept because its
                                // hash matched, so the handler's count advances either way.
                                TriggerEventReceived(eventReceived, "updater_file_downloaded", new { file = file });
                            }
                        }
                        // A second pass confirms that each listed file now exists. One
                        // unresolvable or missing name blocks the launch.
                        bool ReadyToSetup = true;
                        foreach (var file in update_version.files)
                        {
                            var target = GetSetupPath(updateFolder, file);
                            if (target == null || !File.Exists(target))
                            {
                                ReadyToSetup = false;
                                break;
                            }
                        }

                        if (ReadyToSetup)
                        {
                            var startPath = GetSetupPath(updateFolder, update_version.startfile);
                            if (!string.IsNullOrEmpty(update_version.startfile) && startPath != null && File.Exists(startPath))
                            {
                                // The handler runs synchronously and calls Environment.Exit after
                                // starting the process, so when the start file exists this call
                                // does not return.
                                TriggerEventReceived(eventReceived, "updater_ready", new { startpath = startPath });
                                UpdatedStarted = true;
                            }
                        }
                    }

                    return UpdatedStarted;
                }
            }
            catch (Exception err)
            {
                Console.WriteLine(err.Message);
            }
            return false;
        }

        #endregion

        #region EventHandling
        private event EventHandler<CustomEventArgs> eventReceived;

        /// <summary>
        /// Custom accessors forward to the private eventReceived field, so Download can raise all
        /// subscribers by passing that field to TriggerEventReceived.
        /// </summary>
        public event EventHandler<CustomEventArgs> EventReceived
        {
            add
            {
                eventReceived += value;
            }
            remove
            {
                eventReceived -= value;
            }
        }

        public class CustomEventArgs : EventArgs
        {
            public CustomEventArgs(string Name, Object obj)
            {
                this.Name = Name;
                this.obj = obj;
            }

            public string Name { get; }
            public Object obj { get; }
        }

        private void TriggerEventReceived(EventHandler<CustomEventArgs> value, string Name, Object obj)
        {
            // The null check covers the case of no subscribers.
            if (value != null)
                value(this, new CustomEventArgs(Name, obj));
        }
        #endregion

        #region Funcs
        /// <summary>
        /// Returns the normalized full path of name under folder, or null when name is empty or
        /// resolves outside the folder. Example: with folder C:\app\setup, "..\x.exe" becomes
        /// C:\app\x.exe, which lacks the prefix "C:\app\setup\" and gives null. "." resolves to the
        /// folder itself without the trailing separator and is rejected too. A rooted name replaces
        /// the folder in Path.Combine and is rejected the same way.
        /// </summary>
        private static string GetSetupPath(string folder, string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            // Trimming and then appending one separator makes the prefix end in exactly one
            // separator, so a sibling such as C:\app\setup2 cannot match C:\app\setup.
            var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(Path.Combine(folder, name));
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full : null;
        }
        private static string CalculateMD5(string filename)
        {
            try
            {
                using (var md5 = MD5.Create())
                {
                    using (var stream = File.OpenRead(filename))
                    {
                        // Base64 rather than hex, matching how the remote md5 value is compared in
                        // Download.
                        return Convert.ToBase64String(md5.ComputeHash(stream));
                    }
                }
            }
            catch (Exception er)
            {
            }
            // Any read or hash failure yields an empty string, which never equals a prefixed
            // remote hash.
            return "";
        }
        /// <summary>
        /// Issues a HEAD request and returns the first x-goog-hash value beginning with "md5=".
        /// GetValues throws when the header is absent, which lands in the catch. Up to six attempts
        /// in total are made before returning an empty string.
        /// </summary>
        public static string GetMD5(string URL, int retry = 0)
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    using (var request = new HttpRequestMessage(new HttpMethod("HEAD"), URL))
                    {
                        // Asks intermediaries not to serve a cached response, so the hash reflects
                        // the current object.
                        request.Headers.Add("Cache-Control", "no-cache");
                        var response = client.SendAsync(request).Result;

                        return response.Headers.GetValues("x-goog-hash").Where(m => m.StartsWith("md5=")).FirstOrDefault() ?? "";
                    }
                }
            }
            catch (Exception ex)
            {
                if (retry < 5)
                {
                    retry++;
                    return GetMD5(URL, retry);
                }
            }
            return "";
        }
        /// <summary>
        /// Cycles / → - → \ → | → / and stores the result. Because lastbar starts as "/", the first
        /// call returns "-". Any unexpected stored value resets the cycle to "-".
        /// </summary>
        private string Getprogress()
        {
            string progressbar = "";
            switch (lastbar)
            {
                case "/":
                    progressbar = "-";
                    break;
                case "-":
                    progressbar = "\\";
                    break;
                case "\\":
                    progressbar = "|";
                    break;
                case "|":
                    progressbar = "/";
                    break;
                default:
                    progressbar = "-";
                    break;
            }
            lastbar = progressbar;
            return progressbar;
        }
        #endregion

        #region Classes
        public class UpdateJson
        {
            public String version { get; set; }
            public String folder { get; set; }
            public String startfile { get; set; }
            public List<String> files { get; set; }
            /// <summary>
            /// Property names must match the manifest's JSON keys for Newtonsoft to bind them, so
            /// they are kept as spelled.
            /// </summary>
            public Boolean madatory { get; set; }
            public long? updatedate { get; set; }
        }

        public class MessageTypeJ
        {
            /// <summary>
            /// Plain static fields rather than constants. GetJson and Check compare these strings
            /// with ==.
            /// </summary>
            public static string Success = "success";
            public static string Error = "error";
            public static string Info = "info";
        }
        public class ApiErrors
        {
            public static string Invalid_Work = "Invalid Work";
        }
        public class ReturnMessageJ
        {
            public String Message { get; set; }
            public String MessageType { get; set; }

            /// <summary>
            /// GetJson stores the response body string here.
            /// </summary>
            public object obj { get; set; }
            /// <summary>
            /// GetJson stores an anonymous object with the success flag and status code here.
            /// </summary>
            public object obj1 { get; set; }

            public double TotalCount { get; set; }
            public bool R { get; set; }
            public bool W { get; set; }
        }
        #endregion

        /// <summary>
        /// Handles timer ticks arriving on pool threads and download events arriving from the
        /// Download flow. The lock serializes them so console writes and files updates do not
        /// interleave. There is no await, so each call runs to completion synchronously.
        /// </summary>
        private async void Instance_EventReceived(object sender, CustomEventArgs e)
        {
            lock (files)
            {
                if (e.Name == "updater_downloading" && update_version != null && update_version.files != null)
                {
                    Console.WriteLine("Files - 1 / " + update_version.files.Count);
                    // Moving the cursor back up one line makes the next status write overwrite
                    // this one, so the console shows a single updating line.
                    Console.SetCursorPosition(0, Console.CursorTop - 1);
                }
                else if (e.Name == "timer_tick")
                {
                    // Ticks redraw only while some files remain. The shown number is the file in
                    // progress, so one handled file out of three displays "Files - 2 / 3".
                    if (update_version != null && update_version.files != null && files.Count < update_version.files.Count)
                    {
                        Console.WriteLine("Files - " + (files.Count + 1) + " / " + update_version.files.Count + " " + Getprogress());
                        Console.SetCursorPosition(0, Console.CursorTop - 1);
                    }
                }
                else if (e.Name == "updater_file_downloaded")
                {
                    // dynamic reads the file property of the anonymous object built in Download.
                    dynamic data = e.obj;
                    if (data != null)
                    {
                        string file = data.file;
                        if (!string.IsNullOrEmpty(file))
                        {
                            files.Add(file);
                            // update_version.files needs no null check here, because Download
                            // raises this event only inside its non-null files branch.
                            if (files.Count < update_version.files.Count)
                            {
                                Console.WriteLine("Files - " + (files.Count + 1) + " / " + update_version.files.Count);
                                Console.SetCursorPosition(0, Console.CursorTop - 1);
                            }
                            else
                            {
                                // Without the cursor move, this final line stays on screen.
                                Console.WriteLine("Files Ready - Starting Setup");
                            }
                        }
                    }
                }
                else if (e.Name == "updater_ready")
                {
                    Console.WriteLine("Starting Setup..");
                    dynamic data = e.obj;
                    if (data != null)
                    {
                        string startpath = data.startpath;
                        if (!string.IsNullOrEmpty(startpath))
                        {
                            System.Diagnostics.Process process = new System.Diagnostics.Process();
                            // UseShellExecute lets the operating system open the start file
                            // through the shell instead of requiring a direct executable.
                            process.StartInfo = new System.Diagnostics.ProcessStartInfo(startpath) { UseShellExecute = true };
                            process.Start();
                            // Ends the updater right after launch, which also stops the timer and
                            // the blocked Main.
                            System.Environment.Exit(0);
                        }
                    }
                }
            }
        }
    }
}
