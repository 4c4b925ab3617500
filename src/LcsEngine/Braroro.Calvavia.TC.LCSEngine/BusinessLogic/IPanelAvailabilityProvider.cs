/*
 * Declares a lookup taking a panel GUID string and returning IsPanelAvailableResult.
 */
namespace Braroro.Calvavia.TC.LCSEngine.BusinessLogic
{
    public interface IPanelAvailabilityProvider
    {
        IsPanelAvailableResult PanelAvailableStatus(string panelGuid);
    }
}
