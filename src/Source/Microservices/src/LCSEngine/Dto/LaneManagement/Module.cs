/*
 * Represents one module and derives its state from ImgTag.
 */
using System.Collections.Generic;

namespace Braroro.Calvavia.TC.LCSEngine.Dto.LaneManagement
{
    [System.Serializable]
    public class Module
    {
        public string ModuleId { get; set; }
        public string Type { get; set; }
        public int? Position { get; set; }
        public string Tag { get; set; }
        public string ImgTag { get; set; }
        public bool IsDivergence { get; set; }
        public bool IsSpecialClosure { get; set; }
        public List<Module> Destination { get; set; }
        public List<Module> Divergence { get; set; }
        public bool IsDestionationDivergence { get; set; }

        /// <summary>
        /// A tag holding "LIMIT" counts as a speed limit, and a tag holding "_ARROW" counts as an
        /// arrow.
        /// </summary>
        public bool IsSpeedLimit
        {
            get { return ImgTag != null && ImgTag.Contains("LIMIT"); }
        }

        /// <summary>
        /// A null tag counts as open. Any other tag is open only if it is a speed limit or an
        /// arrow, so IsOpen and IsClose are never both true.
        /// </summary>
        public bool IsOpen
        {
            get { return IsSpeedLimit || IsArrow || ImgTag == null; }
        }

        public bool IsClose
        {
            get { return !IsOpen && ImgTag != null; }
        }

        public bool IsArrow
        {
            get { return ImgTag != null && ImgTag.Contains("_ARROW"); }
        }

        public int? SpeedLimit
        {
            // Parsing strips "LIMIT_" from the tag, so "LIMIT_80" gives 80. A tag that holds
            // "LIMIT" but leaves text that is not a number makes int.Parse throw.
            get { return !IsSpeedLimit ? null : int.Parse(ImgTag.Replace("LIMIT_", "")); }
        }


        /// <summary>
        /// Equality and the hash use only ModuleId and ImgTag, so sets and dictionaries merge
        /// modules that differ in any other field.
        /// </summary>
        public override bool Equals(object obj)
        {
            var item = obj as Module;

            if (item == null)
            {
                return false;
            }

            return this.ModuleId == item.ModuleId &&
                   this.ImgTag == item.ImgTag;
        }

        public override int GetHashCode()
        {
            return System.HashCode.Combine(this.ModuleId, this.ImgTag);
        }
    }
}
