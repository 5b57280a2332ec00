/*
 * Walks a device's interface table over SNMP v1 or v2c, using its own BER encoding on a UDP
 * socket. ScanInterfaceInfo sends repeated GetNext requests for the index, description and type
 * columns, feeds each answer's OIDs into the next request, and collects one row per interface.
 * GetNext builds each message with Encode, EncodeInteger and EncodeOid, resends it on timeout, and
 * matches replies by request ID before unpacking them with Decode, DecodeInteger and DecodeOid.
 * The request ID counter is the only state carried between requests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

using log4net;
using com.branovik.agent.framework.util;

namespace com.branovik.agent.probe
{
    public class NASnmpProbe
    {
        /// <summary>
        /// These are the column prefixes of the interface table. A row's OID is the column prefix
        /// plus "." plus the row's index.
        /// </summary>
        private const string IF_INDEX = "1.3.6.1.2.1.2.2.1.1";
        private const string IF_DESCR = "1.3.6.1.2.1.2.2.1.2";
        private const string IF_TYPE  = "1.3.6.1.2.1.2.2.1.3";

        private IPEndPoint m_endPoint;
        private byte[] m_byCommunity;
        private int m_iVersion;
        private int m_iTimeout;
        private int m_iRetries;
        /// <summary>
        /// The random start is below 0x40000000, so the ID stays a positive four-byte INTEGER
        /// through many increments.
        /// </summary>
        private int m_iRequestID = new Random().Next(1, 0x40000000);

        /// <summary>
        /// iTimeout is in milliseconds per attempt. iRetries counts resends after the first send.
        /// </summary>
        public NASnmpProbe(IPAddress address, string strCommunity, string strVersion, int iPort,
                           int iTimeout, int iRetries, object oState)
        {
            m_endPoint = new IPEndPoint(address, iPort);
            m_byCommunity = Encoding.UTF8.GetBytes(strCommunity);
            // The SNMP message carries 0 for v1 and 1 for v2c.
            m_iVersion = strVersion.Equals("1") ? 0 : 1;
            m_iTimeout = iTimeout;
            m_iRetries = iRetries;
        }

        /// <summary>
        /// Returns false only when the device stays silent or reports an error other than v1's
        /// end-of-walk. A true result may come with an empty list.
        /// </summary>
        public bool ScanInterfaceInfo(out ArrayList alIntData)
        {
            alIntData = new ArrayList();
            // All three columns are walked in step, so each answer yields one row's index,
            // description and type.
            string[] strOids = { IF_INDEX, IF_DESCR, IF_TYPE };
            using (Socket socket = new Socket(m_endPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
            {
                // Connecting the UDP socket lets Send and Receive work without an address on each
                // call.
                socket.Connect(m_endPoint);
                while (true)
                {
                    int iErrorStatus;
                    List<(string strOid, int iTag, byte[] byValue)> varBinds;
                    if (!GetNext(socket, strOids, out iErrorStatus, out varBinds))
                    {
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.ErrorFormat("No SNMP answer from {0} after {1} resends", m_endPoint, m_iRetries);
                        }
                        // Rows gathered so far stay in alIntData even though the scan reports
                        // failure.
                        return false;
                    }

                    // noSuchName (2) is how a v1 agent says the walk has passed the end of its view.
                    if (iErrorStatus == 2 && m_iVersion == 0)
                    {
                        return true;
                    }
                    if (iErrorStatus != 0)
                    {
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.ErrorFormat("SNMP error status {0} from {1}", iErrorStatus, m_endPoint);
                        }
                        return false;
                    }

                    // 0x80 to 0x82 are v2c's noSuchObject, noSuchInstance and endOfMibView.
                    if (varBinds.Any(vb => vb.iTag >= 0x80 && vb.iTag <= 0x82) || !varBinds[0].strOid.StartsWith(IF_INDEX + "."))
                    {
                        // The dot stops a later column such as 1.3.6.1.2.1.2.2.1.10 from passing
                        // as the index column.
                        return true;
                    }

                    Dictionary<string, string> row = new Dictionary<string, string>();
                    // Index and type are BER integers, and the description is an octet string read
                    // as UTF-8.
                    row["Index"] = DecodeInteger(varBinds[0].byValue).ToString();
                    row["Descr"] = Encoding.UTF8.GetString(varBinds[1].byValue);
                    row["Type"]  = DecodeInteger(varBinds[2].byValue).ToString();
                    alIntData.Add(row);

                    // Each answer's OIDs become the next request, which moves the walk forward one
                    // row.
                    strOids = varBinds.Select(vb => vb.strOid).ToArray();
                }
            }
        }

        private bool GetNext(Socket socket, string[] strOids, out int iErrorStatus,
                             out List<(string strOid, int iTag, byte[] byValue)> varBinds)
        {
            // Each request gets a fresh ID, so a late reply to an earlier request can be told
            // apart and ignored.
            int iRequestID = m_iRequestID++;
            // The GetNext PDU (0xA1) is sent with error-status and error-index set to 0. Each OID
            // is paired with an empty NULL value (05 00).
            byte[] byRequest = Encode(0x30, EncodeInteger(m_iVersion), Encode(0x04, m_byCommunity),
                                      Encode(0xA1, EncodeInteger(iRequestID), EncodeInteger(0), EncodeInteger(0),
                                             Encode(0x30, strOids.Select(strOid => Encode(0x30, EncodeOid(strOid), Encode(0x05))).ToArray())));
            byte[] byAnswer = new byte[0xffff];

            // The request is sent iRetries + 1 times in all. For example, with 2 retries and a
            // 1000 ms timeout, the call gives up after three sends and about 3 seconds.
            for (int iTry = 0; iTry <= m_iRetries; iTry++)
            {
                socket.Send(byRequest);
                DateTime dtDeadline = DateTime.UtcNow.AddMilliseconds(m_iTimeout);
                // The wait is recomputed from a fixed deadline, so discarded replies don't extend
                // the attempt. Poll takes microseconds, hence the × 1000.
                int iWait;
                while ((iWait = (int)(dtDeadline - DateTime.UtcNow).TotalMilliseconds) > 0
                       && socket.Poll(iWait * 1000, SelectMode.SelectRead))
                {
                    // message: version, community, response PDU; the PDU: request-id, error-status,
                    // error-index, variable bindings.
                    byte[] byMessage = Decode(byAnswer, socket.Receive(byAnswer))[0].byValue;
                    // Index 2 of the message is the PDU. Its items are request-id, error-status,
                    // error-index and the variable-binding list, in that order.
                    List<(int iTag, byte[] byValue)> pdu = Decode(Decode(byMessage)[2].byValue);
                    if (DecodeInteger(pdu[0].byValue) != iRequestID)
                    {
                        // A mismatched reply is dropped, and reading goes on until the same
                        // deadline.
                        continue;
                    }

                    iErrorStatus = (int)DecodeInteger(pdu[1].byValue);
                    // Each binding decodes to an OID and a value. The value's tag is kept so v2c
                    // exception markers can be checked.
                    varBinds = Decode(pdu[3].byValue).Select(vb => Decode(vb.byValue))
                                                     .Select(vb => (DecodeOid(vb[0].byValue), vb[1].iTag, vb[1].byValue)).ToList();
                    return true;
                }
            }

            iErrorStatus = -1;
            varBinds = null;
            return false;
        }

        /// <summary>
        /// Builds one tag-length-value item. Lengths below 0x80 take a single byte, and larger ones
        /// take 0x82 plus two bytes. For example, 200 content bytes give the length 82 00 C8.
        /// </summary>
        private static byte[] Encode(int iTag, params byte[][] byParts)
        {
            byte[] byContent = byParts.SelectMany(by => by).ToArray();
            byte[] byLength = byContent.Length < 0x80
                ? new byte[] { (byte)byContent.Length }
                : new byte[] { 0x82, (byte)(byContent.Length >> 8), (byte)byContent.Length };
            return new byte[] { (byte)iTag }.Concat(byLength).Concat(byContent).ToArray();
        }

        /// <summary>
        /// Writes a big-endian two's-complement integer. For example, 128 gives 02 02 00 80, and −1
        /// gives 02 01 FF.
        /// </summary>
        private static byte[] EncodeInteger(int iValue)
        {
            List<byte> byValue = new List<byte> { (byte)(iValue >> 24), (byte)(iValue >> 16), (byte)(iValue >> 8), (byte)iValue };
            // Leading bytes that only repeat the sign are dropped.
            while (byValue.Count > 1 && ((byValue[0] == 0 && byValue[1] < 0x80) || (byValue[0] == 0xff && byValue[1] >= 0x80)))
            {
                byValue.RemoveAt(0);
            }
            return Encode(0x02, byValue.ToArray());
        }

        /// <summary>
        /// Packs the first two arcs as 40 × first + second, so 1.3 becomes 0x2B. Later arcs are
        /// written in base 128, with the top bit set on every byte but the last; for example, 200
        /// becomes 81 48.
        /// </summary>
        private static byte[] EncodeOid(string strOid)
        {
            uint[] uiArcs = strOid.Split('.').Select(uint.Parse).ToArray();
            List<byte> byValue = new List<byte>();
            foreach (uint uiArc in new[] { uiArcs[0] * 40 + uiArcs[1] }.Concat(uiArcs.Skip(2)))
            {
                for (int iShift = 28; iShift > 0; iShift -= 7)
                {
                    if ((uiArc >> iShift) != 0)
                    {
                        byValue.Add((byte)(0x80 | ((uiArc >> iShift) & 0x7f)));
                    }
                }
                byValue.Add((byte)(uiArc & 0x7f));
            }
            return Encode(0x06, byValue.ToArray());
        }

        /// <summary>
        /// Splits the first iLength bytes into consecutive tag-length-value items. It only reads
        /// one level, so callers call it again to open nested sequences.
        /// </summary>
        private static List<(int iTag, byte[] byValue)> Decode(byte[] byData, int iLength)
        {
            List<(int iTag, byte[] byValue)> items = new List<(int iTag, byte[] byValue)>();
            for (int iPos = 0; iPos < iLength; )
            {
                int iTag = byData[iPos++];
                int iSize = byData[iPos++];
                // Long-form length: the low seven bits give how many following bytes hold the
                // size. For example, 82 01 00 means 256.
                if ((iSize & 0x80) != 0)
                {
                    int iCount = iSize & 0x7f;
                    for (iSize = 0; iCount > 0; iCount--)
                    {
                        iSize = (iSize << 8) | byData[iPos++];
                    }
                }
                // The range copies the item's content bytes, so each value is its own array.
                items.Add((iTag, byData[iPos..(iPos + iSize)]));
                iPos += iSize;
            }
            return items;
        }

        private static List<(int iTag, byte[] byValue)> Decode(byte[] byData)
        {
            return Decode(byData, byData.Length);
        }

        /// <summary>
        /// Sign-extends from the first byte. For example, FF 38 gives −200, and 00 80 gives 128.
        /// </summary>
        private static long DecodeInteger(byte[] byValue)
        {
            long lValue = (byValue.Length > 0 && byValue[0] >= 0x80) ? -1 : 0;
            foreach (byte by in byValue)
            {
                lValue = (lValue << 8) | by;
            }
            return lValue;
        }

        private static string DecodeOid(byte[] byValue)
        {
            StringBuilder sbOid = new StringBuilder();
            ulong ulArc = 0;
            foreach (byte by in byValue)
            {
                ulArc = (ulArc << 7) | (uint)(by & 0x7f);
                if ((by & 0x80) == 0)
                {
                    // The first byte holds the first two arcs as 40 * first + second.
                    ulong ulFirst = Math.Min(ulArc / 40, 2);
                    // The first arc is capped at 2, so the byte value 120 gives 2.40, while 43
                    // gives 1.3.
                    sbOid.Append(sbOid.Length == 0 ? ulFirst + "." + (ulArc - ulFirst * 40) : "." + ulArc);
                    ulArc = 0;
                }
            }
            return sbOid.ToString();
        }

        private static readonly AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(NASnmpProbe)));
    }
}
