/*
 * Reads the current network configuration from a SystemSettings instance and renders it as
 * editable form rows for the three-level overload of PageBuilder.htmlPageAppendTable. Each row
 * pairs an input control and its label with an HTML help text. The rows come in a fixed order:
 * UPnP, connection limit, then address and netmask for eth0 and then for eth1. A default-gateway
 * row is added last unless both interface addresses contain the text DHCP. The input names upnp,
 * connections, ip0, nm0, ip1, nm1 and gw are the keys under which a submitted form carries the
 * values.
 */
using System.Collections.Generic;

namespace OBNELIN.SPICE3.Webinterface.Page
{
    /// <summary>
    /// Holds no state besides the settings reader below.
    /// </summary>
    class NetworkSettingsPage
    {
        /// <summary>
        /// Created along with the page object, so every call on the same page reads through this
        /// one SystemSettings instance.
        /// </summary>
        SystemSettings _settings = new SystemSettings();
        /// <summary>
        /// Returns rows whose first inner list is the input markup plus its label and whose second
        /// inner list holds only the description. The table builder writes just element 0 of that
        /// second list.
        /// </summary>
        public List<List<List<string>>> GenerateSpiceNetworkSettingsList()
        {
            //                              id,    input value,                                                                               description
            List<List<List<string>>> networkSettings = new List<List<List<string>>>();

            // All values are read up front, before any row is built, so every row and the gateway
            // decision at the end come from the same readings.
            bool upnpEnabled =_settings.UpnpEnabled;
            // Placed verbatim in the text input; the help text tells users that -1 means
            // unlimited.
            int limitConnections = _settings.ConnectionLimit;
            // Indexes 0 and 1 select the eth0 and eth1 rows below; the returned strings go into
            // the value attributes as they are.
            string ip0 = _settings.GetIp(0);
            string netmask0 = _settings.GetNetmask(0);
            string ip1 = _settings.GetIp(1);
            string netmask1 = _settings.GetNetmask(1);
            // Read even when the gateway row is left out at the end.
            string defaultGateway = _settings.GetDefaultGateway();

            // uPnP
            networkSettings.Add(new List<List<string>>
            {
                new List<string>
                {
                    $"<input type=\"checkbox\" name=\"upnp\" value=\"on\" {(upnpEnabled ? "checked" : "")}>",
                    "Enable UPnP"
                },
                new List<string>
                {
                    "Enables/Disables the UPnP functionality of the SP-ICE 3 card.<br />When enabled, the card advertises " +
                    "its IP-Address and serial number using UPnP. When disabled the card cannot be automatically discovered by the " +
                    "SP-ICE 3 Config tool.<br /><b>You should only disable UPnP if you know what you are doing.</b><br /><br />" +
                    "<b>Default: Enabled</b>"
                }
            });

            // Concurrent connections
            networkSettings.Add(new List<List<string>>
            {
                new List<string>
                {
                    $"<input type=\"text\" name=\"connections\" value=\"{limitConnections}\" size=\"2\" >",
                    "Concurrent connections"
                },
                new List<string>
                {
                    "Limits the number of concurrent connections from <b>different</b> IP-Addresses to the SP-ICE 3 Firmware.<br />" +
                    "Connections from the same IP-Address are not limited.<br /><b>A value of -1 means unlimited.</b><br /><br />" +
                    "<b>Default: 1</b>"
                }
            });

            // ip0
            networkSettings.Add(new List<List<string>>
            {
                new List<string>
                {
                    $"<input type=\"text\" name=\"ip0\" value=\"{ip0}\" size=\"15\" >",
                    "eth0 (External interface)"
                },
                new List<string>
                {
                    "Sets the IP-Address of the interface used for connecting to the SP-ICE 3 via an Ethernet cable.<br />" +
                    "If the field is empty or contains an invalid IPv4-Address, then DHCP will be used instead.<br />" +
                    "<b>Note: changing the IPv4-Address could make it impossible to re-connect to the card if you forget the address! Only" +
                    " change this setting if you are sure you know what you are doing.</b>" +
                    "<br /><br /><b>Default: DHCP</b>"
                }
            });

            // netmask0
            networkSettings.Add(new List<List<string>>
            {
                new List<string>
                {
                    $"<input type=\"text\" name=\"nm0\" value=\"{netmask0}\" size=\"15\" >",
                    "eth0 (External interface)"
                },
                new List<string>
                {
                    "Sets the IPv4-Netmask of the interface used for connecting to the SP-ICE 3 via an Ethernet cable.<br />" +
                    "If the field is empty or contains an invalid IPv4-Netmask, then 255.255.0.0 will be used instead.<br />" +
                    "<b>Note: changing the IPv4-Netmask could make it impossible to re-connect to the card if you forget the mask " +
                    "value! Only" +
                    " change this setting if you are sure you know what you are doing.</b>" +
                    "<br /><br /><b>Default: 255.255.0.0</b>"
                }
            });

            // ip1
            networkSettings.Add(new List<List<string>>
            {
                new List<string>
                {
                    $"<input type=\"text\" name=\"ip1\" value=\"{ip1}\" size=\"15\" >",
                    "eth1 (Internal interface)"
                },
                new List<string>
                {
                    "Sets the IP-Address of the interface used for connecting to the SP-ICE 3 via the PCIe connector.<br />" +
                    "If the field is empty or contains an invalid IPv4-Address, then DHCP will be used instead.<br />" +
                    "<b>Note: changing the IPv4-Address could make it impossible to re-connect to the card if you forget the address! Only" +
                    " change this setting if you are sure you know what you are doing.</b>" +
                    "<br /><br /><b>Default: DHCP</b>"
                }
            });

            // netmask1
            networkSettings.Add(new List<List<string>>
            {
                new List<string>
                {
                    $"<input type=\"text\" name=\"nm1\" value=\"{ netmask1}\" size=\"15\" >",
                    "eth1 (Internal interface)"
                },
                new List<string>
                {
                    "Sets the IPv4-Netmask of the interface used for connecting to the SP-ICE 3 via the PCIe connector.<br />" +
                    "If the field is empty or contains an invalid IPv4-Netmask, then 255.255.0.0 will be used instead.<br />" +
                    "<b>Note: changing the IPv4-Netmask could make it impossible to re-connect to the card if you forget the mask " +
                    "value! Only" +
                    " change this setting if you are sure you know what you are doing.</b>" +
                    "<br /><br /><b>Default: 255.255.0.0</b>"
                }
            });

            // Contains is case-sensitive, so ToUpper lets "dhcp" or "Dhcp" match as well. Because
            // of the ||, the gateway row is skipped only when both addresses mention DHCP. For
            // example, ip0 "DHCP" with a static address on ip1 still shows the row.
            if (!ip0.ToUpper().Contains("DHCP") || !ip1.ToUpper().Contains("DHCP"))
            {
                // Default gateway
                networkSettings.Add(new List<List<string>>
                {
                    new List<string>
                    {
                        $"<input type=\"text\" name=\"gw\" value=\"{defaultGateway}\" size=\"15\" >",
                        "Default Gateway"
                    },
                    new List<string>
                    {
                        "Sets the IPv4-Address of the Default Gateway used by the SP-ICE 3.<br />" +
                        "If the field is empty or contains an invalid IPv4-Address, then no default gateway will be used.<br />" +
                        "<b>Note: changing the Default Gateway could make it impossible to re-connect to the card! Only " +
                        "change this setting if you are sure you know what you are doing.</b>" +
                        "<br /><br /><b>Default: (none)</b>"
                    }
                });
            }

            // Six rows are returned, or seven when the gateway row was added.
            return networkSettings;
        }
    }
}
