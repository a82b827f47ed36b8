/*
 * A SignalR hub that keeps a static registry of connected clients keyed by name, relays messages
 * between them, and watches lanes for downtime. Login adds a name with the caller's connection ID,
 * while Logout and OnDisconnected remove it. When the name's first segment before '/' is
 * "crimsUser", every lane is sent "2/" (up) or "0/" (down) plus that name. Reset messages from
 * lanes refresh a per-lane timestamp in downtimeStatusFromLanes. A single background thread
 * started by ThreadDowntime closes lanes that stay silent too long, and lanehardwaredowntime
 * reopens them when they report again.
 */
using System;
using Microsoft.AspNet.SignalR;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Runtime.CompilerServices;
using CRIMS;
using RalleLor.CRIMS.Incidents;
using System.Configuration;
using RalleLor.CRIMS;

namespace RalleLor.CRIMS.Server
{
    public class Hub : Hub<IClient>
    {
        /// <summary>
        /// Null until the first ThreadDowntime call and never reset afterwards, so at most one
        /// monitor thread runs per process.
        /// </summary>
        static Thread checkDownstatus = null;
        /// <summary>
        /// Static because SignalR creates a new hub instance per call; the value carries the
        /// connection ID used to address a named client.
        /// </summary>
        static ConcurrentDictionary<string, Client> clientList = new ConcurrentDictionary<string, Client>();
        public override Task OnDisconnected(bool stopCalled)
        {
            // When no entry has this connection ID, the default pair has a null Key and the
            // disconnect passes without notifications.
            string clientId = clientList.SingleOrDefault(c => c.Value.ID == Context.ConnectionId).Key;
            if (clientId != null)
            {
                Clients.Others.ParticipantDisconnection(clientId);
                // Only the segment before the first '/' is compared, so "crimsUser/2" matches and
                // lanes receive "0/crimsUser/2".
                if (clientId.Split('/')[0] == "crimsUser")
                {
                    NotifyCRIMSStatusToLanes("0/" + clientId);
                }
                clientList.TryRemove(clientId, out _);
                Helper.WriteLog("<> " + clientId + " disconnected [" + clientList.Count + "]");
            }

            return base.OnDisconnected(stopCalled);
        }

        public override Task OnReconnected()
        {
            // Reconnection keeps the existing registry entry and connection ID; lanes are only
            // told the service is up again with the "2/" prefix.
            string clientId = clientList.SingleOrDefault(c => c.Value.ID == Context.ConnectionId).Key;
            if (clientId != null)
            {
                Clients.Others.ParticipantReconnection(clientId);

                Helper.WriteLog("== " + clientId + " reconnected [" + clientList.Count + "]");

                if (clientId.Split('/')[0] == "crimsUser")
                {
                    NotifyCRIMSStatusToLanes("2/" + clientId);
                }
            }

            return base.OnReconnected();
        }

        public string Index()
        {
            return "CRIMS service is running...";
        }

        /// <summary>
        /// Only the value 1 enables the lane close/open handling for Reset messages.
        /// Configlanedowntime is the silence limit in minutes, defaulting to 2.
        /// </summary>
        static int ActivelaneDowntime = ConfigurationManager.AppSettings["ActivelaneDowntime"] == null ? 0 : Convert.ToInt32(ConfigurationManager.AppSettings["ActivelaneDowntime"]);

        static int Configlanedowntime = ConfigurationManager.AppSettings["Configlanedowntime"] == null ? 2 : Convert.ToInt32(ConfigurationManager.AppSettings["Configlanedowntime"]);

        /// <summary>
        /// Any value other than exactly "1", including a missing key, leaves the hardware status
        /// recording off.
        /// </summary>
        static bool ActivateDowntimeMonitor = ConfigurationManager.AppSettings["ActivateDowntimeMonitor"] == "1";

