using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace RalleLor.CRIMS.Server.Tests
{
    [Collection("hub")]
    public class DowntimeTests
    {
        private readonly string url;

        public DowntimeTests(HubFixture fixture)
        {
            url = fixture.Url;
        }

        /// <summary>
        /// A lane report as the SLA monitor reads it: the lane id and 65 more fields, every device
        /// attached and working unless a field is given.
        /// </summary>
        private static string Report(int laneId, int field = 0, string value = null)
        {
            string[] fields = Enumerable.Repeat("True", 66).ToArray();
            fields[0] = laneId.ToString();
            if (value != null)
                fields[field] = value;
            return string.Join("/", fields);
        }

        /// <summary>
        /// The log stays open for writing while it is read.
        /// </summary>
        private static string ReadShared(string path)
        {
            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        [Fact]
        public void ASilentLaneClosesAndItsNextResetOpensIt()
        {
            using (TestClient lane = new TestClient(url))
            {
                lane.Call<List<Client>>("Login", "lane-61", (int)CRIMSClientType.Lane);
                lane.Call("UnicastTextMessage", "", "61/reset", (int)MessageType.Reset);

                // The check runs once a minute.
                Assert.True(HubFixture.HasRows("select * from laneincidents where LaneID = 61 and Detail = 'Lane Close' and Status = " + (int)CRIMSIncidents.SystemFault, 90));
                Assert.True(HubFixture.HasRows("select * from lanehardwaredowntime where LaneID = 61 and Description = 'Lane Close' and UpTime is null"));

                // An incident's number holds its second: the opening must fall in a later one.
                Thread.Sleep(1100);
                lane.Call("UnicastTextMessage", "", "61/reset", (int)MessageType.Reset);
                Assert.True(HubFixture.HasRows("select * from laneincidents where LaneID = 61 and Detail = 'Lane Open' and Status = " + (int)CRIMSIncidents.SystemRecovery));
                Assert.True(HubFixture.HasRows("select * from lanehardwaredowntime where LaneID = 61 and UpTime is not null"));
            }
        }

        [Fact]
        public void TheMonitorRecordsALaneControllerDownAndUp()
        {
            Assert.True(HubFixture.HasRows("select * from slahardwaredowntime where LaneId = 52 and SLAHardwareID = 1 and UpTime is null"));
            using (TestClient lane = new TestClient(url))
            {
                lane.Call<List<Client>>("Login", "lane-52", (int)CRIMSClientType.Lane);
                lane.Call("UnicastTextMessage", "", Report(52), (int)MessageType.Reset);

                Assert.True(HubFixture.HasRows("select * from slahardwaredowntime where LaneId = 52 and SLAHardwareID = 1 and UpTime is not null"));
                Assert.True(HubFixture.Eventually(() => Directory.GetFiles("logs", "SLALog_*.txt").Any(f => ReadShared(f).Contains("Lane 52 -> TCL is up"))));
            }
        }

        [Fact]
        public void TheMonitorRecordsAnAttachedPrinterThatDoesNotWork()
        {
            using (TestClient lane = new TestClient(url))
            {
                lane.Call<List<Client>>("Login", "lane-53", (int)CRIMSClientType.Lane);
                lane.Call("UnicastTextMessage", "", Report(53, 8, "False"), (int)MessageType.Reset);

                Assert.True(HubFixture.HasRows("select * from slahardwaredowntime where LaneId = 53 and SLAHardwareID = 6"));
            }
        }
    }
}
