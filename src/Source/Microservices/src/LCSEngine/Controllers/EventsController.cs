/*
 * Serves an HTTP POST endpoint that returns the situation publication produced by the injected
 * builder as a D2LogicalModel. Any exception thrown while building it is logged and answered with
 * a 400 response.
 */
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using Braroro.Calvavia.TC.LCSEngine.BusinessLogic;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.DataModels.Datex.V2_3;
using Braroro.Elvovia.TC.Libs.Hosting.AspNetCore;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Braroro.Calvavia.TC.LCSEngine.Controllers
{
    public class EventsController : HostedControllerBase
    {
        private readonly ISituationPublicationBuilder situationPublicationBuilder;

        public EventsController(ISituationPublicationBuilder situationPublicationBuilder)
        {
            this.situationPublicationBuilder = situationPublicationBuilder;
        }


        /// <summary>
        /// Cross-origin calls use the "allowAny" policy. The route template resolves to
        /// Events/Events.
        /// </summary>
        [EnableCors("allowAny")]
        [HttpPost]
        [Route("[controller]/[action]")]
        public ActionResult<D2LogicalModel> Events()
        {
            // The result comes straight from the builder with no caching, so every call builds the
            // publication again.
            try
            {
                return Ok(this.situationPublicationBuilder.BuildSituationPublication());
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex);
                return BadRequest();
            }
        }

        private static readonly JsonSerializerOptions serializerOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = null,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };
    }
}
