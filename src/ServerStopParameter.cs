/*
 * Carries no data; it is an empty parameter object for stopping the server.
 */
namespace TELVANEX.Server
{
    public class ServerStopParameter
    {
        public ServerStopParameter()
        {

        }
    }
}
