using System;
using NorleLor.Models.StandardModels;

namespace NorleLor.ViewModels.CustomEventArgs
{
    /// <summary>
    /// The behaviour that has been logged on pupils, and its category.
    /// </summary>
    public class BehaviourLoggedEventArgs : EventArgs
    {
        /// <summary>
        /// Both values are stored exactly as given; neither is checked for null.
        /// </summary>
        public BehaviourLoggedEventArgs(Behaviour behaviour, BehaviourCategory category)
        {
            Behaviour = behaviour;
            Category = category;
        }

        public Behaviour Behaviour { get; }

        public BehaviourCategory Category { get; }
    }
}
