using System.Collections.Generic;
using ch.pelvafen.lib.rtpiclient.Model;

namespace RensaDex.Model
{
    /// <summary>
    /// Stops that share the first letter of their name.
    /// </summary>
    public class GroupList
    {
        public string Title { get; set; }
        public List<Target> Targets { get; set; }

        public GroupList(string title, List<Target> targets)
        {
            Title = title;
            Targets = targets;
        }
    }
}
