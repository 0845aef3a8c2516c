// Stand-in for TAPI: loads the TSP through TapiProvider, prints every LINEEVENT it gets and
// carries out typed commands as TAPI's calls into the provider.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Cyteren.Tsp.Telephony;

namespace TapiHostStub
{
    public class TapiHost
    {
        private const uint LINE_CALLINFO = 1, LINE_CALLSTATE = 2, LINE_CREATE = 19, LINE_NEWCALL = 500;

        private readonly TextWriter output;
        private readonly LINEEVENT lineEvent;
        private readonly LINEEVENT lineCreate;
        private readonly Dictionary<uint, IntPtr> hdLines = new Dictionary<uint, IntPtr>();
        private readonly Dictionary<long, IntPtr> hdCalls = new Dictionary<long, IntPtr>();
        private uint nextDeviceId;
        private long nextHtCall = 100;

        public TapiHost(TextWriter output)
        {
            this.output = output;
            lineEvent = OnLineEvent;
            lineCreate = OnLineCreate;
        }

        public uint NumLines { get; private set; }

        /// <summary>TAPI's start: providerEnumDevices, then providerInit with the device id base.</summary>
        public int Start(uint deviceIdBase)
        {
            uint numLines;
            // The permanent provider id and the provider handle are both fixed at 1 here, whereas
            // TAPI passes the id it assigned when the provider was installed and a handle of its
            // own.
            int rc = TapiProvider.providerEnumDevices(1, out numLines, new IntPtr(1), lineCreate);
            Print("providerEnumDevices rc={0:X8} lines={1}", rc, numLines);
            if (rc != 0) return rc;
            NumLines = numLines;
            nextDeviceId = deviceIdBase + numLines;
            rc = TapiProvider.providerInit(deviceIdBase);
            Print("providerInit rc={0:X8} base={1}", rc, deviceIdBase);
            for (uint id = deviceIdBase; id < deviceIdBase + numLines; id++)
            {
                PrintCaps(id);
            }
            return rc;
        }

        private void PrintCaps(uint deviceId)
        {
            string name;
            uint permanentId;
            int rc = TapiProvider.lineGetDevCaps(deviceId, out name, out permanentId);
            Print("lineGetDevCaps rc={0:X8} device={1} name=\"{2}\" permanentId={3}", rc, deviceId, name, permanentId);
        }

        private void Print(string format, params object[] args)
        {
            lock (output)
            {
                output.WriteLine(format, args);
                output.Flush();
            }
        }

        private IntPtr HdCall(long htCall)
        {
            lock (hdCalls)
            {
                IntPtr hdCall;
                return hdCalls.TryGetValue(htCall, out hdCall) ? hdCall : IntPtr.Zero;
            }
        }

        private void OnLineCreate(IntPtr htLine, IntPtr htCall, uint msg, ulong param1, ulong param2, ulong param3)
        {
            uint deviceId = nextDeviceId++;
            Print("LINE_CREATE tempId={0}", param2);
            int rc = TapiProvider.providerCreateLineDevice(new IntPtr((long)param2), deviceId);
            Print("providerCreateLineDevice rc={0:X8} device={1}", rc, deviceId);
            PrintCaps(deviceId);
        }

        private void OnLineEvent(IntPtr htLine, IntPtr htCall, uint msg, ulong param1, ulong param2, ulong param3)
        {
            long ht = htCall.ToInt64();
            switch (msg)
            {
                case LINE_NEWCALL:
                    long newHtCall;
                    lock (hdCalls)
                    {
                        newHtCall = ++nextHtCall;
                        hdCalls[newHtCall] = new IntPtr((long)param1);
                    }
                    Marshal.WriteIntPtr(new IntPtr((long)param2), new IntPtr(newHtCall));
                    Print("LINE_NEWCALL htLine={0} hdCall={1} htCall={2}", htLine, param1, newHtCall);
                    break;
                case LINE_CALLSTATE:
                    Print("LINE_CALLSTATE htCall={0} hdCall={1} state={2}", ht, HdCall(ht), Enum.GetName(typeof(CallState), (int)param1));
                    break;
                case LINE_CALLINFO:
                    string numbers = "";
                    IntPtr hdCall = HdCall(ht);
                    LINECALLINFO info;
                    if (hdCall != IntPtr.Zero && TapiProvider.lineGetCallInfo(hdCall, out info) == 0)
                    {
                        numbers = Describe(info);
                    }
                    Print("LINE_CALLINFO htCall={0} hdCall={1} flags={2} {3}", ht, hdCall, (LINECALLINFOSTATE)param1, numbers);
                    break;
                default:
                    Print("LINEEVENT msg={0} htLine={1} htCall={2} {3} {4} {5}", msg, htLine, ht, param1, param2, param3);
                    break;
            }
        }

