/*
 * Writes lane incident and hardware downtime rows straight to MySQL through Helper's parameterized
 * queries, using the plaza and project ids from the app settings. The first InsertIncident adds a
 * lane incident under a shift number worked out from the hour, and skips the write when a non-zero
 * status equals the lane's latest stored one. The second opens or closes a downtime fault for a
 * lane, after reading that lane's newest downtime row. Both return false on every path; errors
 * only reach the log.
 */
using MySql.Data.MySqlClient;
using System;
using System.Configuration;
using System.Data;

namespace RalleLor.CRIMS.Incidents
{
    class IncidentEntry
    {
        /// <summary>
        /// Read once when the type loads; a missing or non-numeric setting makes the first use of
        /// the class throw.
        /// </summary>
        static int Plazaid = Convert.ToInt32(ConfigurationManager.AppSettings["PlazaId"].ToString());
        static int Projectid = Convert.ToInt32(ConfigurationManager.AppSettings["ProjectId"].ToString());
        private static readonly object locker = new object();

        public static bool InsertIncident(string str, string laneid, int status = 0)
        {

            int incidentid = 0;
            try
            {
                int shiftid = 0;


                // Shift by hour: before 08:00 is 1, 08:00 to 15:59 is 2, and from 16:00 on is 3.
                // For example, 15:59 gives 2 and 16:00 gives 3.
                if (DateTime.Now.Hour < 8)
                {
                    shiftid = 1;
                }
                else if (DateTime.Now.Hour >= 8 && DateTime.Now.Hour < 16)
                {
                    shiftid = 2;
                }
                else
                {
                    shiftid = 3;
                }

                // Every row written by this method uses incident id 4.
                incidentid = 4;

                // Built from a timestamp to the second, the plaza id, the lane padded to two
                // digits and the incident id padded to two. For example, plaza 1 and lane "7" give
                // the timestamp followed by "1", "07" and "04". Two calls for one lane within the
                // same second build the same number.
                string Laneincidentnumber = DateTime.Now.ToString("yyMMddHHmmss") + Plazaid.ToString() + laneid.PadLeft(2, '0') + incidentid.ToString().PadLeft(2, '0');
                // On a key clash, only Detail is replaced on the existing row.
                string Query = "INSERT INTO laneincidents (ProjectID,PlazaID,LaneIncidentNumber,LaneID,LIncidentID,IDateTime,ShiftID,Detail,IsCentralUpdate,Status)" +
                    "VALUES(@ProjectID,@PlazaID,@LaneIncidentNumber,@LaneID,@LIncidentID,@IDateTime," +
                    "@ShiftID,@Detail,'0',@Status) ON DUPLICATE KEY UPDATE Detail=@Detail;";

                // Status 0 always writes. A non-zero status is written only when it differs from
                // the status on this lane's latest incident-4 row, so repeats of the same state
                // are dropped.
                if (status > 0)
                {
                    DataTable dt = CRIMS.Server.Helper.GetDataTableByParameterizedQuery("select ifnull(Status,0) as Status,LIncidentID from laneincidents where LIncidentID=" + incidentid.ToString() + " and LaneID= @LaneID order by IDateTime desc limit 1;",
                        new MySqlParameter("@LaneID", laneid));
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        if (Convert.ToInt32(dt.Rows[0].ItemArray[0]).Equals(status))
                            Query = "";  //Skip Insert
                    }
                }
                if (Query.Length > 0)
                {
                    CRIMS.Server.Helper.GetDataTableByParameterizedQuery(Query,
                        new MySqlParameter("@ProjectID", Projectid.ToString()),
                        new MySqlParameter("@PlazaID", Plazaid.ToString()),
                        new MySqlParameter("@LaneIncidentNumber", Laneincidentnumber),
                        new MySqlParameter("@LaneID", laneid),
                        new MySqlParameter("@LIncidentID", incidentid.ToString()),
                        new MySqlParameter("@IDateTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")),
                        new MySqlParameter("@ShiftID", shiftid.ToString()),
                        new MySqlParameter("@Detail", str),
                        new MySqlParameter("@Status", status.ToString()));
                }
            }
            catch (Exception ex)
            {
                CRIMS.Server.Helper.WriteLog("InsertIncident(IncidentID=" + incidentid.ToString() + ") Error= " + ex.ToString());
            }

