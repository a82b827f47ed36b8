namespace RalleLor.CRIMS
{
    /// <summary>
    /// The notifyType of a hub message.
    /// </summary>
    public enum MessageType
    {
        Reset = 0,
        Reload = 1,
        MTOReload = 2,
        AvcEscortStatus = 3,
        KeepAlive = 4,
        GetDriverList = 10,
        UpdateCrimsUpDown,
        TCVState
    }

    /// <summary>
    /// Stored as the Status of a lane incident and as the LaneConfigDtlID of a lane fault.
    /// </summary>
    public enum CRIMSIncidents
    {
        SystemFault = 1,
        SystemRecovery,
        AdminPerformAction
    }
}
