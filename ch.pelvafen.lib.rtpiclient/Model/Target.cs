/*
 * A named stop grouping its identifiers; Worker.SetOnDemandTarget sets IsOnDemand by name.
 */
using System.Collections.Generic;

namespace ch.pelvafen.lib.rtpiclient.Model
{
    public class Target
    {
        public string Name { get; set; }
        public List<Identifier> Identifiers { get; set; }
        public bool IsOnDemand { get; set; }
    }
}
