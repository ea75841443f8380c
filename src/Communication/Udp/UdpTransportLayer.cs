using System;
using System.Net;
using Torlero.CSharp.Common.Helper;
using Torlero.CSharp.Common.Log;

namespace Torlero.CSharp.Common.Communication.Udp
{
    /// <summary>
    /// the Udp link layer
    /// just as a bridge connector between udp source and app business mainly
    /// </summary>
    public class UdpTransportLayer
    {
        #region private fields
        private Udp _udp;
        private System.Action<byte[], EndPoint> _RX;
        /// <summary>
        /// This is set by Start, once the socket is bound, and by Stop.
        /// </summary>
        public bool _isStopped = true;
         
        #endregion

        #region ctor
        /// <summary>
        /// ctor of UdpTransportLayer
        /// initialize  _RX action 
        /// </summary>
        /// <param name="RX"></param>
        public UdpTransportLayer(System.Action<byte[], EndPoint> RX)
        {
            _RX = RX;
        }
        #endregion
        #region methods
        /// <summary>
        /// Start the udp transport layer
        /// set local binded ip and port, and set remote peer ip and port
        /// construct the udp source
        /// bind the udpsource dataReceived event for receiving data from udp source
        /// </summary>
        /// <param name="localIp"></param>
        /// <param name="localPort"></param>
        /// <param name="remoteIp"></param>
        /// <param name="remotePort"></param>
        public  void Start(string localIp, int localPort,string remoteIp="",int remotePort=-1)
        {
            // A new Udp is made on every Start; any previous instance is stopped first.
            Stop();
            _udp = new Udp();
            _udp.DataReceived += US_DataReceived;
            // Both a remote IP and a port are needed for Send(byte[]) to reach anyone; without
            // them that overload sends nothing.
            if (remoteIp != "" && remotePort != -1)
            {
                _udp.SetRemote(remoteIp, remotePort);
            }
            _udp.Start(localIp, localPort);
            // Udp.Start throws on a bind failure, so false here means the socket is bound.
            _isStopped = false;
        }

        /// <summary>
        /// stop method do some akward clear work
        /// unbind the dataReceived event from US src
        /// set the flag to indicate the Link really stopped
        /// </summary>
        public  void Stop()
        {
            // Unhooking the event before stopping means a datagram arriving during shutdown is not
            // passed to the application.
            _isStopped = true;
            //clean GC 
            if (_udp != null)
            {
                _udp.DataReceived -= US_DataReceived;
                _udp.Stop();
            }
        }
        #endregion
        #region help methods
        /// <summary>
        /// decode the RX raw data, don't use lock, otherwise it will be problemetic
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="count"></param>
        /// <param name="from"></param>
        private void US_DataReceived(byte[] buffer,int count, EndPoint from)
        {
            // count equals the received datagram length, so the copy below takes the whole
            // datagram.
            if(buffer==null ||buffer.Length==0)
                return;
            //subbytes
            // The copy gives the handler an array it owns.
            //call the rx handle function
            _RX(Helper.Helper.SubBytes(buffer, 0,count), from);
        }
        /// <summary>
        /// decode the TX raw data
        /// send data through udp source binded RemoteEP
        /// </summary>
        /// <param name="buffer"></param> 
        public  void Send(byte[] buffer)
        {
            // Start must have been called first, otherwise _udp is null.
            _udp.Send(buffer, buffer.Length);
        }
        /// <summary>
        /// decode the TX raw data
        /// send data through udp source with specified RemoteEP
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="to"></param>
        public void Send(EndPoint to, byte[] buffer)
        {
            _udp.Send(to, buffer, buffer.Length);
        }
        #endregion
    }
}
