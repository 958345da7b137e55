/*
 * Carries one native message struct to handlers; its data array is shared rather than copied.
 */
namespace libnet
{
    public class tcpDataEventArgs : System.EventArgs
    {
        public tcpDataEventArgs(Cmtp.cmtp_msg msg) 
        {
            Msg = msg;
        }
        public Cmtp.cmtp_msg Msg { get; private set; }
    }
}