        /// <summary>
        /// Returns a snapshot of lane clients before the caller is added, or null when nothing was
        /// registered. A lane-type caller named "lane" only gets that list and is not registered.
        /// An existing name is logged out first, so the newest connection takes it over.
        /// </summary>
        public List<Client> Login(string client, int clientType = 0)
        {
            // Run this for Lane Close/Open Incidents
            ThreadDowntime();
            if (client == null) return null;
            if (clientType == (int)CRIMSClientType.Lane && client == "lane")
                return new List<Client>(clientList.Values.Where(x => x.Type == (int)CRIMSClientType.Lane));

            if (clientList.ContainsKey(client))
            {
                Logout(client);
            }
            // This is false only if another call re-added the same name between Logout and here.
            if (!clientList.ContainsKey(client))
            {
                
                // Taken before TryAdd, so a lane that logs in does not find itself in the returned
                // list.
                List<Client> idList = new List<Client>(clientList.Values.Where(x => x.Type == (int)CRIMSClientType.Lane));
                Client toAdd = new Client { Name = client, ID = Context.ConnectionId, Type = clientType };
                bool added = clientList.TryAdd(client, toAdd);
                if (!added) return null;
                // Stored in the connection's round-trip state; the parameterless Logout and
                // UnicastTextMessage read it back as the caller's name.
                Clients.CallerState.UserName = client;
                Clients.Others.ParticipantLogin(toAdd);

                //Notify lane or AVC crims service up
                if (client.Split('/')[0] == "crimsUser")
                    NotifyCRIMSStatusToLanes("2/" + client);

                Helper.WriteLog("++ " + client + " registered [" + clientList.Count + "]");
                
                return idList;

            }

            Helper.WriteLog("++ " + client + " already registered");
            
            return null;
        }

        /// <summary>
        /// Logs out by explicit name, as Login does to replace a connection. Others are told of the
        /// logout even if the name was not registered. A null name makes Split throw, which is
        /// caught and logged.
        /// </summary>
        public void Logout(string name)
        {
            try
            {
                //Notify lane or AVC crims service down
                if (name.Split('/')[0] == "crimsUser")
                    NotifyCRIMSStatusToLanes("0/" + name);

                clientList.TryRemove(name, out _);

                Clients.Others.ParticipantLogout(name);
                Helper.WriteLog("-- " + name + " unregistered [" + clientList.Count + "]");
            }
            catch (Exception ex)
            {
                Helper.WriteLog("Unregistered Error: " + ex.Message);
            }
        }

        public void Logout()
        {
            try
            {
                // The caller is identified only by the name saved at login; with no name stored,
                // nothing is removed or broadcast.
                var name = Clients.CallerState.UserName;

                if (!String.IsNullOrEmpty(name))
                {
                    //Notify lane or AVC crims service down
                    if (name.Split('/')[0] == "crimsUser")
                        NotifyCRIMSStatusToLanes("0/" + name);

                    clientList.TryRemove(name, out Client _);

                    Clients.Others.ParticipantLogout(name);
                    Helper.WriteLog("-- " + name + " unregistered [" + clientList.Count + "]");
                }
            }
            catch (Exception ex)
            {
                Helper.WriteLog("Unregistered Error: " + ex.Message);
            }
        }

        //notify lane or AVC crims service status
        private void NotifyCRIMSStatusToLanes(string isUp)
        {
            // ToList takes a snapshot, so clients added or removed during sending do not disturb
            // the loop.
            var lanes = clientList.Where(c => c.Value.Type == (int)CRIMSClientType.Lane).ToList();

            foreach (var lane in lanes)
            {
                try
                {
                    // If the lane was removed after the snapshot, laneunicast is null and the send
                    // throws. The empty catch skips that lane and continues with the rest.
                    clientList.TryGetValue(lane.Value.Name, out Client laneunicast);

                    Clients.Client(laneunicast.ID).UnicastTextMessage("crimsUser", isUp, (int)MessageType.UpdateCrimsUpDown);

                    // The status word comes from the first segment: "0" logs down, and any other
                    // value logs running.
                    Helper.WriteLog("== Resent crims status " + (isUp.Split('/')[0] != "0" ? "running" : "down") + " to " + lane.Value.Name);
                    
                }
                catch { }
            }
        }

