/*
 * Builds one JSON object per panel data DTO, joining in that panel's module image tags and the
 * scenario id of the first scenario-panel row with the same PanelId.
 */
using System;
using System.Collections.Generic;
using Braroro.Calvavia.TC.LCSEngine.Dto.LaneManagement;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace Braroro.Calvavia.TC.LCSEngine.Utils
{
    internal class Utils
    {
        public static List<JObject> CastDataDtosToJSObject(
            List<LM_CurrentDataDto> dtos,
            List<LM_ModuleTagDto> moduleTagDtos,
            List<LM_ScenarioPanelDto> scenarioPanelDtos)
        {

            var tmpObj = new List<JObject>();

            foreach (var dto in dtos)
            {
                // An exception while building one entry drops only that panel; the remaining DTOs
                // are still processed, so the result can be shorter than dtos.
                try
                {
                    var modulesTags = new JArray();

                    moduleTagDtos.Where(tagDto => tagDto.PanelId == dto.PanelId)
                    .Select(tag => new JObject()
                    {
                        {"ModuleId",tag.ModuleId},
                        {"ImgTag",tag.ImgTag}
                    })
                    .ToList().ForEach(tagJSON => modulesTags.Add(tagJSON));

                    // With no matching row the null-conditional yields null, so Scenario is stored
                    // as a null JSON value.
                    var scenarioLoaded = scenarioPanelDtos.FirstOrDefault(dataDto => dataDto.PanelId == dto.PanelId)?.ScenarioId;


                    var tmp = new JObject()
                    {
                        {"PanelId",dto.PanelId },
                        {"Status", dto.Status },
                        {"Scenario",scenarioLoaded},
                        {"Snapshot", dto.Snapshot },
                        {"Modules", modulesTags }
                    };

                    tmpObj.Add(tmp);
                }
                catch (Exception)
                {
                }
            }

            return tmpObj;
        }
    }
}
