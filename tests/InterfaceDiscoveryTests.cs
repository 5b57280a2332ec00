/*
 * Runs interface discovery from start to finish and checks the entries that reach
 * ServerProxy.Instance. Discover builds the parameter table, calls Execute, and then reads the
 * results as soon as it returns. Each test uses its own job ID because Received is static and is
 * never cleared between tests. Expected error texts are built from a numeric prefix followed by
 * the localized message from NLocalMsg.
 */
using System.Collections;
using System.Linq;

using Xunit;
using com.branovik.agent.framework;
using com.branovik.agent.framework.rpc;
using com.branovik.agent.framework.serverproxy;
using com.branovik.agent.framework.util;
using com.branovik.agent.module.intface;

// Runs against the snmpd that tests/run starts on 127.0.0.1:16161.
public class InterfaceDiscoveryTests
{
    /// <summary>
    /// Returns every entry from responses whose TaskID matches, flattened across responses and in
    /// submission order.
    /// </summary>
    private static T_InterfaceData[] Discover(int iJobID, string strURI, string strCommunity, string strPort, string strVersion)
    {
        Hashtable paras = new Hashtable();
        paras[Keys.INTERFACE_JOB_ID]     = iJobID;
        paras[Keys.Customer_ID]          = 1;
        paras[Keys.APPLIANCE_ID]         = 1;
        paras[Keys.INTERFACE_DEVICE_ID]  = 1;
        paras[Keys.INTERFACE_DEVICE_URI] = strURI;
        paras[Keys.SNMP_COMMUNITY]       = strCommunity;
        paras[Keys.SNMP_PORT]            = strPort;
        paras[Keys.SNMP_VERSION]         = strVersion;
        paras[Keys.INTERFACE_JOB_STATE]  = "Scheduled";
        paras[Keys.INTERFACE_JOB_EXPIRY] = "2099-12-31";
        paras[Keys.INTERFACE_UNPID]      = 0;
        new NAInterfaceDiscovery().Execute(new DTORequest(iJobID, paras));

        return ServerProxy.Instance.Received.Where(r => r.TaskID == iJobID)
                                            .SelectMany(r => (T_InterfaceData[])r.Data).ToArray();
    }

    /// <summary>
    /// Builds expected texts from the same resources the module uses, so the tests don't depend on
    /// the wording.
    /// </summary>
    private static string Msg(string strKey)
    {
        return NLocalMsg.Get_Exception_String(strKey);
    }

    [Fact]
    public void DiscoversEachInterfaceOfTheDevice()
    {
        // This asks for v2 with community "public". The loopback entry must be present with type
        // 24, and no index may repeat.
        T_InterfaceData[] entries = Discover(11, "localhost", "public", "16161", "2");

        Assert.NotEmpty(entries);
        Assert.All(entries, e => Assert.Equal(11, e.InterfaceJobID));
        Assert.All(entries, e => Assert.Null(e.ErrorMessage));
        Assert.Contains(entries, e => e.ifDescr == "lo" && e.ifType == 24);
        Assert.Equal(entries.Length, entries.Select(e => e.ifIndex).Distinct().Count());
    }

    [Fact]
    public void ReportsEachBadParameterThenTheParseFailure()
    {
        // An empty community, port "0" and version "3" each give a "102" entry naming the field,
        // in that order, followed by one "201" parse failure.
        T_InterfaceData[] entries = Discover(12, "localhost", "", "0", "3");

        Assert.Equal(new[] { "102" + Msg("AG_ERR_CMN_003") + "SNMP Community",
                             "102" + Msg("AG_ERR_CMN_003") + "SNMP Port",
                             "102" + Msg("AG_ERR_CMN_003") + "SNMP version",
                             "201" + Msg("AG_ERR_INDISCO_004") },
                     entries.Select(e => e.ErrorMessage));
    }

    [Fact]
    public void ReportsAFailedScanWhenTheDeviceIsSilent()
    {
        // The community "ignored" is expected to get no answer, so the scan fails after its
        // resends.
        T_InterfaceData[] entries = Discover(13, "127.0.0.1", "ignored", "16161", "2");

        Assert.Equal(new[] { "201" + Msg("AG_ERR_INDISCO_003") }, entries.Select(e => e.ErrorMessage));
    }

    [Fact]
    public void ReportsADeviceWithNoInterfaces()
    {
        // The expected outcome on v1 with community "sysonly" is a single no-interfaces entry.
        T_InterfaceData[] entries = Discover(14, "127.0.0.1", "sysonly", "16161", "1");

        Assert.Equal(new[] { "201" + Msg("AG_ERR_INDISCO_001") }, entries.Select(e => e.ErrorMessage));
    }

    [Fact]
    public void ReportsTheExceptionOfAnUnresolvableDevice()
    {
        // A 300-character host name is expected to fail with an ArgumentOutOfRangeException, whose
        // type name appears in the entry's text.
        T_InterfaceData[] entries = Discover(15, new string('a', 300), "public", "16161", "2");

        T_InterfaceData entry = Assert.Single(entries);
        Assert.StartsWith("201 NAInterfaceDiscovery " + Msg("AG_ERR_CMN_003") + "System.ArgumentOutOfRangeException", entry.ErrorMessage);
    }

    [Fact]
    public void ReportsTheExceptionOfANonNumericPort()
    {
        // A non-numeric port is expected to surface as a FormatException in the single entry.
        T_InterfaceData[] entries = Discover(16, "127.0.0.1", "public", "abc", "2");

        T_InterfaceData entry = Assert.Single(entries);
        Assert.StartsWith("201 NAInterfaceDiscovery " + Msg("AG_ERR_CMN_003") + "System.FormatException", entry.ErrorMessage);
    }
}
