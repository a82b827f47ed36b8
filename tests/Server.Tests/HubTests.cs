using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace RalleLor.CRIMS.Server.Tests
{
    [Collection("hub")]
    public class HubTests
    {
        private readonly string url;

        public HubTests(HubFixture fixture)
        {
            url = fixture.Url;
        }

        [Fact]
        public void IndexAnswers()
        {
            using (TestClient client = new TestClient(url))
            {
                Assert.Equal("CRIMS service is running...", client.Call<string>("Index"));
            }
        }

        [Fact]
        public void LoginRegistersReturnsTheLanesAndTellsTheOthers()
        {
            using (TestClient desk = new TestClient(url))
            using (TestClient first = new TestClient(url))
            using (TestClient second = new TestClient(url))
            {
                desk.Call<List<Client>>("Login", "desk-login", (int)CRIMSClientType.CrimsNormal);
                List<Client> lanes = first.Call<List<Client>>("Login", "lane-login", (int)CRIMSClientType.Lane);
                Assert.DoesNotContain(lanes, c => c.Name == "lane-login" || c.Name == "desk-login");
                Assert.True(desk.Got("ParticipantLogin lane-login " + first.Id));

                second.Call<List<Client>>("Login", "lane-login", (int)CRIMSClientType.Lane);
                Assert.True(first.Got("ParticipantLogout lane-login"));
                Assert.True(desk.Got("ParticipantLogin lane-login " + second.Id));

                List<Client> query = desk.Call<List<Client>>("Login", "lane", (int)CRIMSClientType.Lane);
                Assert.Equal(second.Id, query.Single(c => c.Name == "lane-login").ID);
                Assert.DoesNotContain(desk.Call<List<Client>>("Login", "lane", (int)CRIMSClientType.Lane), c => c.Name == "lane");
            }
        }

        [Fact]
        public void LogoutByNameAndByStateUnregisters()
        {
            using (TestClient desk = new TestClient(url))
            using (TestClient byName = new TestClient(url))
            using (TestClient byState = new TestClient(url))
            {
                desk.Call<List<Client>>("Login", "desk-logout", (int)CRIMSClientType.CrimsNormal);
                byName.Call<List<Client>>("Login", "lane-byname", (int)CRIMSClientType.Lane);
                byState.Call<List<Client>>("Login", "lane-bystate", (int)CRIMSClientType.Lane);

                byName.Call("Logout", "lane-byname");
                byState.Call("Logout");

                Assert.True(desk.Got("ParticipantLogout lane-byname"));
                Assert.True(desk.Got("ParticipantLogout lane-bystate"));
                Assert.DoesNotContain(desk.Call<List<Client>>("Login", "lane", (int)CRIMSClientType.Lane), c => c.Name.StartsWith("lane-by"));
            }
        }

        [Fact]
        public void AStoppedClientIsADisconnectionToTheOthers()
        {
            using (TestClient desk = new TestClient(url))
            {
                desk.Call<List<Client>>("Login", "desk-disconnect", (int)CRIMSClientType.CrimsNormal);
                using (TestClient lane = new TestClient(url))
                {
                    lane.Call<List<Client>>("Login", "lane-disconnect", (int)CRIMSClientType.Lane);
                }
                Assert.True(desk.Got("ParticipantDisconnection lane-disconnect"));
            }
        }

        [Fact]
        public void CrimsUserUpAndDownReachTheLanes()
        {
            using (TestClient lane = new TestClient(url))
            using (TestClient crims = new TestClient(url))
            {
                lane.Call<List<Client>>("Login", "lane-crims", (int)CRIMSClientType.Lane);
                crims.Call<List<Client>>("Login", "crimsUser/7", (int)CRIMSClientType.CrimsHost);
                Assert.True(lane.Got("crimsUser 2/crimsUser/7 " + (int)MessageType.UpdateCrimsUpDown));

                crims.Call("Logout");
                Assert.True(lane.Got("crimsUser 0/crimsUser/7 " + (int)MessageType.UpdateCrimsUpDown));
            }
        }

        [Fact]
        public void UnicastTextMessageReachesItsRecipients()
        {
            using (TestClient desk = new TestClient(url))
            using (TestClient lane = new TestClient(url))
            using (TestClient driverLane = new TestClient(url))
            using (TestClient stranger = new TestClient(url))
            {
                desk.Call<List<Client>>("Login", "desk-unicast", (int)CRIMSClientType.CrimsNormal);
                lane.Call<List<Client>>("Login", "lane-unicast", (int)CRIMSClientType.Lane);
                driverLane.Call<List<Client>>("Login", "lane-9", (int)CRIMSClientType.Lane);

                for (int type = 0; type <= 4; type++)
                {
                    desk.Call("UnicastTextMessage", "", "71/x", type);
                    Assert.True(lane.Got("desk-unicast 71/x " + type));
                    Assert.True(driverLane.Got("desk-unicast 71/x " + type));
                }

                desk.Call("UnicastTextMessage", "", "drivers/9", (int)MessageType.GetDriverList);
                Assert.True(driverLane.Got("desk-unicast drivers/9 " + (int)MessageType.GetDriverList));

                // Neither an empty message nor a caller that never logged in is sent: the mark that
                // follows them is the next message the lane gets.
                int before = lane.Received.Count;
                desk.Call("UnicastTextMessage", "", "", (int)MessageType.Reload);
                stranger.Call("UnicastTextMessage", "", "71/stranger", (int)MessageType.Reload);
                lane.Call("UnicastTextMessage", "desk-unicast", "2/up", (int)MessageType.UpdateCrimsUpDown);
                Assert.True(desk.Got("lane-unicast 2/up " + (int)MessageType.UpdateCrimsUpDown));
                desk.Call("UnicastTextMessage", "", "71/mark", (int)MessageType.Reload);
                Assert.True(lane.Got("desk-unicast 71/mark 1"));
                Assert.Equal(before + 1, lane.Received.Count);
            }
        }
    }
}
