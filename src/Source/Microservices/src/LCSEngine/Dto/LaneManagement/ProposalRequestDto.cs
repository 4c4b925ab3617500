/*
 * Carries a proposal request for a street, with the panel modules given both as a list and as a
 * single string.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Braroro.Calvavia.TC.LCSEngine.Dto.LaneManagement
{
    public class ProposalRequestDto
    {
        public string Request { get; set; }

        /// <summary>
        /// Being nullable, StreetId fails [Required] validation when it is absent instead of
        /// quietly defaulting to 0.
        /// </summary>
        [Required]
        public int? StreetId { get; set; }

        public List<PanelDto> ListModulesPanel { get; set; }

        /// <summary>
        /// [Required] also rejects an empty string here.
        /// </summary>
        [Required]
        public string ModulesPanel { get; set; }
    }
}
