/*
 * Stand-in for the EC access library that goes through WMI ACPI methods; the embedded controller
 * is a device and isn't here. Its 256 EC bytes are held in memory, one device for the process,
 * all 0 at start. The library's major version comes from the WMIACPI_MAJOR_VERSION environment
 * setting, 2 when unset, so that both access routes of the plug-in can run.
 */
using System;

namespace MSIWMIACPI2
{
    public class WmiAcpiLib2
    {
        public enum Methods
        {
            Get_Data,
            Set_Data
        }

        /// <summary>
        /// Flag is 1 on success; Data holds the bytes read.
        /// </summary>
        public class InvokeResults
        {
            public int Flag;
            public byte[] Data;
        }

        private static readonly byte[] _ecMemory = new byte[256];

        public int WmiMajorVersion
        {
            get
            {
                return Int32.TryParse(Environment.GetEnvironmentVariable("WMIACPI_MAJOR_VERSION"), out int iVersion) ? iVersion : 2;
            }
        }

        /// <summary>
        /// Get_Data reads the byte at bIndex; Set_Data writes bData[0] there.
        /// </summary>
        public InvokeResults InvokeWmiMethod(Methods method, byte bIndex, byte[] bData)
        {
            lock (_ecMemory)
            {
                if (method == Methods.Set_Data)
                {
                    _ecMemory[bIndex] = bData[0];
                }
                return new InvokeResults { Flag = 1, Data = new byte[] { _ecMemory[bIndex] } };
            }
        }
    }
}
