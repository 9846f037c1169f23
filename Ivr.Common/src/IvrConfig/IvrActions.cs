namespace Ivr.Common.IvrConfig
{
    public enum IvrActions
    {
        /// <summary>
        /// Invalid is 0, so an unset action reads as Invalid. Values follow declaration order, so
        /// inserting a member shifts every later number.
        /// </summary>
        Invalid = 0,
        Accept,
        Disconnect,
        Menu,
        Transfer, // transfer a call - to other ext or to pstn, blind or supervised
        PlayPrompt,
        Rgs,
        CheckHolidayBH,
        ChangeConfig,
        Script,
        CallOut,
        Connect, // connect two calls made to other persons
        SendDtmf,
        Record,

        TempDevel1,
        TempDevel2,
        TempDevel3,
        TempDevel4

    }
}
