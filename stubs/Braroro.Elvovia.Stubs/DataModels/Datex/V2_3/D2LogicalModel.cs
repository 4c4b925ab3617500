// Stand-in for the maker's generated DATEX II 2.3 model (Braroro.Elvovia.TC.Libs.DataModels.Datex.V2_3):
// like a model generated from the schema it is one file, and it holds only the classes and members
// that the situation publication builder fills.
using System;
using System.Text.Json.Serialization;
using System.Xml;
using System.Xml.Serialization;

namespace Braroro.Elvovia.TC.Libs.DataModels.Datex.V2_3
{
    [XmlRoot("d2LogicalModel", Namespace = Namespace)]
    public class D2LogicalModel
    {
        public const string Namespace = "http://datex2.eu/schema/2/2_0";

        [XmlAttribute]
        public string modelBaseVersion { get; set; } = "2";

        public Exchange exchange { get; set; }

        public PayloadPublication payloadPublication { get; set; }
    }

    public class Exchange
    {
        public InternationalIdentifier supplierIdentification { get; set; }
    }

    public class InternationalIdentifier
    {
        public string country { get; set; }

        public string nationalIdentifier { get; set; }
    }

    [XmlInclude(typeof(SituationPublication))]
    [JsonDerivedType(typeof(SituationPublication), nameof(SituationPublication))]
    [XmlType(Namespace = D2LogicalModel.Namespace)]
    public abstract class PayloadPublication
    {
        public DateTime publicationTime { get; set; }

        public InternationalIdentifier publicationCreator { get; set; }

        [XmlAttribute]
        public string lang { get; set; }
    }

    [XmlType(Namespace = D2LogicalModel.Namespace)]
    public class SituationPublication : PayloadPublication
    {
        [XmlElement("situation")]
        public Situation[] situation { get; set; }
    }

    public class Situation
    {
        [XmlAttribute]
        public string id { get; set; }

        [XmlAttribute]
        public string version { get; set; }

        [XmlElement("situationRecord")]
        public SituationRecord[] situationRecord { get; set; }
    }

    [XmlInclude(typeof(RoadOrCarriagewayOrLaneManagement))]
    [XmlInclude(typeof(SpeedManagement))]
    [JsonDerivedType(typeof(RoadOrCarriagewayOrLaneManagement), nameof(RoadOrCarriagewayOrLaneManagement))]
    [JsonDerivedType(typeof(SpeedManagement), nameof(SpeedManagement))]
    [XmlType(Namespace = D2LogicalModel.Namespace)]
    public abstract class SituationRecord
    {
        [XmlAttribute]
        public string id { get; set; }

        [XmlAttribute]
        public string version { get; set; }

        public DateTime situationRecordCreationTime { get; set; }

        public Validity validity { get; set; }

        public Impact impact { get; set; }

        public GroupOfLocations groupOfLocations { get; set; }
    }

    [XmlType(Namespace = D2LogicalModel.Namespace)]
    public class RoadOrCarriagewayOrLaneManagement : SituationRecord
    {
        public RoadOrCarriagewayOrLaneManagementTypeEnum roadOrCarriagewayOrLaneManagementType { get; set; }
    }

    /// <summary>
    /// This stub has only laneClosures, while the DATEX II 2.3 enum also defines values such as
    /// roadClosed and contraflow.
    /// </summary>
    public enum RoadOrCarriagewayOrLaneManagementTypeEnum
    {
        laneClosures
    }

    [XmlType(Namespace = D2LogicalModel.Namespace)]
    public class SpeedManagement : SituationRecord
    {
        public SpeedManagementTypeEnum speedManagementType { get; set; }

        public float temporarySpeedLimit { get; set; }
    }

    /// <summary>
    /// This stub has only speedRestrictionInOperation, while the DATEX II 2.3 enum defines further
    /// speed management types.
    /// </summary>
    public enum SpeedManagementTypeEnum
    {
        speedRestrictionInOperation
    }

    public class Validity
    {
        public ValidityStatusEnum validityStatus { get; set; }

        public OverallPeriod validityTimeSpecification { get; set; }
    }

    /// <summary>
    /// This stub has only active, while the DATEX II 2.3 enum also defines suspended and
    /// definedByValidityTimeSpec.
    /// </summary>
    public enum ValidityStatusEnum
    {
        active
    }

    public class OverallPeriod
    {
        public DateTime overallStartTime { get; set; }
    }

    public class Impact
    {
        public int numberOfOperationalLanes { get; set; }
    }

    [XmlInclude(typeof(Linear))]
    [JsonDerivedType(typeof(Linear), nameof(Linear))]
    [XmlType(Namespace = D2LogicalModel.Namespace)]
    public abstract class GroupOfLocations
    {
    }

    [XmlType(Namespace = D2LogicalModel.Namespace)]
    public class Linear : GroupOfLocations
    {
        public _ExtensionType linearExtension { get; set; }
    }

    public class _ExtensionType
    {
        [XmlAnyElement]
        [JsonIgnore]
        public XmlElement[] Any { get; set; }
    }
}
