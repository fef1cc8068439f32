/*
 * Builds the rows of a network and UPnP settings form as HTML fragments, filled with the current
 * values from a SystemSettings instance. Each row is a pair of string lists: the first holds an
 * input element and its label, the second a single help text in HTML. The values are read once at
 * the start of the build, and those same values fill the inputs and decide whether a gateway row
 * is added. Callers get plain nested lists and must place the fragments into a page themselves.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Web;


namespace OBNELIN.SPICE3.Webinterface.Page
{
    class SettingsPage
    {
        /// <summary>
        /// Created with the page object, so every build on this instance reads from the same
        /// settings object.
        /// </summary>
        private SystemSettings _settings = new SystemSettings();

        /// <summary>
        /// Does nothing; the only state is the settings field, which its initializer sets.
        /// </summary>
        public SettingsPage()
        {
        }

        /// <summary>
        /// Returns one entry per setting, in a fixed order: UPnP, connection limit, eth0 address,
        /// eth0 netmask, eth1 address, eth1 netmask, then gateway if present. For each entry,
        /// [0][0] is the input HTML, [0][1] its label, and [1][0] the help HTML.
        /// </summary>
        public List<List<List<string>>> GenerateSpiceGeneralSettingsList()
        {
            List<List<List<string>>> list = new List<List<List<string>>>();

            // All settings are read here before any row is built, so the rows and the gateway
            // condition below use one consistent set of values.
            bool upnp = _settings.UpnpEnabled;
            int connectionlimit = _settings.ConnectionLimit;
            string ip0=_settings.GetIp(0);
            string nm0=_settings.GetNetmask(0);
            string ip1 = _settings.GetIp(1);
            string nm1 = _settings.GetNetmask(1);
            string gw = _settings.GetDefaultGateway();

            // The checked attribute is written only when UPnP is on, so an unchecked box submits
            // no "upnp" field at all, while a checked one submits "on".
            list.Add(new List<List<string>>()
            {
                new List<string>()
                {
                    $"<input type=\"checkbox\" name=\"upnp\" value=\"on\" {(upnp?"checked" : "")}>",
                    "Enable UPnP"
                },
                new List<string>()
                {
                    "Enables/Disables the UPnP functionality of the SP-ICE-3 card."+
                    "<br />When enabled, the card advertises its IP-Address and serial number using UPnP."+
                    " When disabled the card cannot be automatically discovered by the SP-ICE-3 Config tool."+
                    "<br />"+
                    "<b>You should only disable UPnP if you know what you are doing.</b>"+
                    "<br /><br />"+
                    "<b>Default: Enabled</b>"
                }
            });

            // The integer is written with its default formatting, so an unlimited limit shows in
            // the field as "-1".
            list.Add(new List<List<string>>()
            {
                new List<string>()
                {
                    $"<input type=\"text\" name=\"connections\" value=\"{connectionlimit}\" size=\"2\" >",
                    "Concurrent connections"
                },
                new List<string>()
                {
                    "Limits the number of concurrent connections from <b>different</b> IP-Addresses to the SP-ICE-3 Firmware."+
                    "<br />"+
                    "Connections from the same IP-Address are not limited."+
                    "<br />"+
                    "<b>A value of -1 means unlimited.</b>"+
                    "<br /><br />"+
                    "<b>Default: 1</b>"
                }
            });

            // The eth0 and eth1 rows differ only in field name, label and help text, and the
            // address and netmask rows follow the same layout.
            list.Add(new List<List<string>>()
            {
                new List<string>()
                {
                    $"<input type=\"text\" name=\"ip0\" value=\"{ip0}\" size=\"15\" >",
                    "eth0 (External interface)"
                },
                new List<string>()
                {
                    "Sets the IP-Address of the interface used for connecting to the SP-ICE-3 via an Ethernet cable."+
                    "<br />"+
                    "If the field is empty or contains an invalid IPv4-Address, then DHCP will be used instead."+
                    "<br />"+
                    "<b>Note: changing the IPv4-Address could make it impossible to re-connect to the card if you forget the address! Only change this setting if you are sure you know what you are doing.</b>"+
                    "<br /><br />"+
                    "<b>Default: DHCP</b>"
                }
            });

            // The field name "nm0" pairs this netmask with the "ip0" address row; the eth1 rows
            // use "ip1" and "nm1" the same way.
            list.Add(new List<List<string>>()
            {
                new List<string>()
                {
                    $"<input type=\"text\" name=\"nm0\" value=\"{nm0}\" size=\"15\" >",
                    "eth0 (External interface)"
                },
                new List<string>()
                {
                    "Sets the IPv4-Netmask of the interface used for connecting to the SP-ICE-3 via an Ethernet cable."+
                    "<br />"+
                    "If the field is empty or contains an invalid IPv4-Netmask, then 255.255.0.0 will be used instead."+
                    "<br />"+
                    "<b>Note: changing the IPv4-Netmask could make it impossible to re-connect to the card if you forget the mask value! Only change this setting if you are sure you know what you are doing.</b>"+
                    "<br /><br />"+
                    "<b>Default: 255.255.0.0</b>"
                }
            });

            list.Add(new List<List<string>>()
            {
                new List<string>()
                {
                    $"<input type=\"text\" name=\"ip1\" value=\"{ip1}\" size=\"15\" >",
                    "eth1 (Internal interface)"
                },
                new List<string>()
                {
                    "Sets the IP-Address of the interface used for connecting to the SP-ICE-3 via the PCIe connector."+
                    "<br />"+
                    "If the field is empty or contains an invalid IPv4-Address, then DHCP will be used instead."+
                    "<br />"+
                    "<b>Note: changing the IPv4-Address could make it impossible to re-connect to the card if you forget the address! Only change this setting if you are sure you know what you are doing.</b>"+
                    "<br /><br />"+
                    "<b>Default: DHCP</b>"
                }
            });

            list.Add(new List<List<string>>()
            {
                new List<string>()
                {
                    $"<input type=\"text\" name=\"nm1\" value=\"{nm1}\" size=\"15\" >",
                    "eth1 (Internal interface)"
                },
                new List<string>()
                {
                    "Sets the IPv4-Netmask of the interface used for connecting to the SP-ICE-3 via the PCIe connector."+
                    "<br />"+
                    "If the field is empty or contains an invalid IPv4-Netmask, then 255.255.0.0 will be used instead."+
                    "<br />"+
                    "<b>Note: changing the IPv4-Netmask could make it impossible to re-connect to the card if you forget the mask value! Only change this setting if you are sure you know what you are doing.</b>"+
                    "<br /><br />"+
                    "<b>Default: 255.255.0.0</b>"
                }
            });

            if (!ip0.ToUpper().Contains("DHCP") || !ip1.ToUpper().Contains("DHCP"))
            {
                // Being last, this entry is the only one that can be missing, so callers that read
                // by position can expect six or seven entries.
                list.Add(new List<List<string>>()
                {
                    new List<string>()
                    {
                        $"<input type=\"text\" name=\"gw\" value=\"{gw}\" size=\"15\" >",
                        "Default Gateway"
                    },
                    new List<string>()
                    {
                        "Sets the IPv4-Address of the Default Gateway used by the SP-ICE-3."+
                        "<br />"+
                        "If the field is empty or contains an invalid IPv4-Address, then no default gateway will be used."+
                        "<br />"+
                        "<b>Note: changing the Default Gateway could make it impossible to re-connect to the card! Only change this setting if you are sure you know what you are doing.</b>"+
                        "<br /><br />"+
                        "<b>Default: (none)</b>"
                    }
                });
            }


            // The list is built fresh on each call, so changes a caller makes to it do not affect
            // later calls.
            return list;
        }


    }
}