        /// <summary>
        /// Acts only for a caller that has logged in and sent non-empty data. Message types 0–4 go
        /// to every lane with the sender's name, and types not listed are ignored. Exceptions are
        /// logged and not rethrown.
        /// </summary>
        public void UnicastTextMessage(string recipient, string eventData, int notifyType)
        {
            var sender = Clients.CallerState.UserName;

            if (!String.IsNullOrEmpty(sender) && !String.IsNullOrEmpty(eventData) && clientList.Count >= 1)
            {
                try
                {
                    switch (notifyType)
                    {
                        case (int)MessageType.Reset: //0
                        case (int)MessageType.Reload: //1
                        case (int)MessageType.MTOReload: //2
                        case (int)MessageType.AvcEscortStatus: //3
                        case (int)MessageType.KeepAlive: //4
                            var clientData = clientList.Where(c => c.Value.Type == (int)CRIMSClientType.Lane).ToList(); //Also send message to Lane
                            foreach (var client in clientData)
                            {
                                clientList.TryGetValue(client.Value.Name, out Client laneunicast);
                                Clients.Client(laneunicast.ID).UnicastTextMessage(sender, eventData, notifyType);
                            }
                            // A Reset also refreshes the lane's hardware status entry, stored as
                            // lane data.
                            if (notifyType.Equals((int)MessageType.Reset))
                            {
                                if (ActivateDowntimeMonitor)
                                {
                                    AddToDowntimeQueue(eventData, isDataFromLane: true);
                                }
                            }
                            //Reduce log file size
                            if (notifyType.Equals((int)MessageType.Reload) || notifyType.Equals((int)MessageType.MTOReload) || notifyType.Equals((int)MessageType.KeepAlive))
                                     
                                Helper.WriteLog("Received request: " + eventData);

                            //added new handling if any lanes hardware downtime check if its open/close
                            //for lane section
                            if (ActivelaneDowntime.Equals(1) && notifyType.Equals((int)MessageType.Reset))
                            {
                                // For eventData "5/…", lane 5's timestamp is refreshed or
                                // reopened. ThreadDowntime ensures the monitor thread exists to
                                // close it later.
                                lanehardwaredowntime(eventData);
                                ThreadDowntime(); // Run this for Lane Close/Open Incidents
                            }
                            break;
                        case (int)MessageType.GetDriverList: //10
                            // The lane ID is the second segment: "x/7" looks up "lane-7". Data
                            // without a '/' throws and is logged by the outer catch.
                            string driverlaneid = eventData.Split('/')[1];
                            clientList.TryGetValue("lane-" + driverlaneid, out Client driver);

                            if (driver != null)
                            {
                                Clients.Client(driver.ID).UnicastTextMessage(sender, eventData, notifyType);
                            }
                            Helper.WriteLog("Response lane request: " + eventData);
                            break;
                        case (int)MessageType.UpdateCrimsUpDown:
                            // Sent only to the named recipient. An unknown name leaves
                            // unicastClient null, and the resulting exception is logged.
                            clientList.TryGetValue(recipient, out Client unicastClient);

                            Clients.Client(unicastClient.ID).UnicastTextMessage(sender, eventData, notifyType);
                            break;
                        case (int)MessageType.TCVState:
                            if (ActivateDowntimeMonitor)
                            {
                                AddToDowntimeQueue(eventData, isDataFromLane: true);
                            }
                            break;
                    }

                }
                catch (Exception ex)
                {
                    Helper.WriteLog("UnicastTextMessage Error: " + ex.Message);
                }
            }
        }
      
        //detect hardware down time
        private void AddToDowntimeQueue(string eventData, bool isDataFromLane = true)
        {
            try
            {

                var laneId = Convert.ToInt32(eventData.Split('/')[0]);
                // The lock object is shared with the HardwareDowntime list, so updates here do not
                // interleave with other users of that list.
                lock (HardwareDowntime.statusLock)
                {
                    var laneStatus = HardwareDowntime.objHardwareStatusFromLanes.Where(x => x.LaneId.Equals(laneId))
                   .FirstOrDefault();

                    if (laneStatus != null)
                    {
                        laneStatus.UpdateTime = DateTime.Now;
                        if (isDataFromLane.Equals(true))
                            laneStatus.DataFromLane = eventData;
                        else
                            laneStatus.DataFromAvc = eventData;
                    }
                    else
                    {
                        var newItem = new HardwareStatusFromLane
                        {
                            LaneId = laneId,
                            UpdateTime = DateTime.Now,
                            DataFromLane = isDataFromLane.Equals(true) ? eventData : "",
                            DataFromAvc = isDataFromLane.Equals(false) ? eventData : ""
                        };
                        HardwareDowntime.objHardwareStatusFromLanes.Add(newItem);
                    }
                }
            }
            catch (Exception ex)
            {
                Helper.WriteLog("AddToDowntimeQueue Error: " + ex.Message);
            }
        }

