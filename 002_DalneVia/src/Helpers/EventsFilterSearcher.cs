/*
 * Classifies a batch of files against classifier rules by driving a native content-filter library,
 * and can also extract a file's plain text. The constructor turns the classifiers into a JSON
 * config and copies a block of stream callbacks into unmanaged memory. Search creates the native
 * processor on first use, and recreates it when the CPU-usage level or the all-results flag
 * changes. It then submits each accepted file with a GCHandle to a per-file context and waits
 * until every file has been reported or the timeout passes. The native side reads files through
 * the CallBacks functions, which wrap DecryptFileStream instances in GCHandles. It reports each
 * file through ProcessResult, which fills a shared ScannerContext with content entries and parse
 * results. A watchdog thread ends the process if Search does not stop it within twice the timeout.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Entities;
using Entities.Encryption;
using Newtonsoft.Json;
using DalneVia.Common;
using DalneVia.Queues;
using TaldaLin;

namespace DalneVia.Helpers
{
    public class EventsFilterSearcher : IDisposable
    {
        /// <summary>
        /// Default upper bound in bytes (25 × 1024 × 1024 = 26,214,400) for files passed to the
        /// native processor; Search uses it only when the settings give no EventsFilterMaxFileSize.
        /// </summary>
        public const long MaxFileSize = 25 * 1024 * 1024;
        
        /// <summary>
        /// Sequential layout lets Marshal.StructureToPtr copy the four delegate fields, in
        /// declaration order, into the unmanaged block as function pointers, so reordering or
        /// adding fields changes the layout the native side receives.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class CallBacks
        {
            EventsFilterSearcher.FOpenStream openStream = new FOpenStream(OpenStream);
            EventsFilterSearcher.FCloseStream closeStream = new FCloseStream(CloseStream);
            EventsFilterSearcher.FReadStream readStream = new FReadStream(ReadStream);
            EventsFilterSearcher.FSizeStream sizeStream = new FSizeStream(SizeStream);
            /// <summary>
            /// Opens the file through DecryptFileStream with sharing that still lets others read,
            /// write and delete it, and returns a GCHandle to that stream as an opaque descriptor
            /// that the native side passes back to ReadStream, SizeStream and CloseStream.
            /// </summary>
            static IntPtr OpenStream(string path, IntPtr errorCtx, EventsFilterSearcher.SetErrorMsgDelegate setErrorMsg)
            {
                try
                {
                    // The handle keeps the stream reachable until CloseStream frees it, so each
                    // successful open needs exactly one matching close.
                    return (IntPtr)GCHandle.Alloc(new DecryptFileStream(path, FileShare.Read | FileShare.Write | FileShare.Delete));
                }
                catch (Exception e)
                {
                    // A failure is mapped to a parse result code: EEncrDyDiffCustomerException
                    // gives EncryptedDiffCustomer, an access-denied failure gives AccessDenied,
                    // and anything else gives CantOpenFile; setErrorMsg passes the code and
                    // message back with errorCtx unchanged.
                    var errCode = (e is EEncrDyDiffCustomerException) ? EFileParseResult.EncryptedDiffCustomer :
                        OtherFunc.IsAccessDeniedException(e) ? EFileParseResult.AccessDenied : EFileParseResult.CantOpenFile;
                    setErrorMsg(errorCtx, e.Message, (int)errCode);
                    AgentGlobal.Log.AddLine("OpenStream EXCEPTION : " + path + " " + e.Message);
                    // A zero descriptor tells the native caller that the open failed.
                    return IntPtr.Zero;
                }
            }
            /// <summary>
            /// Closes the stream and frees the handle made in OpenStream; exceptions are logged
            /// rather than thrown, so they do not propagate into the native caller.
            /// </summary>
            static void CloseStream(IntPtr fd)
            {
                try
                {
                    // Casting back to GCHandle is only valid for a pointer that OpenStream
                    // produced and that has not yet been freed.
                    GCHandle handle = (GCHandle)fd;

                    (handle.Target as DecryptFileStream).Close();
                    handle.Free();
                }
                catch (Exception e)
                {
                    AgentGlobal.Log.AddLine("CloseStream EXCEPTION : " + e.Message);
                }

            }
            /// <summary>
            /// Reads at an absolute offset: Position is set on every call, so the native side may
            /// read in any order. The marshaller sizes the buffer from size (SizeParamIndex = 2).
            /// The return value is the byte count read, which can be smaller than size near the end
            /// of the file; 0 means a null buffer, a zero size or a logged exception.
            /// </summary>
            static long ReadStream(IntPtr fd, [Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I1, SizeParamIndex = 2)]byte[] text, long size, long offset)
            {
                try
                {
                    GCHandle handle = (GCHandle)fd;
                    Stream stream = handle.Target as Stream;
                    stream.Position = offset;
                    if (text != null && size != 0)
                        return stream.Read(text, 0, text.Length);
                    return 0;
                }
                catch (Exception ex)
                {
                    AgentGlobal.Log.AddLine("ReadStream EXCEPTION " + ex.Message);
                    return 0;
                }
            }
            /// <summary>
            /// Returns the length of the stream behind the handle, or 0 after logging any
            /// exception.
            /// </summary>
            static long SizeStream(IntPtr fd)
            {
                try
                {
                    GCHandle handle = (GCHandle)fd;
                    return (handle.Target as Stream).Length;
                }
                catch (Exception e)
                {
                    AgentGlobal.Log.AddLine("SizeStream EXCEPTION " + e.Message);
                    return 0;
                }
            }
        }
        /// <summary>
        /// Native processor handle from FileProcCreate4; it is zero until the first Search, and
        /// RecreateEventsFilterDll replaces it.
        /// </summary>
        private nint fileProcessor;
        /// <summary>
        /// Unmanaged copy of the CallBacks structure. It is allocated in the constructor, freed in
        /// Dispose, and passed to every FileProcHandle3 and FileProcExtractText call.
        /// </summary>
        private nint callBacksPtr;
        private EventsFilterSearcher.CallBacks callbacks;
        private IWaitObserver waitObserver;
        /// <summary>
        /// Built once from the classifiers; RecreateEventsFilterDll overwrites its CPUUsage and
        /// AllResults before serializing, so every recreated processor gets the same filters.
        /// </summary>
        private EventsFilterConfig config = null;
        /// <summary>
        /// The CPU level and all-results flag the current processor was created with; Search
        /// compares fresh values against them to decide whether to recreate it.
        /// </summary>
        private Entities.EAgentCPUUsage oldCPUUsage = Entities.EAgentCPUUsage.Normal;
        private bool oldAllResults = false;
        /// <summary>
        /// Set when Search starts the watchdog and cleared by StopCrashThread; the watchdog polls
        /// it and ends the process if it is still set at the deadline.
        /// </summary>
        private bool crashNeed = false;
        private Thread crashThread = null;

        /// <summary>
        /// Creates a processor from a JSON config; a nonzero result means FileProcGetError holds
        /// the failure text.
        /// </summary>
        [DllImport("eventsfilter.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern uint FileProcCreate4(out IntPtr fileProcessor, [MarshalAs(UnmanagedType.LPWStr)]string config);

        /// <summary>
        /// Queues one file for scanning against the filter ids in idSet. The native side reads the
        /// file through the callback block and hands scannerCtx back unchanged to processResult,
        /// possibly after this call returns, which is why Search waits on the shared context.
        /// </summary>
        [DllImport("eventsfilter.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern uint FileProcHandle3(IntPtr fileProcessor, [MarshalAs(UnmanagedType.LPWStr)]string path, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I4, SizeParamIndex = 3)] int[] idSet, int idSetSize, IntPtr scannerCtx, IntPtr callbacks, [MarshalAs(UnmanagedType.FunctionPtr)] FProcessResult processResult);
        
        [DllImport("eventsfilter.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern uint FileProcDelete(IntPtr fileProcessor);
        
        /// <summary>
        /// Extracts text through the callback block without a processor; Extract decodes the
        /// returned buffer of size bytes as UTF-8 and releases it with FileProcFreeText.
        /// </summary>
        [DllImport("eventsfilter.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern uint FileProcExtractText(IntPtr callbacks, [MarshalAs(UnmanagedType.LPWStr)]string path, out IntPtr text, out int size);
        
        [DllImport("eventsfilter.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern uint FileProcFreeText(IntPtr fileProcessor, IntPtr text);

        [DllImport("eventsfilter.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern uint FileProcCancel(IntPtr fileProcessor);
        
        [DllImport("eventsfilter.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern string FileProcGetError();



        /// <summary>
        /// Each delegate shape has to match its native callback signature, and each uses Cdecl like
        /// the imports.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate nint FOpenStream([MarshalAs(UnmanagedType.LPWStr)] string path, IntPtr errorCtx, SetErrorMsgDelegate setErrorMsg);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void FCloseStream(nint fd);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate long FReadStream(nint fd, [Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I1, SizeParamIndex = 2)] byte[] text,
            long size, long offset);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate long FSizeStream(nint fd);
        /// <summary>
        /// errorCtx is opaque and is passed back exactly as received; OpenStream ignores the int
        /// result.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int SetErrorMsgDelegate(nint errorCtx, [MarshalAs(UnmanagedType.LPWStr)] string errorMsg, int errorCode);
        /// <summary>
        /// Called once per file with two UTF-8 JSON buffers, the file information (possibly empty)
        /// and the match result; the marshaller takes their lengths from the size parameters that
        /// follow them.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void FProcessResult(IntPtr scannerCtx, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I1, SizeParamIndex = 2)]byte[] fileData, UInt32 fileDataSize, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I1, SizeParamIndex = 4)]byte[] resultData, UInt32 resultDataSize);
        
        /// <summary>
        /// Maps rule scopes to the stream names the native side matches against: Formula to
        /// "formula", Text to "file", Form to "form", and any other scope to the empty name. A null
        /// or empty list yields one empty name; for example, [] gives [""] and [Text, Form] gives
        /// ["file", "form"].
        /// </summary>
        private List<string> CreateStreamNames(List<EContentFilterRuleScopeType> scopes)
        {
            if (scopes == null || scopes.Count == 0)
                return new List<string>() { "" };

            var result = new List<string>();
            foreach (var s in scopes)
            {
                switch (s)
                {
                    case EContentFilterRuleScopeType.Formula:
                        result.Add("formula");
                        break;
                    case EContentFilterRuleScopeType.Text:
                        result.Add("file");
                        break;
                    case EContentFilterRuleScopeType.Form:
                        result.Add("form");
                        break;
                    default:
                        result.Add("");
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// Copies each classifier and its rules, in order, into the config objects serialized for
        /// the native library. A classifier with no RulesMatch value or null Rules aborts the whole
        /// conversion with an exception naming its Id, which makes the constructor fail.
        /// </summary>
        private List<EventsFilter> CreateEventsFilters(List<Entities.AgentClassifier> filters)
        {
            var res = new List<EventsFilter>();
            foreach (Entities.AgentClassifier f in filters)
            {
                if (!f.RulesMatch.HasValue || f.Rules == null)
                    throw new Exception(String.Format("Incorrect filter {0}", f.Id));
                var filter = new EventsFilter
                {
                    Id = f.Id,
                    Name = f.Name,
                    FilterType = f.Type,
                    Active = f.Active,
                    Match = f.RulesMatch.Value,
                    CountUniqueEntries = f.CountUniqueEntries
                };

                foreach (Entities.AgentClassifierRule r in f.Rules)
                {
                    var rule = new EventsFilterRule
                    {
                        RuleType = r.RuleType,
                        Text = r.Text,
                        NearbyWords = r.NearbyWords,
                        MinRepeat = r.MinRepeat,
                        EntryCounter = r.EntryCounter,
                        IsCaseSensitive = r.CaseSensitive,
                        CheckMethod = r.CheckMethod,
                        CheckMethodScript = r.CheckMethodScript,
                        StreamNames = CreateStreamNames(r.ContentFilterRuleScopeTypes)
                    };
                    filter.Rules.Add(rule);
                }
                res.Add(filter);
            }
            return res;
        }
        
        /// <summary>
        /// Picks the CPU level for the current moment. A weekend entry for today's day of week
        /// wins; otherwise the first work-day entry whose hour range holds the current hour is
        /// used. Failing both, the result is DefaultCPUUsage, or Normal when settings are absent.
        /// Example: an entry with StartHour 9 and StopHour 18 matches at 9:30 and 17:59 but not at
        /// 18:00.
        /// </summary>
        private Entities.EAgentCPUUsage CalculateCPUUsage()
        {
            var res = Entities.EAgentCPUUsage.Normal;
            if (ServerApi.Settings != null && ServerApi.Settings.CPUUsage != null)
            {
                var config = ServerApi.Settings.CPUUsage;
                res = config.DefaultCPUUsage;
                var now = DateTime.Now;
                var weekend = config.CPUUsageWeekends?.FirstOrDefault(w => w.Day == now.DayOfWeek); 
                if (weekend != null)
                    res = weekend.CPUUsage;
                else
                {
                    // Whole hours are compared, with StartHour inclusive and StopHour exclusive,
                    // so an entry whose StopHour is not above its StartHour never matches.
                    var day = config.CPUUsageWorkDays?.FirstOrDefault(w => w.StartHour <= now.Hour && w.StopHour > now.Hour);
                    if (day != null)
                        res = day.CPUUsage;
                }
            }
            return res;
        }

        /// <summary>
        /// Turns each configured extension that has a ParseType into an alias from "." plus the
        /// extension to ".txt", so "log" becomes ".log" → ".txt". The result is null when the
        /// settings or their extension list are missing.
        /// </summary>
        private List<EventsFilterExtension> CreateEventFilterExtensions()
        {
            var res = ServerApi.Settings?.Extensions?.Where(e => e.ParseType != null).Select(e => new EventsFilterExtension() { Source = "." + e.Extension, Target = ".txt" }).ToList();
            return res;
        }

        /// <summary>
        /// When the settings or ParsedSettings are missing, the region parameters keep the defaults
        /// of a new EventsFilterFileRegionsParams.
        /// </summary>
        private EventsFilterFileRegionsParams CreateEventFileRegionsParams()
        {
            var res = new EventsFilterFileRegionsParams();
            if (ServerApi.Settings != null && ServerApi.Settings.ParsedSettings != null)
            {
                var parsedSettings = ServerApi.Settings.ParsedSettings;
                res.Count = parsedSettings.EventsFilterFileRegionsCount;
                res.Size = parsedSettings.EventsFilterFileRegionsSize;
                res.ScalingFactor = parsedSettings.EventsFilterFileRegionsScalingFactor;
            }
            return res;
        }

        /// <summary>
        /// Builds the configuration once per searcher, leaving CPUUsage and AllResults for
        /// RecreateEventsFilterDll to fill in. Debug mode sets DebugLevel 4; otherwise it is 0.
        /// </summary>
        private EventsFilterConfig CreateEventsConfig(List<Entities.AgentClassifier> filters)
        {
            bool debugMode = ServerApi.Settings != null ? ServerApi.Settings.ParsedSettings.EventsFilterDebugMode : false;

            var res = new EventsFilterConfig()
            {
                DebugLevel = debugMode ? 4 : 0,
                Filters = CreateEventsFilters(filters),
                ExtensionAliases = CreateEventFilterExtensions(),
                FileRegionsParams = CreateEventFileRegionsParams()
            };
            return res;
        }

        /// <summary>
        /// Deletes any existing processor before creating the next one, so a searcher holds at most
        /// one native processor. Search updates oldCPUUsage and oldAllResults only after this
        /// returns, so a failed create, which throws with the native error text, leaves them
        /// unchanged.
        /// </summary>
        private void RecreateEventsFilterDll(Entities.EAgentCPUUsage cpuUsage, bool allResults)
        {
            if (fileProcessor != IntPtr.Zero)
                FileProcDelete(fileProcessor);
            config.CPUUsage = cpuUsage;
            config.AllResults = allResults;
            string jsonConfig = JsonConvert.SerializeObject(config);
            if(FileProcCreate4(out fileProcessor, jsonConfig) != 0/*PARSE_RESULT_OK*/)
                throw new Exception(FileProcGetError());

            AgentGlobal.Log.AddLine(String.Format("EventsFilter is recreated. CPU usage: {0}", cpuUsage));
        }

        /// <summary>
        /// Held in a field so the delegate marshalled to FileProcHandle3 stays reachable for the
        /// searcher's lifetime.
        /// </summary>
        FProcessResult processResult = new FProcessResult(ProcessResult);

        /// <summary>
        /// Only prepares the config and the callback block; no native processor exists until the
        /// first Search.
        /// </summary>
        public EventsFilterSearcher(List<Entities.AgentClassifier> filters)
        {
            this.waitObserver = new WaitObserver();
            this.config = CreateEventsConfig(filters);

            this.callbacks = new CallBacks();
            // The unmanaged block holds function pointers to the four delegates; the callbacks
            // field keeps the CallBacks object, and with it the delegates, reachable so those
            // pointers stay valid.
            this.callBacksPtr = Marshal.AllocHGlobal(Marshal.SizeOf(callbacks));
            Marshal.StructureToPtr(callbacks, callBacksPtr, true);
            this.fileProcessor = IntPtr.Zero;
            oldCPUUsage = Entities.EAgentCPUUsage.Normal;
            oldAllResults = false;
        }
        

        /// <summary>
        /// Native callback for a finished file. It recovers the ScannerCallContext from the handle
        /// Search allocated and reads ExtractDuration from the file JSON when there is any. It
        /// pushes one content entry per matched filter and then touches the file so the shared
        /// pending count drops. If an exception is thrown before Touch, it is logged, the file
        /// stays pending, and Search's wait can only end by timeout.
        /// </summary>
        private static void ProcessResult(IntPtr scannerCtx, byte[] fileData, UInt32 fileDataSize, byte[] resultData, UInt32 resultDataSize)
        {
            try
            {
                GCHandle handle = (GCHandle)scannerCtx;
                if (handle.Target is ScannerCallContext ctx)
                {
                    var encoding = Encoding.UTF8;

                    var extractDuration = 0L;
                    // An empty file buffer leaves the extract duration at 0.
                    if (fileDataSize != 0)
                    {
                        var jsonEvent = JsonConvert.DeserializeObject<FileEvent>(encoding.GetString(fileData));
                        extractDuration = jsonEvent.ExtractDuration;
                    }

                    // Matches is keyed by filter id; each pair becomes one AgentFileContentEntry.
                    var jsonEventResult = JsonConvert.DeserializeObject<ResultEvent>(encoding.GetString(resultData));
                    foreach (var match in jsonEventResult.Matches)
                        ctx.PushResult(match);

                    // An empty description becomes null, and one longer than 100 characters is cut
                    // to its first 100 plus "...", so a 150-character text becomes 103 characters.
                    string brokenDescription = jsonEventResult.BrokenDescription != "" ? jsonEventResult.BrokenDescription : null;
                    const int maxBrokenLen = 100;
                    if (brokenDescription != null && brokenDescription.Length > maxBrokenLen)
                        brokenDescription = brokenDescription.Substring(0, maxBrokenLen) + "...";

                    ctx.Touch(jsonEventResult.ParseResult, brokenDescription, extractDuration, jsonEventResult.ExtractedTextSize);
                }
                else
                    AgentGlobal.Log.AddLine("ERROR: ProcessResult with null context");
            }
            catch (Exception e)
            {
                AgentGlobal.Log.AddLine("ProcessResult EXCEPTION : " + e.Message);
            }
        }

        /// <summary>
        /// Clears the flag and then joins, so the watchdog has returned before the field is reset;
        /// the join waits about one 100 ms poll at most. Once crashThread is null this does
        /// nothing, which lets Search call it on several paths and again in finally.
        /// </summary>
        private void StopCrashThread()
        {
            if (crashThread != null)
            {
                crashNeed = false;
                crashThread.Join();
                crashThread = null;
            }
        }

        /// <summary>
        /// Polls crashNeed every 100 ms and returns as soon as it is cleared. If it is still set
        /// once timeout ms have passed, this logs and ends the whole process with exit code 5.
        /// Search passes twice its timeout, so with a timeout of 30,000 ms the process ends after
        /// about 60 s unless Search stops the watchdog first.
        /// </summary>
        private void CrashThreadExecute(int timeout)
        {
            var dateTime = DateTime.Now.AddMilliseconds(timeout);
            while (DateTime.Now < dateTime)
            {
                Thread.Sleep(100);
                if (!crashNeed)
                    return;
            }

            if (crashNeed)
            {
                AgentGlobal.Log.AddLine("Stuck detected. Crashing");
                Environment.Exit(5);
            }
        }

        /// <summary>
        /// Sleeps in 100 ms steps and stops early once AgentGlobal.NeedStop is set. The interval is
        /// rounded down to whole steps: 250 sleeps 200 ms, and anything below 100 does not sleep.
        /// </summary>
        private class WaitObserver : IWaitObserver
        {
            public void SmartSleep(int interval)
            {
                for (int i = 0; i < interval / 100; i++)
                {
                    if (AgentGlobal.NeedStop)
                        break;
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Shape of the per-file JSON from the native side; ProcessResult reads only
        /// ExtractDuration from it.
        /// </summary>
        public class FileEvent
        {
            public FileEvent()
            {
                Path = "";
                FileSize = 0;
                ExtractDuration = 0;
            }

            public string Path { get; set; }

            public int FileSize { get; set; }

            public long ExtractDuration { get; set; }
        }

        /// <summary>
        /// One matched fragment; PrepareFilterStatistics copies its text into the entry's
        /// MatchedData.
        /// </summary>
        public class MatchedData
        {
            public MatchedData()
            {
                position = 0;
                text = "";
            }

            public long position { get; set; }

            public string text { get; set; }
        }

        /// <summary>
        /// Per-rule counts from the result JSON; only rules with isEntryCounter set add to the
        /// entry totals.
        /// </summary>
        private class RuleStatistic
        {
            public RuleStatistic()
            {
                matchCount = 0;
                uniqueCount = 0;
                invalidateCount = 0;
                isEntryCounter = false;
                matchedData = new List<MatchedData>();
            }

            public int matchCount { get; set; }
            public int uniqueCount { get; set; }
            public int invalidateCount { get; set; }
            public bool isEntryCounter { get; set; }

            public List<MatchedData> matchedData { get; set; }
        }

        /// <summary>
        /// Per-filter statistics from the result JSON; processDuration and validationDuration are
        /// copied straight into the content entry.
        /// </summary>
        private class FilterStatistic
        {
            public FilterStatistic()
            {
                ruleStatistics = new List<RuleStatistic>();
                result = new HashSet<int>();
                processDuration = 0;
                validationDuration = 0;
            }

            public List<RuleStatistic> ruleStatistics { get; private set; }

            public HashSet<int> result { get; private set; }
            
            public long processDuration { get; set; }

            public long validationDuration { get; set; }
        }

        /// <summary>
        /// Root of the result JSON that ProcessResult deserializes for each file.
        /// </summary>
        private class ResultEvent
        {
            public Dictionary<int, FilterStatistic> Matches { get; set; }
            
            public bool IsAppendMode { get; set; }

            public Entities.EFileParseResult ParseResult { get; set; }

            public string BrokenDescription { get; set; }

            public Int32 ExtractedTextSize { get; set; }
        }

        /// <summary>
        /// Shared state for one Search across all of its files. It counts outstanding files,
        /// collects entries and parse results, and keeps the files not yet reported so a timeout
        /// can list them. Locks and Interlocked guard these members against concurrent callbacks.
        /// </summary>
        private class ScannerContext
        {
            private int processedCount;
            private ManualResetEvent handle;

            /// <summary>
            /// The pending count starts at the number of files, and a duplicate file Id makes
            /// Files.Add throw.
            /// </summary>
            public ScannerContext(IEnumerable<DeviceFile> files)
            {
                processedCount = files.Count();
                handle = new ManualResetEvent(false);
                Results = new List<AgentFileContentEntry>();
                ParseResults = new Dictionary<int, FileParseResult>();
                Files = new Hashtable();
                foreach (DeviceFile file in files)
                    Files.Add(file.Id, file);
            }

            public void Touch(DeviceFile file, Entities.EFileParseResult parseResult, string brokenDescription, long extractDuration, int extractedTextSize)
            {
                // Touching the same file twice would make the second ParseResults.Add throw on
                // the duplicate key.
                lock (ParseResults)
                {
                    ParseResults.Add(file.Id, new FileParseResult
                    {
                        ParseResult = parseResult,
                        BrokenDescription = brokenDescription,
                        ExtractDuration = extractDuration,
                        ExtractedTextSize = extractedTextSize
                    });
                }

                lock (Files)
                    Files.Remove(file.Id);

                // With 3 files, the third Touch takes the count from 1 to 0 and sets the event,
                // which releases Wait.
                Interlocked.Decrement(ref processedCount);
                if (processedCount <= 0)
                    handle.Set();
            }

            /// <summary>
            /// Returns true at once when nothing is pending; otherwise it blocks up to timeout ms
            /// for the event. False means at least one file was never touched.
            /// </summary>
            public bool Wait(int timeout)
            {
                return (processedCount == 0) || handle.WaitOne(timeout);
            }

            public void Push(AgentFileContentEntry entry)
            {
                lock (Results)
                    Results.Add(entry);
            }

            public Hashtable Files { get; private set; }

            public List<AgentFileContentEntry> Results { get; private set; }

            public Dictionary<int, FileParseResult> ParseResults { get; private set; }
        }

        /// <summary>
        /// Per-file context whose GCHandle is the scannerCtx the native side hands back; it ties
        /// one file's results to the shared ScannerContext.
        /// </summary>
        private class ScannerCallContext
        {
            private ScannerContext scannerCtx;
            private DeviceFile file;

            public ScannerCallContext(ScannerContext scannerCtx, DeviceFile file)
            {
                this.scannerCtx = scannerCtx;
                this.file = file;
            }

            /// <summary>
            /// Turns one filter's statistics into a content entry for this file; an empty
            /// matched-data list is stored as null.
            /// </summary>
            public void PushResult(KeyValuePair<int, FilterStatistic> filter)
            {
                var entry = new AgentFileContentEntry();
                entry.FileId = file.Id;
                entry.FilterId = filter.Key;
                int totalMatchCount = 0;
                int totalUniqueCount = 0;
                int totalInvalidateCount = 0;
                List<string> matchedData = new List<string>();

                PrepareFilterStatistics(filter.Value, ref totalMatchCount, ref totalUniqueCount, ref totalInvalidateCount, ref matchedData);
                
                entry.EntryCount = totalMatchCount;
                entry.UniqueEntryCount = totalUniqueCount;
                entry.InvalidateEntryCount = totalInvalidateCount;
                entry.MatchedData = matchedData.Count() == 0 ? null : matchedData;
                entry.ProcessDuration = filter.Value.processDuration;
                entry.ValidationDuration = filter.Value.validationDuration;

                scannerCtx.Push(entry);
            }

            public void Touch(Entities.EFileParseResult parseResult, string brokenDescription, long extractDuration, int extractedTextSize)
            {
                scannerCtx.Touch(file, parseResult, brokenDescription, extractDuration, extractedTextSize);
            }

            /// <summary>
            /// Totals only the entry-counter rules. If the filter has rule statistics but none is
            /// an entry counter, the totals become 1 match, 1 unique and 0 invalidated. Example: a
            /// counter rule (3, 2, 0) and a non-counter rule (5, 5, 1) give 3/2/0, and with no
            /// counter rule at all the result is 1/1/0. With no rule statistics every total stays
            /// 0.
            /// </summary>
            private void PrepareFilterStatistics(FilterStatistic stat, ref int totalMatchCount, ref int totalUniqueCount, ref int totalInvalidateCount, ref List<string> matchedData)
            {
                totalMatchCount = 0;
                totalUniqueCount = 0;
                totalInvalidateCount = 0;
                bool hasAdczRule = false;
                matchedData.Clear();

                if (stat.ruleStatistics.Count != 0)
                {
                    foreach (RuleStatistic ruleStat in stat.ruleStatistics)
                    {
                        if (ruleStat.isEntryCounter)
                        {
                            hasAdczRule = true;
                            totalMatchCount += ruleStat.matchCount;
                            totalUniqueCount += ruleStat.uniqueCount;
                            totalInvalidateCount += ruleStat.invalidateCount;
                            matchedData.AddRange(ruleStat.matchedData.Select(x => x.text));
                        }
                    }

                    if (!hasAdczRule)
                    {
                        totalMatchCount = 1;
                        totalUniqueCount = 1;
                        totalInvalidateCount = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Filters the batch, submits the accepted files to the native processor, and waits for
        /// their callbacks. Missing files, and files over the size limit, are logged and skipped.
        /// The method returns the collected entries and sets parseResults to the per-file parse
        /// results. When no file qualifies, it returns an empty list and parseResults stays null.
        /// After a timeout, the results gathered so far are still returned.
        /// </summary>
        public List<AgentFileContentEntry> Search(List<DeviceFile> files, int[] idList, int timeout, bool allResults, out Dictionary<int, FileParseResult> parseResults)
        {
            var cpuUsage = CalculateCPUUsage();

            if (fileProcessor == IntPtr.Zero || cpuUsage != oldCPUUsage || oldAllResults != allResults)
            {
                RecreateEventsFilterDll(cpuUsage, allResults);
                oldCPUUsage = cpuUsage;
                oldAllResults = allResults;
            }
            
            parseResults = null;
            List<DeviceFile> deviceFiles = new List<DeviceFile>();
            List<ScannerCallContext> scannerContext = new List<ScannerCallContext>();
            var gcHandles = new List<GCHandle>();

            // A settings value overrides MaxFileSize; with the default, a 30 MB file is skipped.
            long maxFileSize = ServerApi.Settings?.ParsedSettings?.EventsFilterMaxFileSize ?? MaxFileSize;
            try
            {
                foreach (var file in files)
                {
                    if (FileUtils.Exists(file.FileName) && file.Size <= maxFileSize)
                    {
                        deviceFiles.Add(file);
                    }
                    else
                        AgentGlobal.Log.AddLine($"Ignore parsing file: {file.FileName}, Size: {file.Size}");
                }

                if (deviceFiles.Count > 0)
                {
                    crashNeed = true;
                    // The watchdog deadline is twice the wait timeout, so it fires only if the
                    // wait or the recreate after it runs well past the timeout.
                    crashThread = new Thread(() => { CrashThreadExecute(timeout * 2); } );
                    crashThread.Start();

                    // The context counts every accepted file before any is submitted, so an early
                    // callback cannot drive the count to zero too soon.
                    ScannerContext allFilesContext = new ScannerContext(deviceFiles);
                    foreach (var file in deviceFiles)
                    {
                        ScannerCallContext callCtx = new ScannerCallContext(allFilesContext, file);
                        scannerContext.Add(callCtx);

                        // The handle keeps the per-file context reachable and gives the native
                        // side a stable pointer; finally frees all the handles once waiting is
                        // over.
                        GCHandle handle = GCHandle.Alloc(callCtx);
                        gcHandles.Add(handle);

                        var err = FileProcHandle3(fileProcessor, file.FileName, idList, idList.Length, (IntPtr)handle, callBacksPtr, processResult);
                        // A return of 1 marks the file CantOpenFile right away, so Wait no longer
                        // counts it as pending.
                        if (err == 1)
                        {
                            callCtx.Touch(EFileParseResult.CantOpenFile, "FileProcHandle2 returned code " + err.ToString(), 0, 0);
                        }
                    }
                    try
                    {
                        // On timeout the processor is recreated and the watchdog stopped, and
                        // every file still in Files is logged as left unclassified.
                        if (!allFilesContext.Wait(timeout))
                        {
                            AgentGlobal.Log.AddLine("!!! Wait failed");
                            RecreateEventsFilterDll(cpuUsage, allResults);
                            StopCrashThread();

                            AgentGlobal.Log.AddLine($"Search Content Timeout {timeout}");
                            // Files is locked while it is enumerated, because late callbacks may
                            // still remove entries.
                            lock (allFilesContext.Files)
                            {
                                foreach (DictionaryEntry de in allFilesContext.Files)
                                {
                                    DeviceFile leftFile = de.Value as DeviceFile;
                                    var message = $"- File {leftFile.FileName} will de left unclassified";
                                    AgentGlobal.Log.AddLine(message);
                                }
                            }
                        }
                        else
                            StopCrashThread();
                    }
                    catch (Exception e)
                    {
                        StopCrashThread();
                        AgentGlobal.Log.AddLine("!!! Wait failed with exception: " + e.Message);
                        throw;
                    }
                    // These are the shared context's own collections, not copies.
                    parseResults = allFilesContext.ParseResults;
                    return allFilesContext.Results;
                }
                else
                    return new List<AgentFileContentEntry>();
            }
            finally
            {
                // Runs on every exit, including the empty-batch return and rethrown exceptions.
                StopCrashThread();
                foreach (var gcHandle in gcHandles)
                    gcHandle.Free();
            }
        }

        /// <summary>
        /// Extracts text using only the callback block, returning "" when the file does not exist
        /// or the native call returns nonzero; the native buffer is copied, decoded as UTF-8 and
        /// then released.
        /// </summary>
        public string Extract(string fileName)
        {
            string result = "";

            if (FileUtils.Exists(fileName))
            {
                var ptr = IntPtr.Zero;
                int size = 0;
                if (FileProcExtractText(callBacksPtr, fileName, out ptr, out size) == 0)
                {
                    byte[] managedArray = new byte[size];
                    Marshal.Copy(ptr, managedArray, 0, size);
                    result = Encoding.UTF8.GetString(managedArray);
                    FileProcFreeText(fileProcessor, ptr);
                }
            }
            return result;
        }

        /// <summary>
        /// Deletes the processor if one was created, then frees the unmanaged callback block.
        /// </summary>
        public void Dispose()
        {
            if(fileProcessor != IntPtr.Zero)
                FileProcDelete(fileProcessor);
            Marshal.FreeHGlobal(callBacksPtr);
        }
    }
}
