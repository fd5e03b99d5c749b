/*
 * Wraps a list of monitoring snapshots for data-contract serialization, with its one member
 * serialized under the name Define_MonitoringData.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace API_Dynamic
{
    [DataContract(Name = "Define_MonitoringDataList")]
    public class Define_MonitoringDataList
    {
        [DataMember(Name = "Define_MonitoringData")]
        public List<Define_MonitoringData> List_Define_MonitoringData { get; set; }



    }

}