        //added new handling if any lanes hardware downtime
        public void lanehardwaredowntime(string eventData)
        {
            try
            {
                int laneId = Convert.ToInt32(eventData.Split('/')[0]);

                // Locks the same list object as checkDownTimestatus, so a scan never runs while an
                // entry is being changed.
                lock (downtimeStatusFromLanes)
                {
                    var downtimestatus = downtimeStatusFromLanes.Where(x => x.laneid.Equals(laneId)).FirstOrDefault();


                    if (downtimestatus != null)
                    {
                        /*If Status is True for lane downtime then update the time*/
                        if (downtimestatus.status.Equals(true))
                        {
                            downtimestatus.time = DateTime.Now;
                        }
                        /*If Status FALSE then open the lane again*/
                        else if (downtimestatus.status.Equals(false))
                        {
                            downtimestatus.time = DateTime.Now;
                            downtimestatus.status = true;
                            IncidentEntry.InsertIncident("Lane Open", downtimestatus.laneid.ToString(), (int)CRIMSIncidents.SystemRecovery);
                            IncidentEntry.InsertIncident("Lane Open", "1", (int)CRIMSIncidents.AdminPerformAction, false, 0, downtimestatus.laneid.ToString());
                        }
                    }
                    else //Then add new item to the list
                    {
                        /*First item to add the list when the lane offline on the first right
                         *Default status true*/
                        downtimeStatusFromLanes.Add(new lanedowntime { laneid = laneId, status = true, time = DateTime.Now });
                    }
                }
            }
            
            catch (Exception ex)
            {
                Helper.WriteLog("LanehardwareDowntime Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Entries are added per lane ID but never removed; the list is shared between hub calls
        /// and the monitor thread.
        /// </summary>
        public static List<global::CRIMS.lanedowntime> downtimeStatusFromLanes = new List<global::CRIMS.lanedowntime>();

        #region plain lane downtime detection
        /// <summary>
        /// Synchronized on a static method locks the type, so two first callers cannot both see
        /// null and start two threads.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void ThreadDowntime()
        {
            try
            {
                if (checkDownstatus == null)
                {
                    checkDownstatus = new Thread(new ThreadStart(checkDownTimestatus));
                    checkDownstatus.IsBackground = true;
                    checkDownstatus.Start();
                }
            }
            catch (Exception ex)
            {

                Helper.WriteLog("Problem in start thread = =" + ex.Message);
            }

        }
        /// <summary>
        /// Loops forever on a background thread, so the process can exit without it. Every 60
        /// seconds it closes open lanes silent for longer than Configlanedowntime minutes. With the
        /// limit at 2, a lane last heard from 150 seconds ago gives 2.5 &gt; 2 and is closed.
        /// Detection can therefore lag up to about a minute past the limit.
        /// </summary>
        private static void checkDownTimestatus()
        {
            while (true)
            {
                try
                {
                    lock (downtimeStatusFromLanes)
                    {
                        foreach (lanedowntime obj in downtimeStatusFromLanes)
                        {
                            if (obj.status.Equals(true))
                            {
                                if ((DateTime.Now - obj.time).TotalMinutes > Configlanedowntime)
                                {
                                    IncidentEntry.InsertIncident("Lane Close", obj.laneid.ToString(), (int)CRIMSIncidents.SystemFault);
                                    IncidentEntry.InsertIncident("Lane Close", "1", (int)CRIMSIncidents.AdminPerformAction, true, 0, obj.laneid.ToString());
                                    
                                    // Marking the lane closed means the close incidents are raised
                                    // once, until lanehardwaredowntime reopens it.
                                    obj.status = false;
                                }
                            }

                        }
                    }

                }
                catch (Exception ex)
                {
                    Helper.WriteLog("Check status of LanehardwareDowntime Error: " + ex.Message);
                }
                // The sleep is outside the lock, so hub calls can update entries between scans.
                Thread.Sleep(TimeSpan.FromSeconds(60));
            }
        }
        #endregion
    }
}
