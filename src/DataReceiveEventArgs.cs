/*
 * Carries one datagram's sender endpoint and bytes to DataReceive handlers; the byte array is
 * stored as given, without copying.
 */
namespace libnet
{
    public class DataReceiveEventArgs : System.EventArgs
    {
        public DataReceiveEventArgs(System.Net.IPEndPoint remoteEP, byte[] data)
        {
            RemoteEP = remoteEP;
            Data = data;
        }
        public System.Net.IPEndPoint RemoteEP { get; private set; }
        public byte[] Data { get; private set; }
    }
}
