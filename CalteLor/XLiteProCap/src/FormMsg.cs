namespace Dratabex_Grundclient.Func
{
    /// <summary>
    /// Meldungsnummern (SprachDatenbank.xml, Messages), die der Code über den Namen anspricht
    /// </summary>
    public enum FormMsg : short
    {
        msg_exc_drawimage = 5,
        msg_recpatherr = 27,
        msg_usediterror = 28,
        msg_recdelerr = 49
    }
}
