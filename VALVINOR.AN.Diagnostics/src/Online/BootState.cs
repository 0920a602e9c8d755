namespace VALVINOR.AN.Diagnostics.Online
{
    /// <summary>
    /// Boot state of a target. StartUp … Ready are the values of the SNMP variable arBootPhase;
    /// ReadyRun, ReadyService and ReadyDiagnose are Ready plus the SNMP variable arState (1 run, 2 service, 3 diagnose).
    /// Undefined, Error, Routed and Offline are never sent by SNMP.
    /// </summary>
    public enum BootState
    {
        Undefined = -3,
        Error = -2,
        Routed = -1,
        Offline = 0,
        StartUp = 10,
        Firmware = 20,
        InitUp = 30,
        BootAR = 40,
        Ready = 50,
        ReadyRun = 51,
        ReadyService = 52,
        ReadyDiagnose = 53
    }
}
