/*
 * Tracks SLA downtime for each lane and each of its devices by comparing the latest lane status
 * messages against per-device timers, and writes every up or down change through a stored
 * procedure. StartSLA loads the lanes and device rows once through GetHardware, then starts a
 * background thread that repeatedly looks up each lane's entry in objHardwareStatusFromLanes,
 * which other code fills under statusLock. The TCL entry is judged first, from the age of the
 * lane's message. Only while TCL is up are the slash-separated fields of the lane and AVC strings
 * passed to the output and input checks. Each change goes to SaveOrUpdate, which saves the row and
 * writes to the SLA log file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace CRIMS
{
    public class HardwareDowntime
    {
        /// <summary>
        /// Guards objHardwareStatusFromLanes, which hub calls fill while the monitor thread reads it.
        /// </summary>
        public static readonly object statusLock = new object();
        /// <summary>
        /// Milliseconds the monitor thread sleeps between passes, read once from
        /// CheckHardwareDowntime; a missing or non-numeric setting makes the type's static
        /// initialization throw.
        /// </summary>
        private static int checkHardwareDowntime = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["CheckHardwareDowntime"].ToString());
        /// <summary>
        /// Defaults that stay until GetHardware reads the third result set; plazaId and projectId
        /// go into every saved downtime row.
        /// </summary>
        private static int plazaId = 1;
        private static int projectId = 1;
        /// <summary>
        /// Minutes a device may stay in a bad state, or a lane stay silent, before it is recorded
        /// as down.
        /// </summary>
        private static int UpdateDowntimeEvery = 5;

        /// <summary>
        /// One entry per loaded lane, each holding its own Status objects; built by GetHardware and
        /// then read by the monitor thread.
        /// </summary>
        private static List<Hardware> objHardwareList;
        /// <summary>
        /// The monitor thread; WService checks it for null before calling StartSLA.
        /// </summary>
        public static Thread objSLA;

        public static List<HardwareStatusFromLane> objHardwareStatusFromLanes = new List<HardwareStatusFromLane>();

        /// <summary>
        /// GetHardware runs before the thread starts and assigns the list before anything can fail,
        /// so the thread never sees a null list. A failed load leaves the list empty or partial,
        /// and lanes that are missing are simply never checked.
        /// </summary>
        public static void StartSLA()
        {
            try
            {

                GetHardware();

                objSLA = new Thread(MonitoringDowntime);

                objSLA.IsBackground = true;
                objSLA.Start();

                RalleLor.CRIMS.Server.Helper.WriteLog("SLA started");
            }
            catch (Exception ex)
            {
                RalleLor.CRIMS.Server.Helper.WriteLog("Failed in StartSLA(). Error: " + ex.Message);
            }
        }

        /// <summary>
        /// If StartSLA never ran, objSLA is null; the exception that follows is caught and logged.
        /// </summary>
        private static void StopSLA()
        {
            try
            {
                if(objSLA.IsAlive)
                {
                    objSLA.Abort();
                    RalleLor.CRIMS.Server.Helper.WriteLog("SLA aborted");
                }
            }
            catch (Exception ex)
            {
                RalleLor.CRIMS.Server.Helper.WriteLog("Failed in StopSLA(). Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs forever on a background thread, so it ends when the process ends. Any exception
        /// is logged and cuts short the rest of that pass, which then waits and tries again.
        /// </summary>
        private static void MonitoringDowntime()
        {
            while (true)
            {
                try
                {
                    foreach (Hardware lh in objHardwareList)
                    {
                        HardwareStatusFromLane hwSts;
                        lock (statusLock)
                        {
                            // Only the first entry with this lane id is used. The lock covers only
                            // this lookup; the entry's fields are read afterwards without it.
                            hwSts = objHardwareStatusFromLanes.Where(x => x.LaneId.Equals(lh.LaneId)).FirstOrDefault();
                        }

                        if(hwSts!= null)
                        {
                            // Fields are read by position. The indexes used below reach 44, and
                            // the count check next requires more than 65 fields before any of them
                            // is read.
                            string[] Status = hwSts.DataFromLane.Split('/');
                          
                            if (Status.Length > 65)
                            {
                                // While TCL is up, its UpdateTime moves to now on every pass that
                                // finds a fresh message, so it holds the time of the last good
                                // pass.
                                if (lh.TCL.IsDown.Equals(false))
                                {
                                    // Example with 5 minutes: the last good pass was at 10:00 and
                                    // the message is stamped 09:54. Because 09:54 < 09:55, TCL is
                                    // recorded down, and UpdateTime stays at 10:00 for the
                                    // recovery test below.
                                    if (hwSts.UpdateTime < lh.TCL.UpdateTime.AddMinutes(-UpdateDowntimeEvery))
                                       {
                                            SaveOrUpdate(lh.LaneId, lh.TCL.HardwareId, lh.TCL.Description, true);
                                            lh.TCL.IsDown = true;
                                        }
                                        else
                                            lh.TCL.UpdateTime = DateTime.Now;
                                }
                                else if (lh.TCL.IsDown.Equals(true) && hwSts.UpdateTime > lh.TCL.UpdateTime)
                                {
                                    // Recovery needs a message stamped later than TCL's
                                    // UpdateTime, which is the last good pass or the moment TCL
                                    // was marked down.
                                    SaveOrUpdate(lh.LaneId, lh.TCL.HardwareId, lh.TCL.Description, false);
                                    lh.TCL.IsDown = false;
                                    lh.TCL.UpdateTime = DateTime.Now;
                                }

                                // Devices are checked only while TCL is up. While TCL is down,
                                // their states and timers are left as they were.
                                if (lh.TCL.IsDown.Equals(false))
                                {
                                    // Each call passes an attached-flag field and a status field,
                                    // taken from the lane string by index.
                                    VerifyOutputHardwareDown(lh.Printer, lh.LaneId, Status[7], Status[8], hwSts.UpdateTime);
                                    VerifyOutputHardwareDown(lh.Barrier, lh.LaneId, Status[13], Status[14], hwSts.UpdateTime);
                                    VerifyOutputHardwareDown(lh.Printer, lh.LaneId, Status[17], Status[18], hwSts.UpdateTime);
                                    VerifyOutputHardwareDown(lh.RFID, lh.LaneId, Status[24], Status[25], hwSts.UpdateTime);
                                    VerifyOutputHardwareDown(lh.AVC, lh.LaneId, Status[26], Status[27], hwSts.UpdateTime);

                                    // Input sensors are judged against their DefaultState instead
                                    // of a healthy flag.
                                    VerifyInputHardwareDown(lh.WIM, lh.LaneId, Status[9], Status[10], hwSts.UpdateTime);
                                    VerifyInputHardwareDown(lh.SCR, lh.LaneId, Status[15], Status[16], hwSts.UpdateTime);
                                    VerifyInputHardwareDown(lh.IR, lh.LaneId, Status[22], Status[23], hwSts.UpdateTime);
                                    VerifyInputHardwareDown(lh.EntryLoop, lh.LaneId, Status[28], Status[29],hwSts.UpdateTime);
                                    VerifyInputHardwareDown(lh.IR, lh.LaneId, Status[43], Status[44], hwSts.UpdateTime);

                                    // The AVC fields carry no attached flag, so "True" is passed
                                    // in and these sensors always count as attached. Fields 1 to 8
                                    // are read, which is why the length must exceed 8.
                                    string[] StatusAvc = hwSts.DataFromAvc.Split('/');
                                    if (StatusAvc.Length > 8)
                                    {
                                        VerifyInputHardwareDown(lh.Ax1, lh.LaneId, "True", StatusAvc[1], hwSts.UpdateTime);
                                        VerifyInputHardwareDown(lh.Ax2, lh.LaneId, "True", StatusAvc[2], hwSts.UpdateTime);
                                        VerifyInputHardwareDown(lh.H1, lh.LaneId, "True", StatusAvc[3], hwSts.UpdateTime);
                                        VerifyInputHardwareDown(lh.H2, lh.LaneId, "True", StatusAvc[4], hwSts.UpdateTime);
                                        VerifyInputHardwareDown(lh.H3, lh.LaneId, "True", StatusAvc[5], hwSts.UpdateTime);
                                        VerifyInputHardwareDown(lh.H4, lh.LaneId, "True", StatusAvc[6], hwSts.UpdateTime);
                                        VerifyInputHardwareDown(lh.Dw1, lh.LaneId, "True", StatusAvc[7], hwSts.UpdateTime);
                                        VerifyInputHardwareDown(lh.Dw2, lh.LaneId, "True", StatusAvc[8],hwSts.UpdateTime);
                                    }
                                }
                            }
                            else
                            {
                                // A message with 65 or fewer fields is not parsed, and TCL goes
                                // down only on the age of its stamp against now. UpdateTime then
                                // becomes now, so recovery needs a newer message with full fields.
                                if (lh.TCL.IsDown.Equals(false) && hwSts.UpdateTime < DateTime.Now.AddMinutes(-UpdateDowntimeEvery))
                                {
                                    SaveOrUpdate(lh.LaneId, lh.TCL.HardwareId, lh.TCL.Description, true);
                                    lh.TCL.IsDown = true;
                                    lh.TCL.UpdateTime = DateTime.Now;
                                }
                            }
                            
                        }
                        else
                        {
                            // No message for this lane yet. TCL's UpdateTime started at load time,
                            // so a lane that is never heard from is recorded down once that time
                            // is more than the interval old.
                            if (lh.TCL.IsDown.Equals(false) && lh.TCL.UpdateTime < DateTime.Now.AddMinutes(-UpdateDowntimeEvery))
                            {
                                SaveOrUpdate(lh.LaneId, lh.TCL.HardwareId, lh.TCL.Description, true);
                                lh.TCL.IsDown = true;
                                lh.TCL.UpdateTime = DateTime.Now;
                            }
                        }
                    }
                    
                }
                catch (Exception ex)
                {
                    RalleLor.CRIMS.Server.Helper.WriteLog("Failed in MonitoringDowntime(). Error: " + ex.Message);
                }
                Thread.Sleep(checkHardwareDowntime);
            }

        }

        /// <summary>
        /// Expects three result sets: lanes, device definitions, and one settings row. With fewer
        /// than three, nothing is loaded and the defaults stay. Each lane gets a fresh Status for
        /// every device row, so no two lanes share device state.
        /// </summary>
        private static void GetHardware()
        {
            objHardwareList = new List<Hardware>();
            try
            {
                System.Data.DataSet ds = RalleLor.CRIMS.Server.Helper.ExecuteSp("usp_SLAHardwareDetails_Get");

                if (ds != null && ds.Tables.Count > 2)
                {
                    foreach (System.Data.DataRow lane in ds.Tables[0].Rows)
                    {
                        Hardware objHardware = new Hardware();

                        objHardware.LaneId = Convert.ToInt32(lane["TollLaneID"]);

                        objHardware.LastUpdateTime = DateTime.Now;

                        foreach (System.Data.DataRow h in ds.Tables[1].Rows)
                        {
                            try
                            {
                                // The id picks the Hardware property in the switch below; a Status
                                // built for an id outside 1 to 25 is dropped.
                                int id = Convert.ToInt32(h["SLAHardwareID"]);

                                // Device timers start at load time, so an output or input check
                                // cannot mark a device down until a full interval after loading.
                                Status objStatus = new Status()
                                {
                                    HardwareId = id,
                                    IsDown = false,
                                    IsAttached = true,
                                    Description = h["Description"].ToString(),
                                    IsCritical = (bool)h["IsCritical"],
                                    IOType = h["HType"].ToString(),
                                    DefaultState = (bool)h["DefaultState"],
                                    UpdateTime = DateTime.Now
                                };

                                switch (id)
                                {
                                    case 1: objHardware.TCL = objStatus; break;
                                    case 2: objHardware.RFID = objStatus; break;
                                    case 3: objHardware.AVC = objStatus; break;
                                    case 4: objHardware.Barrier = objStatus; break;
                                    case 5: objHardware.Keyboard = objStatus; break;
                                    case 6: objHardware.Printer = objStatus; break;
                                    case 7: objHardware.LPR = objStatus; break;
                                    case 8: objHardware.ICC = objStatus; break;
                                    case 9: objHardware.OHLS = objStatus; break;
                                    case 10: objHardware.EntryLoop = objStatus; break;
                                    case 11: objHardware.IR = objStatus; break;
                                    case 12: objHardware.H1 = objStatus; break;
                                    case 13: objHardware.H2 = objStatus; break;
                                    case 14: objHardware.H3 = objStatus; break;
                                    case 15: objHardware.H4 = objStatus; break;
                                    case 16: objHardware.Ax1 = objStatus; break;
                                    case 17: objHardware.Ax2 = objStatus; break;
                                    case 18: objHardware.Dw1 = objStatus; break;
                                    case 19: objHardware.Dw2 = objStatus; break;
                                    case 20: objHardware.Traffic = objStatus; break;
                                    case 21: objHardware.UFD = objStatus; break;
                                    case 22: objHardware.SCR = objStatus; break;
                                    case 23: objHardware.BCR = objStatus; break;
                                    case 24: objHardware.Alarm = objStatus; break;
                                    case 25: objHardware.WIM = objStatus; break;
                                }
                            }
                            catch (Exception ex)
                            {
                                // A bad row is logged and skipped; only its own device stays
                                // null, and the monitor loop then throws when it reaches it.
                                RalleLor.CRIMS.Server.Helper.WriteLog("Failed in GetHardware(). Error: " + ex.Message);
                                continue;
                            }
                        }

                        objHardwareList.Add(objHardware);
                        
                    }

                    // Read from the first row of the third set. If that set is empty, this throws
                    // after all lanes were added, and the three defaults are kept.
                    plazaId = Convert.ToInt32(ds.Tables[2].Rows[0]["PlazaId"]);
                    projectId = Convert.ToInt32(ds.Tables[2].Rows[0]["ProjectId"]);
                    UpdateDowntimeEvery = Convert.ToInt32(ds.Tables[2].Rows[0]["UpdateDowntimeEvery"]);
                }
            }
            catch(Exception ex)
            {
                RalleLor.CRIMS.Server.Helper.WriteLog("Failed in GetHardware(). Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Exceptions are logged and swallowed. Callers change IsDown whether or not the write
        /// worked, so a failed write is not tried again.
        /// </summary>
        private static void SaveOrUpdate(int laneId, int hardwareId, string hardwareName, bool isDown, bool isInput = false)
        {
            try
            {
                // A down opens a period of this lane and device; an up closes the open one.
                List<RalleLor.CRIMS.Server.Helper.Parameter> parameters = new List<RalleLor.CRIMS.Server.Helper.Parameter>
                {
                    new RalleLor.CRIMS.Server.Helper.Parameter { Param = "p_PlazaId", Value = plazaId.ToString(), DbType = "int32" },
                    new RalleLor.CRIMS.Server.Helper.Parameter { Param = "p_ProjectId", Value = projectId.ToString(), DbType = "int32" },
                    new RalleLor.CRIMS.Server.Helper.Parameter { Param = "p_LaneId", Value = laneId.ToString(), DbType = "int32" },
                    new RalleLor.CRIMS.Server.Helper.Parameter { Param = "p_SLAHardwareID", Value = hardwareId.ToString(), DbType = "int32" },
                    new RalleLor.CRIMS.Server.Helper.Parameter { Param = "p_Description", Value = hardwareName, DbType = "string" },
                    new RalleLor.CRIMS.Server.Helper.Parameter { Param = "p_IsDown", Value = isDown ? "1" : "0", DbType = "int32" }
                };
                // ExecuteSp adds the @ prefix to each p_ name.
                RalleLor.CRIMS.Server.Helper.ExecuteSp("usp_SLAHardwareDowntime_Save", parameters);

                // Passing -1 sends this line to the hourly SLA log file, without a client count.
                RalleLor.CRIMS.Server.Helper.WriteLog(string.Format("Lane {0} -> {1} is {2}", laneId, hardwareName, isDown ? "down" : "up"), -1);
            }
            catch (Exception ex)
            {
                RalleLor.CRIMS.Server.Helper.WriteLog("Failed in SaveOrUpdate(). Error: " + ex.Message);
            }

        }

        /// <summary>
        /// Output devices report a healthy flag: "True" means working, and anything else,
        /// unparsable text included, counts as failing. UpdateTime moves to now on each good
        /// report, so it holds the last time the device was seen working.
        /// </summary>
        private static void VerifyOutputHardwareDown(Status obj, int laneId, string isAttached, string currentStatus, DateTime lastReceivedTime)
        {
            if (IsHardwareAttachedToLane(isAttached))
            {
                bool currentState = IsDown(currentStatus);
                if (currentState.Equals(false))
                    obj.UpdateTime = DateTime.Now;

                // Nothing is recorded while the reported state and the stored state agree.
                if (currentState != obj.IsDown)
                {
                    // Down is recorded only after failure reports have lasted longer than the
                    // interval. For example, with a last good report at 10:00 and 5 minutes, the
                    // device goes down on the first pass after 10:05.
                    if (obj.IsDown.Equals(false) && obj.UpdateTime < DateTime.Now.AddMinutes(-UpdateDowntimeEvery))
                    {
                        obj.IsDown = true;
                        SaveOrUpdate(laneId, obj.HardwareId, obj.Description, true);
                    }
                    else if (obj.IsDown.Equals(true) && obj.UpdateTime > lastReceivedTime)
                    {
                        // A good report in this pass has just set UpdateTime to now, which is
                        // normally later than the message stamp, so a single good report brings
                        // the device back up.
                        obj.IsDown = false;
                        SaveOrUpdate(laneId, obj.HardwareId, obj.Description, false);
                    }
                }
            }
            else
            {
                // A detached device keeps its IsDown value. The notice is logged only once, since
                // nothing in this class sets IsAttached back to true.
                if (obj.IsAttached)
                {
                    obj.IsAttached = false;
                    RalleLor.CRIMS.Server.Helper.WriteLog(string.Format("Lane {0} -> {1} is not attached to Lane", laneId, obj.Description));
                }
            }
        }

        /// <summary>
        /// Input sensors count as down when they stay away from DefaultState, because UpdateTime is
        /// refreshed only while the reading equals it. For example, with DefaultState false, a loop
        /// reading "True" for longer than the interval is recorded down. Unlike outputs, this test
        /// runs on every pass, not only when the reading and the stored state differ.
        /// </summary>
        private static void VerifyInputHardwareDown(Status obj, int laneId, string isAttached, string currentStatus, DateTime lastReceivedTime)
        {
            if (IsHardwareAttachedToLane(isAttached))
            {

                if (obj.DefaultState.Equals(IsSensorHigh(currentStatus)))
                    obj.UpdateTime = DateTime.Now;

                if (obj.IsDown.Equals(false) && obj.UpdateTime < DateTime.Now.AddMinutes(-UpdateDowntimeEvery))
                {
                    SaveOrUpdate(laneId, obj.HardwareId, obj.Description, true);
                    obj.IsDown = true;
                }
                else if (obj.IsDown.Equals(true) && obj.UpdateTime > lastReceivedTime)
                {
                    // Recovers once a reading at DefaultState has refreshed UpdateTime past the
                    // message stamp.
                    SaveOrUpdate(laneId, obj.HardwareId, obj.Description, false);
                    obj.IsDown = false;
                }
            }
            else
            {
                if (obj.IsAttached)
                {
                    obj.IsAttached = false;
                    RalleLor.CRIMS.Server.Helper.WriteLog(string.Format("Lane {0} -> {1} is not attached to Lane", laneId, obj.Description));
                }
            }
        }

        /// <summary>
        /// Parses the healthy flag and inverts it. "true" or "false" in any letter case, with
        /// surrounding spaces, parse; null or any other text yields true, meaning down.
        /// </summary>
        private static bool IsDown(string input)
        {
            bool result = true;
            try
            {
                result = !bool.Parse(input.Trim());
            }
            catch
            {

            }

            return result;
        }

        /// <summary>
        /// Null or unparsable text counts as attached.
        /// </summary>
        private static bool IsHardwareAttachedToLane(string input)
        {
            bool result = true;
            try
            {
                result = bool.Parse(input.Trim());
            }
            catch
            {

            }

            return result;
        }

        /// <summary>
        /// Null or unparsable text counts as high.
        /// </summary>
        private static bool IsSensorHigh(string input)
        {
            bool result = true;
            try
            {
                result = bool.Parse(input.Trim());
            }
            catch
            {

            }

            return result;
        }

    }

    /// <summary>
    /// One lane's devices, filled by GetHardware according to SLAHardwareID 1 to 25. A property
    /// stays null if its definition row is missing or failed to load.
    /// </summary>
    public class Hardware
    {
        public int LaneId { get; set; }

        public DateTime? LastUpdateTime { get; set; }
        public Status TCL { get; set; }
        public Status RFID { get; set; }
        public Status AVC { get; set; }
        public Status Barrier { get; set; }
        public Status Keyboard { get; set; }
        public Status Printer { get; set; }
        public Status LPR { get; set; }
        public Status ICC { get; set; }
        public Status OHLS { get; set; }
        public Status EntryLoop { get; set; }
        public Status IR { get; set; }
        public Status H1 { get; set; }
        public Status H2 { get; set; }
        public Status H3 { get; set; }
        public Status H4 { get; set; }
        public Status Ax1 { get; set; }
        public Status Ax2 { get; set; }
        public Status Dw1 { get; set; }
        public Status Dw2 { get; set; }
        public Status Traffic { get; set; }
        public Status UFD { get; set; }
        public Status SCR { get; set; }
        public Status BCR { get; set; }
        public Status Alarm { get; set; }
        public Status WIM { get; set; }
    }

    /// <summary>
    /// Per-lane, per-device state that the monitor changes in place. UpdateTime is the last good
    /// moment for outputs and inputs, and the last good pass for TCL.
    /// </summary>
    public class Status
    {
        public int HardwareId { get; set; }
        public string Description { get; set; }
        public bool IsDown { get; set; }
        public DateTime UpdateTime { get; set; }
        public bool IsCritical { get; set; }
        public string IOType { get; set; }
        public bool DefaultState { get; set; }
        public bool IsAttached { get; set; }

    }

    public enum HardwareType
    {
        Input,
        Output,
        Control
    }

    /// <summary>
    /// The latest status received from one lane. UpdateTime is its stamp, and both data strings
    /// hold slash-separated fields that are read by position.
    /// </summary>
    public class HardwareStatusFromLane
    {
        public int LaneId { get; set; }
        public DateTime UpdateTime { get; set; }
        public string DataFromLane { get; set; }

        public string DataFromAvc { get; set; }
    }

    public class lanedowntime
    {
        public int laneid { get; set; }
        public bool status { get; set; }
        public DateTime time { get; set; }
    }
}
