using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Xml.Serialization;
using System.IO;
using WelsaLor.Utilities;
using System.Collections.Specialized;

namespace WelsaLor.SynolixConn
{
    /// <summary>
    /// Manages a set of Synolix Connections.
    /// Creates new connections, and closes them.
    /// </summary>
    public class SynolixConnectionManager
    {
        #region fields
        private Logger logger;
        private static readonly string STANDALONE_WSID = System.Environment.MachineName;
        private const String OPERATION_MODE_STANDALONE = "standalone";
        private const String OPERATION_MODE_SERVER_AND_WORKSTATION = "serverAndWorkstation";
        private const String POIPROXY_WSID_KEY = "workstationId";
        private const String POIPROXY_LANE_KEY = "laneId";

        // Open connections, keyed by workstation and lane.
        private Dictionary<String, SynolixConnection> synolixDict;

        private static String operationMode = ConfigurationManagerEx.GetStringSetting("operationMode", OPERATION_MODE_STANDALONE);

        #endregion

        /// <summary>
        /// In standalone mode every connection maps to this machine's name, whatever workstation id
        /// the client sent; in other modes a null id falls back to the machine name.
        /// </summary>
        private static String ResolveWsid(String wsid)
        {
            if (operationMode == OPERATION_MODE_STANDALONE)
                return STANDALONE_WSID;

            // Just to be safe.
            return wsid ?? STANDALONE_WSID;
        }

        /// <summary>
        /// Builds the table key from the workstation id plus ".lane" when the lane is positive,
        /// e.g. "POS1" with lane 3 gives "POS1.3" and lane 0 gives "POS1".
        /// </summary>
        private static String GetConnectionKey(String workstationId, int laneId)
        {
            workstationId = ResolveWsid(workstationId);
            if (laneId > 0)
                workstationId += "." + laneId;

            return workstationId;
        }

        #region ctor
        /// <summary>
        /// Create a connection manager to manage outgoing synolix pushes.
        /// </summary>
        /// <param name="port"></param>
        /// <param name="logger"></param>
        public SynolixConnectionManager(int port, Logger logger)
        {
            // Keys compare case-insensitively, so "pos1" and "POS1" share one slot and one
            // replaces the other.
            synolixDict = new Dictionary<String, SynolixConnection>(StringComparer.OrdinalIgnoreCase);
            this.logger = logger;
        }
        #endregion

        private static int _connectionSetupTimeout = 30000; // Milliseconds

        /// <summary>
        /// Get a connection for the specified workstation from the connections table.
        /// </summary>
        /// <param name="workstationId"></param>
        /// <param name="laneId"></param>
        /// <returns></returns>
        public SynolixConnection GetConnection(String workstationId, int laneId)
        {
            return GetConnection(workstationId, laneId, null);
        }

        /// <summary>
        /// Get a connection for the specified workstation from the connections table.
        /// </summary>
        /// <param name="workstationId"></param>
        /// <param name="laneId"></param>
        /// <param name="exceptionFormatter"></param>
        /// <returns>connection or null</returns>
        public SynolixConnection GetConnection(String workstationId, int laneId, Func<String, Exception> exceptionFormatter)
        {
            // Locked because new connections arrive and dead ones remove themselves on other
            // threads while lookups run.
            lock (synolixDict)
            {
                String key = GetConnectionKey(workstationId, laneId);

                SynolixConnection conn;
                if (synolixDict.TryGetValue(key, out conn))
                    return conn;
                if (exceptionFormatter == null)
                    return null;

                // With a formatter the caller gets an exception built from the key instead of a
                // null return.
                throw exceptionFormatter(key);
            }
        }

        /// <summary>
        /// Method for Synolix connections to remove themselves in case they are preempted by a new connection from the same WSID.
        /// </summary>
        /// <param name="conn"></param>
        private void RemoveConnection(SynolixConnection conn)
        {
            lock (synolixDict)
            {
                SynolixConnection found;
                if (!synolixDict.TryGetValue(conn.Name, out found) || found != conn)
                {
                    logger.LogMessage(null, "Warning", String.Format("Unexpected connection-lost notification for {0} (not present in table)", conn));
                    return;
                }
                else
                {
                    logger.LogMessage(null, "Debug", String.Format("Removing {0} from workstation map", conn));
                }

                // Removal is by name, so this only runs after the stored entry was confirmed to be
                // this very connection.
                synolixDict.Remove(conn.Name);
            }
        }

        public void ProcessNewConnection(Socket socket)
        {
            // The stream owns the socket, so closing the stream also closes the socket.
            ProcessNewConnection(new NetworkStream(socket, true), socket.RemoteEndPoint.ToString());
        }

        public void ProcessNewConnection(Stream socket, String endpointDesc)
        {
            try
            {
                PoiProxyClient c = new PoiProxyClient(logger, socket);
                c.Start();
                // A client that never sends its device info within the setup timeout is dropped
                // here and never enters the table.
                if (!c.WaitUntilReady(_connectionSetupTimeout))
                {
                    socket.Close();
                    throw new Exception("Timed out waiting for new request to be established");
                }

                NameValueCollection deviceInfo = c.DeviceInfo;
                String workstationId = deviceInfo[POIPROXY_WSID_KEY];
                String laneIdText = deviceInfo[POIPROXY_LANE_KEY];
                // A missing lane id converts to 0, meaning no lane suffix; non-numeric text throws
                // and is logged by the catch below.
                int laneId = Convert.ToInt32(laneIdText);
                String key = GetConnectionKey(workstationId, laneId);

                // The header is valid - create a new connection and enqueue it.
                String previousWsidMessage = "New connection to Workstation";
                lock (synolixDict)
                {
                    // if a pre-existing connection to this workstation exists, close it. It'll remove itself on termination.
                    SynolixConnection previousConn;
                    // The old connection is disposed while the lock is held. Its removal
                    // notification then either finds the new entry or, if it fires later, fails
                    // the identity check, so it leaves the new entry alone.
                    if (synolixDict.TryGetValue(key, out previousConn))
                    {
                        try
                        {
                            previousConn.Dispose();
                        }
                        catch
                        {
                            // ignore
                        }
                        previousWsidMessage = "Replacing connection to Workstation";
                    }

                    SynolixConnection newConn = new SynolixConnection(socket, endpointDesc, logger, key);
                    newConn.ConnectionLost += RemoveConnection;

                    // The indexer overwrites any previous entry for this key.
                    synolixDict[key] = newConn;
                }

                // The count is read outside the lock, so it may already be out of date when
                // logged.
                logger.LogMessage(null, "Info", String.Format("{0} '{1}' {2} (Total:{3})",
                                previousWsidMessage, key, endpointDesc, synolixDict.Count));
            }
            catch (Exception ex)
            {
                // Any failure during setup is logged and swallowed so the caller's accept loop
                // keeps running.
                logger.LogMessage(null, ex);
            }
        }

    }

}
