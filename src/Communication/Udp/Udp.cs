using System;
using System.Net;
using System.Net.Sockets;
using Torlero.CSharp.Common.Log;

namespace Torlero.CSharp.Common.Communication.Udp
{
    /// <summary>
    /// One UdpClient and one background receive thread per instance. The thread is created in the
    /// constructor and Thread.Start can run only once, so an instance cannot be restarted.
    /// </summary>
    public class Udp
    {
        #region delegate and event
        public delegate void EventHandle(byte[] readBuffer, int recvCnt, EndPoint remote);
        public event EventHandle DataReceived;
        #endregion
        #region private fields
        /// <summary>
        /// the work thread
        /// </summary>
        private System.Threading.Thread m_workThread;
        /// <summary>
        /// the remote ep
        /// </summary>
        private EndPoint _remote;
        //new buffer 1024
        private byte[] data = new byte[1024];
        /// <summary>
        /// recv count
        /// </summary>
        private int recvCnt = 0;
        /// <summary>
        /// udp client
        /// </summary>
        private UdpClient _udpClient;
        #endregion
        #region ctor
        /// <summary>
        /// header of Udp class
        /// </summary>
        public Udp()
        {
            this.m_workThread = new System.Threading.Thread(this.Run);
            // A background thread does not keep the process alive on exit.
            this.m_workThread.IsBackground = true;
        }
        #endregion
        #region public methods
        public void SetRemote(string remoteIp, int remotePort)
        {
            // IPAddress.Parse accepts only an address literal, not a host name, and throws
            // FormatException on bad text.
            _remote = new IPEndPoint(IPAddress.Parse(remoteIp), remotePort);
        }
        /// <summary>
        /// Start the udp source
        /// Construct the UdpClient with localip and port
        /// Start the work thread especially for receiving data
        /// </summary>
        /// <param name="localIp"></param>
        /// <param name="localPort"></param>
        public void Start(string localIp, int localPort)
        {
            // Parse and bind failures reach the caller; the worker thread then never starts.
            this._udpClient = new UdpClient(new IPEndPoint(IPAddress.Parse(localIp), localPort));
            // The thread starts only after the client exists, so Run never sees a null client.
            m_workThread.Start();
        }

        /// <summary>
        /// stop method
        /// abort the work thread
        /// clsoe the udpclient when the work thread is aborted
        /// set the flag to indicate the end point 
        /// </summary>
        public void Stop()
        {
            // Abort raises ThreadAbortException in Run. It is logged there and rethrown at the end
            // of the catch, which ends the loop. The client is closed after that, if Start made one.
            m_workThread.Abort();
            this._udpClient?.Close();
        }
        #endregion
        #region private thread
        /// <summary>
        /// Run method
        /// this is a infinit loop method to receive data from udp source
        /// if data is got while invoke the DataReceived which is bind to app business centre
        /// </summary>
        private void Run()
        {
            while (true)
            {
                try
                {
                    IPEndPoint remote = null;
                    // Receive blocks until one whole datagram arrives and fills remote with its
                    // sender.
                    byte[] recv = this._udpClient.Receive(ref remote);
                    if (this.DataReceived != null)
                    {
                        // Subscribers run on the worker thread, not on the caller's thread.
                        this.DataReceived(recv, recv.Length, remote);
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and the loop keeps receiving.
                    Log.Log.LogError("Udp error: ");
                    Log.Log.LogException(ex);
                }
            }
        }

        #endregion
        #region Send method
        /// <summary>
        /// SEND method specified destination endpoint
        /// it is possible when one udp source sent data to many different endpoints
        /// use UdpClient method-Send！
        /// </summary>
        /// <param name="to"></param>
        /// <param name="sendData"></param>
        /// <param name="sendCnt"></param>
        public void Send(EndPoint to, byte[] sendData, int sendCnt)
        {
            // A null destination sends nothing. A non-IPEndPoint destination throws
            // InvalidCastException on the cast.
            if (to != null)
            {
                this._udpClient.Send(sendData, sendCnt, (IPEndPoint)to);
            }
        }

        /// <summary>
        /// SEND method specified destination endpoint
        /// it is possible when one udp source sent data to many different endpoints
        /// use UdpClient method-Send！
        /// </summary>
        /// <param name="sendData"></param>
        /// <param name="sendCnt"></param>
        public void Send(byte[] sendData, int sendCnt)
        {
            // Without SetRemote, this send is dropped silently.
            if (_remote != null)
            {
                this._udpClient.Send(sendData, sendCnt, (IPEndPoint)_remote);
            }
        }
        #endregion
    }
}
