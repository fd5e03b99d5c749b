/*
 * Describes one disk for the monitoring data, with its name, free space, size, and warning and SSD
 * flags. It is serialized under the contract name Define_Disk_Info.
 */
using System.Runtime.Serialization;
namespace API_Dynamic
{
    [DataContract(Name = "Define_Disk_Info")]
    public class Disk_Info
    {

        [DataMember(Name = "Warn")]
        public bool Warn
        {
            get { return warn; }
            set { warn = value; }
        }
        [DataMember(Name = "Disk_Name")]
        public string Disk_Name
        {
            get { return disk_Name; }
            set { disk_Name = value; }
        }
        [DataMember(Name = "Available")]
        public double Available
        {
            get { return available; }
            set { available = value; }
        }
        [DataMember(Name = "DiskSize")]
        public double DiskSize
        {
            get { return diskSize; }
            set { diskSize = value; }
        }

        [DataMember(Name = "IsSSD")]
        public bool IsSSD
        {
            get { return isSSD; }
            set { isSSD = value; }
        }
        /// <summary>
        /// Defaults to true for objects built in code. Deserialization skips field initializers, so
        /// a deserialized entry without IsSSD reads false.
        /// </summary>
        private bool isSSD = true;
        private bool warn;

        private string disk_Name;
        private double available;
        private double diskSize;
    }
}
