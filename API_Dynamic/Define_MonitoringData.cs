/*
 * Holds one snapshot of monitoring values as a data contract, each property serialized under its
 * DataMember name. Temperatures appear both as integers and as strings, under separate names. The
 * constructor calls Clear, so a newly built object has zeros, empty strings and an empty disk list
 * rather than nulls.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
namespace API_Dynamic
{
    [DataContract(Name = "Define_MonitoringData")]
    public class Define_MonitoringData
    {
        #region CPU
        [DataMember(Name = "CpuUsage")]
        public int CpuUsage { get; set; }
        #endregion


        #region GPU
        [DataMember(Name = "GpuUsage")]
        public int GpuUsage { get; set; }
        #endregion

        #region Disk
        [DataMember(Name = "DiskLoading")]
        public int DiskLoading { get; set; }
        #endregion

        #region Memory
        [DataMember(Name = "MemoryUsage")]
        public int MemoryUsage { get; set; }
        #endregion

        #region Battery
        /// <summary>
        /// Whole percent, written through PerformanceMonitor's BatteryLifePercent setter.
        /// </summary>
        [DataMember(Name = "BatteryLifePercent")]
        public int BatteryLifePercent { get; set; }
        #endregion

        #region Temperature
        [DataMember(Name = "CpuTemperature_int")]
        public int CpuTemperature_int { get; set; }

        [DataMember(Name = "GpuTemperature_int")]
        public int GpuTemperature_int { get; set; }
        #endregion

        #region LAN WIFI
        [DataMember(Name = "EthernetTraffic")]
        public int EthernetTraffic { get; set; }

        [DataMember(Name = "WifiTraffic")]
        public int WifiTraffic { get; set; }         
        #endregion

        #region DTPC
        [DataMember(Name = "PowerPlanName")]
        public string PowerPlanName { get; set; }

        [DataMember(Name = "PowerConsumption")]
        public string PowerConsumption { get; set; }
        #endregion


        #region FanSpeed
        [DataMember(Name = "CpuFanSpeed")]
        public string CpuFanSpeed { get; set; }
        [DataMember(Name = "GpuFanSpeed")]
        public string GpuFanSpeed { get; set; }
        #endregion


        #region Temperature
        [DataMember(Name = "CpuTemperature")]
        public string CpuTemperature { get; set; }
        [DataMember(Name = "GpuTemperature")]
        public string GpuTemperature { get; set; }
        #endregion

        #region ClockSpeed
        [DataMember(Name = "CpuClock")]
        public string CpuClock { get; set; }
        [DataMember(Name = "CpuVClock")]
        public string CpuVClock { get; set; }
        #endregion

        [DataMember(Name = "CPU_Name")]
        public string CPU_Name { get; set; }

        /// <summary>
        /// Entries serialize under their own contract name, Define_Disk_Info.
        /// </summary>
        [DataMember(Name = "UserDiskInfoList")]
        public List<Disk_Info> UserDiskInfoList { get; set; }





        /// <summary>
        /// DataContractSerializer does not run constructors when deserializing, so members missing
        /// from the input stay null or zero there even though Clear sets them here.
        /// </summary>
        public Define_MonitoringData()
        {
            Clear();
        }

        /// <summary>
        /// Numbers go to 0 and strings to empty, so serialization never emits a null string from a
        /// freshly built object.
        /// </summary>
        public void Clear()
        {
            CpuUsage = 0;

            GpuUsage = 0;

            DiskLoading = 0;

            MemoryUsage = 0;

            BatteryLifePercent = 0;

            CpuTemperature_int = 0;

            GpuTemperature_int = 0;

            EthernetTraffic = 0;

            WifiTraffic = 0;

            PowerPlanName = "";

            PowerConsumption = "";

            CpuFanSpeed = "";

            GpuFanSpeed = "";

            CpuTemperature = "";

            GpuTemperature = "";

            CpuClock = "";

            CpuVClock = "";

            CPU_Name = "";


            // Assigns a new list instead of clearing the old one, so code holding the previous
            // list keeps its entries.
            UserDiskInfoList = new List<Disk_Info>();






 
        }




    }
    

}