            return false;
        }

        public static bool InsertIncident(string str, string Type, int LaneConfigDtlID, bool IsDown, int LaneConfigID, string laneid)
        {

            int incidentid = 0;
            try
            {

                incidentid = 4;

                bool ack = true;

                if (ack)
                {

                    // Same pattern as the first overload, but the incident id is padded to three
                    // digits. The result fills both LaneHDwnID and FaultNumber.
                    string Laneincidentnumber = DateTime.Now.ToString("yyMMddHHmmss") + Plazaid.ToString() + laneid.PadLeft(2, '0') + incidentid.ToString().PadLeft(3, '0');

                    string Query = "";
                    MySqlParameter[] parameters = new MySqlParameter[0];

                    // Only the newest row for this lane and incident 4 decides what happens. NULL
                    // columns come back as empty strings through Convert.ToString.
                    DataTable dt = CRIMS.Server.Helper.GetDataTableByParameterizedQuery("select FaultNumber,UpTime,DownTime from lanehardwaredowntime where LIncidentID=" + incidentid.ToString() + " and LaneID= @LaneID order by DownTime desc limit 1;",
                        new MySqlParameter("@LaneID", laneid));

                    if (dt != null && dt.Rows.Count > 0)
                    {
                        string faultNumber = Convert.ToString(dt.Rows[0].ItemArray[0]); 
                        string upTime = Convert.ToString(dt.Rows[0].ItemArray[1]); 
                        string downTime = Convert.ToString(dt.Rows[0].ItemArray[2]);

                        // An up call closes the open fault, one with a down time and no up time,
                        // by stamping UpTime and setting Status to 2.
                        if (IsDown.Equals(false) && downTime.Length > 0 && upTime.Length.Equals(0)) //IsDown=0 && DownTime is not null && UpTime is null
                        {
                            CRIMS.Server.Helper.WriteLog("Data Fetched. FaultNumber = "+faultNumber+", DownTime="+downTime );
                            Query = "UPDATE lanehardwaredowntime set UpTime='" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "',Status=2,IsTfd=0 where FaultNumber=@FaultNumber;";
                            parameters = new MySqlParameter[] { new MySqlParameter("@FaultNumber", faultNumber) };

                        }
                        else  if (IsDown && downTime.Length > 0 && upTime.Length>0 ) //  Hw is down and DownTime is not null and uptime not null
                        {
                            // A down call after the last fault was closed opens a new one. A down
                            // call while a fault is still open matches neither branch and writes
                            // nothing.
                            Query = "INSERT INTO lanehardwaredowntime(ProjectID,PlazaID,LaneHDwnID,MTTFID,LaneID,TypeID,LaneConfigDtlID,Description,DownTime,FaultNumber,LIncidentID,Status,LaneConfigID,MTTSID,AddedDate,IsTfd)" +
                            "VALUES(@ProjectID,@PlazaID,@LaneIncidentNumber,'30',@LaneID,@TypeID,@LaneConfigDtlID,@Description,@DownTime," +
                           "@LaneIncidentNumber,@LIncidentID,'1',@LaneConfigID,'31',@AddedDate,'0');";
                            parameters = CreateDowntimeParameters(str, Type, LaneConfigDtlID, LaneConfigID, laneid, Laneincidentnumber, incidentid);

                        }
                    }
                    else if(IsDown)
                    {
                        // With no earlier row, a down call opens the first fault and an up call
                        // writes nothing.
                        Query = "INSERT INTO lanehardwaredowntime(ProjectID,PlazaID,LaneHDwnID,MTTFID,LaneID,TypeID,LaneConfigDtlID,Description,DownTime,FaultNumber,LIncidentID,Status,LaneConfigID,MTTSID,AddedDate,IsTfd)" +
                        "VALUES(@ProjectID,@PlazaID,@LaneIncidentNumber,'30',@LaneID,@TypeID,@LaneConfigDtlID,@Description,@DownTime," +
                       "@LaneIncidentNumber,@LIncidentID,'1',@LaneConfigID,'31',@AddedDate,'0');";
                        parameters = CreateDowntimeParameters(str, Type, LaneConfigDtlID, LaneConfigID, laneid, Laneincidentnumber, incidentid);
                    }

                    if (Query.Length > 0)
                    {
                        CRIMS.Server.Helper.GetDataTableByParameterizedQuery(Query, parameters);

                    }
                    else
                    {
                        // Reached whenever the state did not call for a write; a failed query
                        // throws instead.
                        CRIMS.Server.Helper.WriteLog("MySql Connection Down, Sql query=" + Query);
                    }
                }
            }
            catch (Exception ex)
            {
                CRIMS.Server.Helper.WriteLog("InsertIncident(IncidentID=" + incidentid.ToString() + ") Error= " + ex.ToString());
            }

            return false;
        }

        /// <summary>
        /// Shared by both insert paths. DownTime is stamped to the second and AddedDate to the
        /// millisecond, each read from the clock separately.
        /// </summary>
        private static MySqlParameter[] CreateDowntimeParameters(string str, string Type, int LaneConfigDtlID, int LaneConfigID, string laneid, string Laneincidentnumber, int incidentid)
        {
            return new MySqlParameter[]
            {
                new MySqlParameter("@ProjectID", Projectid.ToString()),
                new MySqlParameter("@PlazaID", Plazaid.ToString()),
                new MySqlParameter("@LaneIncidentNumber", Laneincidentnumber),
                new MySqlParameter("@LaneID", laneid),
                new MySqlParameter("@TypeID", Type),
                new MySqlParameter("@LaneConfigDtlID", LaneConfigDtlID.ToString()),
                new MySqlParameter("@Description", str),
                new MySqlParameter("@DownTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")),
                new MySqlParameter("@LIncidentID", incidentid.ToString()),
                new MySqlParameter("@LaneConfigID", LaneConfigID.ToString()),
                new MySqlParameter("@AddedDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"))
            };
        }
    }
}
