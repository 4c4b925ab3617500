/*
 * Holds string tag constants for lane management, each value identical to its constant name, so
 * tags compare as plain text.
 */
namespace Braroro.Calvavia.TC.LCSEngine.Dto.LaneManagement
{
    public static class LaneTag
    {
        public const string LC_RED_CROSS = "LC_RED_CROSS";
        public const string LC_YELLOW_RIGHT_ARROW = "LC_YELLOW_RIGHT_ARROW";
        public const string LC_YELLOW_LEFT_ARROW = "LC_YELLOW_LEFT_ARROW";
        public const string BLANK = "BLANK";
        public const string LIMIT = "LIMIT";
    }
}
