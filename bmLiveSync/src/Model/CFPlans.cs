using System;
using System.Collections.Generic;
using System.Linq;

namespace bmLiveSync.Model
{
    /// <summary>
    /// Returned sctructure from orion/plans/devops-service/cf-plans?org={org}&space={space}
    /// The manifest was sent, just echoed back.
    /// Plans lists available/applicable plans.
    /// </summary>
    public class CFPlan
    {
        /// <summary>
        /// Fields mirror the plans response, so renaming them breaks deserialization.
        /// </summary>
        public string ApplicationType { get; set; }
        public Manifest Manifest { get; set; }
        public string Planner { get; set; }
        public IList<string> Required { get; set; }
        public string Type { get; set; }
        public string Wizard { get; set; }
    }

    public class CFPlansResponse
    {
        /// <summary>
        /// Plans arrive under "Children"; this may be null if the key is absent.
        /// </summary>
        public IList<CFPlan> Children { get; set; }
    }
}
