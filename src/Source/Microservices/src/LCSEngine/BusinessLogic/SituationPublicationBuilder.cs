/*
 * Turns the repository's current lane-open and speed-reduction records into one DATEX II situation
 * publication, with one Situation per record. BuildSituationPublication maps both lists through
 * BuildSituation, which fills the fields both record kinds share and asks the extension builder
 * for XML naming the record's arc. Lane closures come first in the situation array, followed by
 * speed reductions.
 */
using System;
using System.Linq;
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.DataModels.Datex.V2_3;

namespace Braroro.Calvavia.TC.LCSEngine.BusinessLogic
{
    /// <summary>
    /// Builds the DATEX II situation publication of the lane closures and speed reductions shown now.
    /// </summary>
    public class SituationPublicationBuilder : ISituationPublicationBuilder
    {
        private readonly ISituationInfoRepository situationInfoRepository;
        private readonly IXmlDocumentLinearLocationExtensionBuilder linearLocationExtensionBuilder;

        public SituationPublicationBuilder(ISituationInfoRepository situationInfoRepository, IXmlDocumentLinearLocationExtensionBuilder linearLocationExtensionBuilder)
        {
            this.situationInfoRepository = situationInfoRepository;
            this.linearLocationExtensionBuilder = linearLocationExtensionBuilder;
        }

        public D2LogicalModel BuildSituationPublication()
        {
            // Both repository methods are called at once, but the Select projections are lazy.
            // BuildSituation and the extension builder run only when ToArray enumerates the
            // concatenation.
            var laneClosures = this.situationInfoRepository.GetLaneOpenSituationInfos()
                .Select(info => BuildSituation(info.SituationId, info.StartTime, info.Arc, new RoadOrCarriagewayOrLaneManagement
                {
                    roadOrCarriagewayOrLaneManagementType = RoadOrCarriagewayOrLaneManagementTypeEnum.laneClosures,
                    impact = new Impact { numberOfOperationalLanes = info.NumberOfOperationalLanes }
                }));

            var speedReductions = this.situationInfoRepository.GetSpeedReductionSituationInfos()
                .Select(info => BuildSituation(info.SituationId, info.StartTime, info.Arc, new SpeedManagement
                {
                    speedManagementType = SpeedManagementTypeEnum.speedRestrictionInOperation,
                    temporarySpeedLimit = info.MaxSpeed
                }));

            // One supplier instance is used both as the exchange's supplier identification and as
            // the publication creator.
            var supplier = new InternationalIdentifier { country = "it", nationalIdentifier = "LCSEngine" };

            return new D2LogicalModel
            {
                exchange = new Exchange { supplierIdentification = supplier },
                payloadPublication = new SituationPublication
                {
                    lang = "it",
                    publicationTime = Clock.Now,
                    publicationCreator = supplier,
                    situation = laneClosures.Concat(speedReductions).ToArray()
                }
            };
        }

        /// <summary>
        /// Mutates the record passed in rather than copying it. The record and its wrapping
        /// Situation get the same id and a fixed version "1". The start time is used both as the
        /// creation time and as the overall validity start.
        /// </summary>
        private Situation BuildSituation(string situationId, DateTime startTime, Asset arc, SituationRecord record)
        {
            record.id = situationId;
            record.version = "1";
            record.situationRecordCreationTime = startTime;
            record.validity = new Validity
            {
                validityStatus = ValidityStatusEnum.active,
                validityTimeSpecification = new OverallPeriod { overallStartTime = startTime }
            };
            record.groupOfLocations = new Linear
            {
                linearExtension = new _ExtensionType { Any = new[] { this.linearLocationExtensionBuilder.Build(arc).DocumentElement } }
            };

            return new Situation { id = situationId, version = "1", situationRecord = new[] { record } };
        }
    }
}
