/*
 * Lists log categories; Ignore is -1, so Info starts at 0.
 */
namespace Server.Tools
{
    public enum LogTypes
    {
        Ignore = -1,
        Info,
        Warning,
        Error,

        SQL,
        Pay,
        SidInfo
    }
}
