/*
 * Holds a four-part version (major.minor.release.build), parses it from a dotted string, orders
 * two versions and prints them back in dotted form.
 */
using System;
using System.Linq;

namespace GCHawkFirmwareUpgrader.Models
{
    //from Stellaris TM4C1294 tm4c1294ncpdt.pdf
    class TivaVersion
    {
        internal ushort Major { get; set; }
        internal ushort Minor { get; set; }
        internal ushort Release { get; set; }
        internal uint Build { get; set; }

        internal TivaVersion()
        { }

        internal TivaVersion(string version)
        {
            // Missing or non-numeric parts stay 0 and parts after the fourth are ignored, so "2.x"
            // gives 2.0.0.0.
            string[] parts = version.Split(new[] { '.' }); // Split string
            if (parts.Length >=1)
            {
                // The ushort cast wraps silently, so "70000" becomes 4464 (70000 minus 65536);
                // only Build keeps the full 32-bit value.
                if (UInt32.TryParse(parts[0], out uint i))
                { Major = (ushort)i; }
            }
            if (parts.Length >= 2)
            {
                if (UInt32.TryParse(parts[1], out uint i))
                { Minor = (ushort)i; }
            }
            if (parts.Length >= 3)
            {
                if (UInt32.TryParse(parts[2], out uint i))
                { Release = (ushort)i; }
            }
            if (parts.Length >= 4)
            {
                if (UInt32.TryParse(parts[3], out uint i))
                { Build = i; }
            }
        }

        internal int Compare(TivaVersion other)
        {
            if(Major > other.Major)
            { return 1; }
            else if (Major < other.Major)
            { return -1; }

            if (Minor > other.Minor)
            { return 1; }
            else if (Minor < other.Minor)
            { return -1; }

            if (Release > other.Release)
            { return 1; }
            else if (Release < other.Release)
            { return -1; }

            if (Build > other.Build)
            { return 1; }
            else if (Build < other.Build)
            { return -1; }

            return 0;
        }

        /// <summary>
        /// This hides object.ToString rather than overriding it, so the dotted form appears only
        /// when the call is made on a TivaVersion-typed reference.
        /// </summary>
        internal string ToString()
        {
            return $"{Major}.{Minor}.{Release}.{Build}";
        }
    }
}