        private static string Describe(LINECALLINFO info)
        {
            return string.Format("origin={0} caller={1}/{2} called={3}/{4} connected={5}/{6}", info.Origin,
                info.CallerNumber, info.CallerName, info.CalledNumber, info.CalledName, info.ConnectedNumber, info.ConnectedName);
        }

        private IntPtr Line(string device)
        {
            IntPtr hdLine;
            // A device that was never opened, or has been closed, yields a handle of -1 that is
            // still passed to the provider; TAPI checks an application's line handle itself and
            // never forwards an invalid one to the provider.
            return hdLines.TryGetValue(uint.Parse(device), out hdLine) ? hdLine : new IntPtr(-1);
        }

        /// <summary>Carries out one typed command and returns what it printed last.</summary>
        public string Command(string line)
        {
            string[] w = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            string result;
            int rc;
            if (w.Length == 0) return "";
            switch (w.Length > 1 || w[0] == "quit" ? w[0] : "")
            {
                case "open":
                    IntPtr hdLine;
                    uint device = uint.Parse(w[1]);
                    rc = TapiProvider.lineOpen(device, new IntPtr(1000 + device), out hdLine, lineEvent);
                    if (rc == 0) hdLines[device] = hdLine;
                    result = string.Format("lineOpen rc={0:X8} hdLine={1}", rc, hdLine);
                    break;
                case "call":
                    IntPtr hdCall;
                    long htCall;
                    lock (hdCalls) htCall = ++nextHtCall;
                    rc = TapiProvider.lineMakeCall(Line(w[1]), new IntPtr(htCall), out hdCall, w.Length > 2 ? w[2] : "", 49);
                    if (rc == 0) lock (hdCalls) hdCalls[htCall] = hdCall;
                    result = string.Format("lineMakeCall rc={0:X8} htCall={1} hdCall={2}", rc, htCall, hdCall);
                    break;
                case "drop":
                    // The typed number goes to the provider as the hdCall without any check,
                    // unlike TAPI, which maps an application's call handle to the provider's
                    // handle and rejects an unknown one; closecall and info below do the same.
                    result = string.Format("lineDrop rc={0:X8}", TapiProvider.lineDrop(new IntPtr(long.Parse(w[1]))));
                    break;
                case "closecall":
                    result = string.Format("lineCloseCall rc={0:X8}", TapiProvider.lineCloseCall(new IntPtr(long.Parse(w[1]))));
                    break;
                case "info":
                    LINECALLINFO info;
                    rc = TapiProvider.lineGetCallInfo(new IntPtr(long.Parse(w[1])), out info);
                    result = string.Format("lineGetCallInfo rc={0:X8} {1}", rc, info == null ? "" : Describe(info));
                    break;
                case "status":
                    uint calls;
                    rc = TapiProvider.lineGetLineDevStatus(Line(w[1]), out calls);
                    result = string.Format("lineGetLineDevStatus rc={0:X8} activeCalls={1}", rc, calls);
                    break;
                case "close":
                    // TAPI invalidates the hLine at lineClose, so a closed line's handle is forgotten.
                    rc = TapiProvider.lineClose(Line(w[1]));
                    if (rc == 0) hdLines.Remove(uint.Parse(w[1]));
                    result = string.Format("lineClose rc={0:X8}", rc);
                    break;
                case "quit":
                    result = string.Format("providerShutdown rc={0:X8}", TapiProvider.providerShutdown());
                    break;
                default:
                    result = "commands: open <dev>, call <dev> <number>, drop <hdCall>, closecall <hdCall>, info <hdCall>, status <dev>, close <dev>, quit";
                    break;
            }
            Print("{0}", result);
            return result;
        }

        public static void Main(string[] args)
        {
            // TapiHost.exe [-log] [deviceIdBase]: -log prints the TSP's own log as well
            if (args.Length > 0 && args[0] == "-log")
            {
                log4net.Config.BasicConfigurator.Configure();
                args = new string[] { args.Length > 1 ? args[1] : "0" };
            }
            TapiHost host = new TapiHost(Console.Out);
            host.Start(args.Length > 0 ? uint.Parse(args[0]) : 0);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                host.Command(line);
                if (line.Trim() == "quit") break;
            }
        }
    }
}
