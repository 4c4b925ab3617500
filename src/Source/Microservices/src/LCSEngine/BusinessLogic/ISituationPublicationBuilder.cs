/*
 * Declares a parameterless builder of a DATEX II D2LogicalModel document.
 */
using Braroro.Elvovia.TC.Libs.DataModels.Datex.V2_3;

namespace Braroro.Calvavia.TC.LCSEngine.BusinessLogic
{
    public interface ISituationPublicationBuilder
    {
        D2LogicalModel BuildSituationPublication();
    }
}
