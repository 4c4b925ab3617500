/*
 * Describes one group of modules at a position. It holds the group's closing speed limit and its
 * highest speed that can be displayed, and links to the previous and next groups by panel and
 * group id.
 */
using System.Collections.Generic;

namespace Braroro.Calvavia.TC.LCSEngine.Dto.LaneManagement
{
    [System.Serializable]
    public class Group
    {
        public int Id { get; set; }
        public int Position { get; set; }
        public int CloseLimitSpeed { get; set; }
        public int MaxDisplayableLimitSpeed { get; set; }
        public List<Prev> Prevs { get; set; }
        public List<Next> Nexts { get; set; }
        public List<Module> Modules { get; set; }
    }
}
