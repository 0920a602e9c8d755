namespace VALVINOR.AN.Diagnostics.OnlineCommunication
{
    /// <summary>
    /// Die PVI-Linie, über die die CPU verbunden wird.
    /// </summary>
    public enum PviLine
    {
        INA,
        ANSL,
        Automatic_ANSL_INA
    }
}
