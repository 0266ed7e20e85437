using System;

namespace ColumbiaToolbox
{
    /// <summary>
    /// the table of the firmware's variables: their DINQUIRE names and whether the Service tab may set them.
    /// </summary>
    public static class ColumbiaFirmware
    {
        static readonly string[] names = {
            "MODEL", "SERIALNUMBER", "REVDATE", "STM8DATE", "FWPRIMARY", "FWSECONDARY",
            "HOMEPOS", "PAPERSENSEPOS", "SKEW", "TEAROFFPOS", "INTERPOFFSET", "LANGUAGE",
            "IPADDRESS", "SUBNET", "GATEWAY", "DHCP", "MACPHY",
            "SOLENOID", "BACKBASEFORCE", "ALIGNMENT"
        };

        /* the network, MAC and serial number have their own buttons; dates and versions are the printer's */
        static readonly string[] settable = {
            "MODEL", "HOMEPOS", "PAPERSENSEPOS", "SKEW", "TEAROFFPOS", "INTERPOFFSET", "LANGUAGE",
            "BACKBASEFORCE", "ALIGNMENT"
        };

        public static int GetLength()
        {
            return names.Length;
        }

        public static string GetString(int index)
        {
            return names[index];
        }

        public static bool GetSettable(int index)
        {
            return Array.IndexOf(settable, names[index]) >= 0;
        }
    }
}
