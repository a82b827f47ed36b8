namespace RalleLor.CRIMS.Server
{
    public enum CRIMSClientType
    {
        Lane,
        CrimsNormal,
        CrimsHost,
        Other
    }

    /// <summary>
    /// A messaging-hub participant; Type holds an int, not a CRIMSClientType value.
    /// </summary>
    public class Client
    {
        public string Name { get; set; }
        public string ID { get; set; }
        public byte[] Photo { get; set; }
        public int Type { get; set; }
    }

    /// <summary>
    /// A notification sent through the hub, tied to a single lane by LaneId.
    /// </summary>
    public class NotifyData
    {
        public int NotifyType { get; set; }
        public string Data { get; set; }
        public bool Status { get; set; }
        public int LaneId { get; set; }
    }
}
