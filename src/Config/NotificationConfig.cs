/*
 * Plain settable settings that pair a use case with situation message type and subtype numbers.
 */
namespace Braroro.Calvavia.TC.LCSEngine.Config
{
    public class NotificationConfig
    {
        public string UseCase { get; set; }
        public int SituationMessageType { get; set; }
        public int SituationMessageSubType { get; set; }
    }
}
