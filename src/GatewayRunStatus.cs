/*
 * Lists the outcomes a gateway run can report, with None as zero.
 */
namespace TELVANEX.Server
{
    public enum GatewayRunStatus
    {
        None = 0,
        Completed = 1,
        Error = 2,
        TimeoutError = 3,
    }
}
