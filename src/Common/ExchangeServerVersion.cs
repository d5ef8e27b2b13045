namespace ZENMETRA.Common.Types.Mail
{
    /// <summary>
    /// Exchange server versions, with the members of the EWS ExchangeVersion in the same order.
    /// </summary>
    public enum ExchangeServerVersion
    {
        Exchange2007_SP1,
        Exchange2010,
        Exchange2010_SP1,
        Exchange2010_SP2,
        Exchange2013,
        Exchange2013_SP1
    }
}
