using System;

namespace NorleLor.Models.StandardModels
{
    public class BehaviourCategory
    {
        public Guid Id { get; set; }
        /// <summary>
        /// An unsigned int representation of a colour
        /// </summary>
        public uint Colour { get; set; }
        /// <summary>
        /// Order ranks categories. IsPositive and ShowColour are per category, not per behaviour.
        /// </summary>
        public string Name { get; set; }
        public int Order { get; set; }
        public bool IsPositive { get; set; }
        public bool ShowColour { get; set; }
    }
}
