/*
 * Runs one SNMP interface discovery job for a device and reports each interface it finds, or each
 * failure, back to the server as a queued result. NAInterfaceDiscovery is the module entry point:
 * Execute builds a new NAInterfaceScanner for each task and calls Scan. Scan runs Initialize,
 * ScanInterface and SubmitInterfaceData in that order and stops at the first step that fails. Each
 * step appends T_InterfaceData records to the shared list m_alIntData: interface rows come from
 * DataHandler and error rows from ErrorHandler. SendResult ships the whole list through DataSender
 * and empties it, and the server gets results only through that queue, not through the response
 * Execute returns.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using System.Net;

using log4net;
using com.branovik.agent.framework;
using com.branovik.agent.framework.util;
using com.branovik.agent.framework.rpc;
using com.branovik.agent.framework.serverproxy;
using com.branovik.agent.probe;

namespace com.branovik.agent.module.intface
{
    /// <summary>
    /// Module entry point that keeps no state between tasks, so each Execute call works only
    /// through its own scanner.
    /// </summary>
    public class NAInterfaceDiscovery : NBaseModule
    {
        public NAInterfaceDiscovery()
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("NAInterfaceDiscovery ctor");
            }
            moduleName = "NAInterfaceDiscovery.dll";
        }

        /// <summary>
        /// Returns an empty DTOResponse whatever the outcome, since the scanner queues data and
        /// errors on its own. The catch only sees what escapes Scan, whose own catch already
        /// reports failures. It logs at debug level only, so with debug logging off such an
        /// exception leaves no trace.
        /// </summary>
        public override DTOResponse Execute(DTORequest taskParmeters)
        {
            DTOResponse retResponse = new DTOResponse();

            int firedTaskID = taskParmeters.TaskID;
            try
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("NAInterfaceScanner start executing new task {0}", firedTaskID);
                }

                // A fresh scanner per task keeps one job's parameters and pending records out of
                // the next job.
                NAInterfaceScanner interfaceScanner = new NAInterfaceScanner();
                interfaceScanner.Scan(taskParmeters);

                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("NAInterfaceScanner end executing task {0}", firedTaskID);
                }
            }
            catch (Exception ex)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("NAInterfaceScanner failed executing task {0}, error is ({1})", firedTaskID, ex.ToString());
                }
            }

            return retResponse;
        }

        private static readonly AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(NAInterfaceDiscovery)));
    }

    /// <summary>
    /// Holds one job's parameters and its pending result records. Fields set by Initialize keep
    /// their values, and m_alIntData is emptied only by a successful enqueue or by the catch paths.
    /// </summary>
    public class NAInterfaceScanner
    {
        private ServerProxy m_proxy;
        /// <summary>
        /// The -1 and "unknown" defaults, like the null string fields, all fail the checks in
        /// Initialize, so a key missing from the task parameters is reported as invalid instead of
        /// passing.
        /// </summary>
        private int m_iInterfaceJobID = -1;
        private int m_iCustomerID = -1;
        private int m_iApplianceID = -1;
        private int m_iDeviceID = -1;
        private string m_strDeviceURI;
        private string m_strCommunity;
        private int m_iSNMPPort = -1;
        private string m_strSNMPVersion = "unknown";
        private string m_strJobState;
        private string m_strJobExpiry;
        private bool m_bNotifyOnSuccess;
        private bool m_bNotifyOnFailure;
        private int m_iUserNotificationPreferenceID = -1;

        private string m_strErrMsg;
        /// <summary>
        /// Pending records, both interface rows and error rows, kept until SendResult enqueues and
        /// clears them.
        /// </summary>
        private ArrayList m_alIntData = new ArrayList();

        public NAInterfaceScanner()
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("NAInterfaceScanner ctor");
            }
        }

        public void Scan(DTORequest taskParmeters)
        {
            if (Logger.IsDebugEnabled) {
                Logger.Debug("NAInterfaceScanner Execute start");
            }

            try {
                // Initialize goes on after a bad field, so on failure the list already holds one
                // 102 record per bad field. This adds a final 201 record, and all of them are sent
                // together.
                if (!Initialize(taskParmeters)) {
                    if (Logger.IsErrorEnabled) {
                        Logger.Error("Execute failed due to previous parse error.");
                    }
                    ErrorHandler("201" + NLocalMsg.Get_Exception_String("AG_ERR_INDISCO_004"));

                    //Always send back what has been processed already.
                    SendResult();
                    return;
                }

                if (Logger.IsDebugEnabled) {
                    Logger.DebugFormat("Interface Job ID is {0}", m_iInterfaceJobID);
                }
                if (Logger.IsDebugEnabled) {
                    Logger.DebugFormat("Interface target is {0}", m_strDeviceURI);
                }

                ArrayList alIntData;

                // A false return adds a 201 record here, but exceptions from ScanInterface, such
                // as a failed DNS lookup, go to the catch below instead.
                if (!ScanInterface(out alIntData)) {
                    if (Logger.IsErrorEnabled) {
                        Logger.Error("Execute failed due to scan the interface.");
                    }
                    ErrorHandler("201" + NLocalMsg.Get_Exception_String("AG_ERR_INDISCO_003"));

                    //Always send back what has been processed already.
                    SendResult();
                    return;
                }

                if (Logger.IsDebugEnabled) {
                    Logger.DebugFormat("Interface scan found {0} results", alIntData.Count);
                }

                // On success SubmitInterfaceData has already called SendResult, so nothing more is
                // sent. On false it has already added its own error record, and this adds a second
                // one before sending.
                if (!SubmitInterfaceData(alIntData)) {
                    if (Logger.IsErrorEnabled) {
                        Logger.Error("Execute failed to prepare and send the scan.");
                    }
                    ErrorHandler("201" + NLocalMsg.Get_Exception_String("AG_ERR_INDISCO_002"));

                    //Always send back what has been processed already.
                    SendResult();
                    return;
                }
            }
            catch (Exception ex) {
                // Clearing first drops every record gathered before the exception, including
                // per-field errors from Initialize, so only this one error record goes out.
                m_alIntData.Clear();

                m_strErrMsg = String.Format("201 NAInterfaceDiscovery " +
                                            NLocalMsg.Get_Exception_String("AG_ERR_CMN_003") + "{0}",
                                            ex.ToString());
                ErrorHandler(m_strErrMsg);

                //Always send back what has been processed already.
                SendResult();
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("NAInterfaceScanner Execute end");
            }
        }

        /// <summary>
        /// Builds an error row that carries the job ID as it stands when called, which may be -1 or
        /// the invalid value itself. Its ifType is 0 and its descriptor and index are null, so only
        /// ErrorMessage tells it apart.
        /// </summary>
        private void ErrorHandler(string strErrorMsg)
        {
            if (Logger.IsErrorEnabled)
            {
                Logger.Error(strErrorMsg);
            }

            // need to send the DMS the error.
            T_InterfaceData err = new T_InterfaceData();
            err.InterfaceJobID  = m_iInterfaceJobID;
            err.ifDescr         = null;
            err.ifIndex         = null;
            err.ifType          = 0;
            err.JobState        = null;
            err.ErrorMessage    = strErrorMsg;
            m_alIntData.Add(err);
        }

        /// <summary>
        /// Turns one probe result into an interface row. The dictionary needs the keys Descr, Index
        /// and Type, and Type must parse as an int, or the indexer or int.Parse throws. For
        /// example, Descr "eth0", Index "2" and Type "6" give ifDescr "eth0", ifIndex "2" and
        /// ifType 6.
        /// </summary>
        private void DataHandler(Dictionary<string, string> aDict)
        {
            T_InterfaceData res = new T_InterfaceData();
            res.InterfaceJobID  = m_iInterfaceJobID;
            res.ifDescr         = aDict["Descr"];
            res.ifIndex         = aDict["Index"];
            res.ifType          = int.Parse(aDict["Type"]);
            res.JobState        = null;
            res.ErrorMessage    = null;

            if (Logger.IsDebugEnabled) {
                Logger.DebugFormat("Interface Job ID is {0}", m_iInterfaceJobID);
            }

            if (Logger.IsDebugEnabled) {
                Logger.DebugFormat("  descr = {0}", res.ifDescr);
            }

            if (Logger.IsDebugEnabled) {
                Logger.DebugFormat("  index = {0}", res.ifIndex);
            }

            if (Logger.IsDebugEnabled) {
                Logger.DebugFormat("  type  = {0}", res.ifType);
            }

            m_alIntData.Add(res);
        }

        /// <summary>
        /// Sends everything pending as one DTOResponse. The list is cleared only after the enqueue
        /// returns, so if enqueueing throws the records stay in the list and the failure is only
        /// logged at fatal level.
        /// </summary>
        private void SendResult()
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("Send interface result for job {0}", m_iInterfaceJobID);
            }

            try
            {
                // Without a proxy nothing is sent and the list is left as it is.
                if (m_proxy != null)
                {
                    m_alIntData.TrimToSize();
                    // The typed ToArray throws if any element is not a T_InterfaceData, and the
                    // catch below logs that.
                    T_InterfaceData[] ifSend = (T_InterfaceData[])m_alIntData.ToArray(typeof(T_InterfaceData));

                    DTOResponse response = new DTOResponse(ifSend, m_iInterfaceJobID, true, "");
                    DataSender.getInstance().EnqueueForSubmit(response, m_iInterfaceJobID);
                    m_alIntData.Clear();
                }
            }
            catch (System.Exception e)
            {
                if (Logger.IsFatalEnabled)
                {
                    Logger.Fatal("Can not send data to dms, exception is: {0}", e);
                }
            }
        }

        /// <summary>
        /// Reads each task parameter into its field and checks it, going on after a failure so
        /// every bad field gets its own 102 record. It returns false if any check failed or no
        /// ServerProxy was obtained. The casts unbox directly, so a value of the wrong boxed type
        /// throws InvalidCastException, which reaches Scan's catch.
        /// </summary>
        private bool Initialize(DTORequest taskParmeters)
        {
            Hashtable paras = taskParmeters.getTaskParameter();
            bool bRet = true;
            // Taken before the parameters are read, so a parameter that throws is still reported.
            m_proxy = ServerProxy.Instance;

            // The job, customer and appliance IDs must be at least 1, while the device ID and the
            // notification preference ID below accept 0.
            if (paras.ContainsKey(Keys.INTERFACE_JOB_ID))
            {
                m_iInterfaceJobID = (int)paras[Keys.INTERFACE_JOB_ID];
            }
            if (1 > m_iInterfaceJobID)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("102 Interface Job Id {0} is invalid.", m_iInterfaceJobID);
                }
                m_strErrMsg = String.Format("102" + NLocalMsg.Get_Exception_String("AG_ERR_CMN_003") + "InterfaceJobId :" + m_iInterfaceJobID.ToString(), new object[0]);
                ErrorHandler(m_strErrMsg);
                bRet = false;
            }

            if (paras.ContainsKey(Keys.Customer_ID))
            {
                m_iCustomerID = (int)paras[Keys.Customer_ID];
            }
            if (1 > m_iCustomerID)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("102 Customer Id {0} is invalid", m_iCustomerID);
                }
                m_strErrMsg = String.Format("102" + NLocalMsg.Get_Exception_String("AG_ERR_CMN_003") + "CustomerID :" + m_iCustomerID.ToString(), new object[0]);
                ErrorHandler(m_strErrMsg);
                bRet = false;
            }

            if (paras.ContainsKey(Keys.APPLIANCE_ID))
            {
                m_iApplianceID = (int)paras[Keys.APPLIANCE_ID];
            }
            if (1 > m_iApplianceID)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("102 Appliance Id {0} is invalid.", m_iApplianceID);
                }
                m_strErrMsg = String.Format("102" + NLocalMsg.Get_Exception_String("AG_ERR_CMN_003") + "ApplianceID :" + m_iApplianceID.ToString(), new object[0]);
                ErrorHandler(m_strErrMsg);
                bRet = false;
            }

            if (paras.ContainsKey(Keys.INTERFACE_DEVICE_ID))
            {
                m_iDeviceID = (int)paras[Keys.INTERFACE_DEVICE_ID];
            }
            if (0 > m_iDeviceID)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("102 Device Id {0} is invalid.", m_iDeviceID);
                }
                m_strErrMsg = String.Format("102" + NLocalMsg.Get_Exception_String("AG_ERR_CMN_003") + "DeviceID :" + m_iDeviceID.ToString(), new object[0]);
                ErrorHandler(m_strErrMsg);
                bRet = false;
            }

            // A URI that Utility.IsLocalHost accepts is replaced by the loopback address, so
            // ScanInterface parses it as an IP and does no DNS lookup.
            if (paras.ContainsKey(Keys.INTERFACE_DEVICE_URI))
            {
                m_strDeviceURI = (string)paras[Keys.INTERFACE_DEVICE_URI];

                if (Utility.IsLocalHost(m_strDeviceURI))
                {
                    m_strDeviceURI = "127.0.0.1";
                }
            }
            if (string.IsNullOrEmpty(m_strDeviceURI))
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("102 DeviceURI is blank.", m_iDeviceID);
                }
                m_strErrMsg = String.Format("102" + NLocalMsg.Get_Exception_String("AG_ERR_CMN_003") + "DeviceURI", new object[0]);
                ErrorHandler(m_strErrMsg);
                bRet = false;
            }

            if (paras.ContainsKey(Keys.SNMP_COMMUNITY))
            {
                m_strCommunity = (string)paras[Keys.SNMP_COMMUNITY];
            }
            if (string.IsNullOrEmpty(m_strCommunity))
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("102 SNMP Community is blank.");
                }
                m_strErrMsg = String.Format("102" + NLocalMsg.Get_Exception_String("AG_ERR_CMN_003") + "SNMP Community", new object[0]);
                ErrorHandler(m_strErrMsg);
                bRet = false;
            }

            if (paras.ContainsKey(Keys.SNMP_PORT))
            {
                // Unlike the IDs, the port arrives as a string, and a non-numeric value makes
                // int.Parse throw out of Initialize. The range check accepts 1 through
                // IPEndPoint.MaxPort (65535): 161 passes, while 0 or 70000 fail.
                m_iSNMPPort = int.Parse((string)paras[Keys.SNMP_PORT]);
            }
            if ((0 >= m_iSNMPPort) || (IPEndPoint.MaxPort < m_iSNMPPort))
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("102 SNMP Port is invalid.");
                }
                m_strErrMsg = String.Format("102" + NLocalMsg.Get_Exception_String("AG_ERR_CMN_003") + "SNMP Port", new object[0]);
                ErrorHandler(m_strErrMsg);
                bRet = false;
            }

            if (paras.ContainsKey(Keys.SNMP_VERSION))
            {
                m_strSNMPVersion = (string)paras[Keys.SNMP_VERSION];
            }
            // Only the exact strings "1" and "2" pass, so "2c" fails. A null stored under the key
            // would throw here on Equals.
            if (!(m_strSNMPVersion.Equals("1") || m_strSNMPVersion.Equals("2")))
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("102 SNMP version is invalid.");
                }
                m_strErrMsg = String.Format("102" + NLocalMsg.Get_Exception_String("AG_ERR_CMN_003") + "SNMP version", new object[0]);
                ErrorHandler(m_strErrMsg);
                bRet = false;
            }

            if (paras.ContainsKey(Keys.INTERFACE_JOB_STATE))
            {
                m_strJobState = (string)paras[Keys.INTERFACE_JOB_STATE];
            }
            if (string.IsNullOrEmpty(m_strJobState))
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("102 Job state is blank");
                }
                m_strErrMsg = String.Format("102" + NLocalMsg.Get_Exception_String("AG_ERR_CMN_003") + "Job state", new object[0]);
                ErrorHandler(m_strErrMsg);
                bRet = false;
            }

            if (paras.ContainsKey(Keys.INTERFACE_JOB_EXPIRY))
            {
                m_strJobExpiry = (string)paras[Keys.INTERFACE_JOB_EXPIRY];
            }
            if (string.IsNullOrEmpty(m_strJobExpiry))
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("102 Job expiry is blank.");
                }
                m_strErrMsg = String.Format("102" + NLocalMsg.Get_Exception_String("AG_ERR_CMN_003") + "Job expiry", new object[0]);
                ErrorHandler(m_strErrMsg);
                bRet = false;
            }

            // The two notification flags have no check and stay false when absent.
            if (paras.ContainsKey(Keys.ASSET_NOTIFY_ON_SUCESS))
            {
                m_bNotifyOnSuccess = (bool)paras[Keys.ASSET_NOTIFY_ON_SUCESS];
            }

            if (paras.ContainsKey(Keys.ASSET_NOTIFY_FAILURE))
            {
                m_bNotifyOnFailure = (bool)paras[Keys.ASSET_NOTIFY_FAILURE];
            }


            if (paras.ContainsKey(Keys.INTERFACE_UNPID))
            {
                m_iUserNotificationPreferenceID = (int)paras[Keys.INTERFACE_UNPID];
            }
            if (0 > m_iUserNotificationPreferenceID)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("UserNotificationPreferenceID is invalid.");
                }
                m_strErrMsg = String.Format("102" + NLocalMsg.Get_Exception_String("AG_ERR_INV_008") + "UserNotificationPreferenceID", new object[0]);
                ErrorHandler(m_strErrMsg);
                bRet = false;
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("NAInterfaceScanner Initialize: InterfaceJobId ({0}), DeviceID({1}), DeviceURI ({2})",
                                   m_iInterfaceJobID, m_iDeviceID, m_strDeviceURI);
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("NAInterfaceScanner Initialize: SNMP communityt ({0}), Port({1}), Version ({2})",
                                   "****", m_iSNMPPort, m_strSNMPVersion);
            }

            // A missing proxy fails initialization but, unlike the parameter checks, adds no error
            // record. SendResult also sends nothing without a proxy.
            if (m_proxy == null)
            {
                m_strErrMsg = String.Format("Run: failed to get a ServerProxy for Task({0}) the target is({1})",
                                            m_iInterfaceJobID, m_strDeviceURI);
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error(m_strErrMsg);
                }

                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Uses the URI directly when it parses as an IP address; otherwise it resolves the name
        /// through DNS and takes the first address. A failed lookup, or an empty address list,
        /// throws out to Scan's catch.
        /// </summary>
        private bool ScanInterface(out ArrayList alIntData)
        {
            IPAddress ipadd;
            if (!IPAddress.TryParse(m_strDeviceURI.Trim(), out ipadd)) {
                ipadd = System.Net.Dns.GetHostEntry(m_strDeviceURI.Trim()).AddressList[0];
            }

            NASnmpProbe snmpProbe = new NASnmpProbe(ipadd,
                                                    m_strCommunity, m_strSNMPVersion, m_iSNMPPort, 500, 3,
                                                    null);
            return snmpProbe.ScanInterfaceInfo(out alIntData);
        }

        /// <summary>
        /// Converts the probe's raw list into records and sends them in one batch. An empty scan is
        /// sent as a 201 error record, yet the method still returns true, so Scan counts the job as
        /// done. The foreach casts each element to Dictionary&lt;string, string&gt;, so any other
        /// element type throws.
        /// </summary>
        private bool SubmitInterfaceData(ArrayList alIntData)
        {
            try
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("Interface discovery result for device {0}", m_strDeviceURI);
                }

                if (alIntData.Count == 0) {
                    if (Logger.IsErrorEnabled) {
                        Logger.Error("Device has 0 interfaces.");
                    }

                    ErrorHandler("201" + NLocalMsg.Get_Exception_String("AG_ERR_INDISCO_001"));
                } else {
                    foreach (Dictionary<string, string> disc in alIntData) {
                        DataHandler(disc);
                    }
                }

                SendResult();
            }
            catch (Exception ex)
            {
                // Clearing drops the rows already built from this batch, so one bad entry means
                // none of the device's interfaces are sent.
                m_alIntData.Clear();

                m_strErrMsg = String.Format("201" +
                                            NLocalMsg.Get_Exception_String("AG_ERR_CMN_003"),
                                            ex.ToString());
                ErrorHandler(m_strErrMsg);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Uses NAInterfaceDiscovery's logger, so messages from both classes appear under one
        /// logger name.
        /// </summary>
        private static readonly AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(NAInterfaceDiscovery)));
    }
}
