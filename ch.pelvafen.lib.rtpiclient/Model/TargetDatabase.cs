/*
 * SQLite row for a stop, with coordinates as doubles and its routes and route directions stored as
 * strings.
 */
using SQLite;

namespace ch.pelvafen.lib.rtpiclient.Model
{

    public class TargetDatabase
    {
        [PrimaryKey]
        public int Id { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public double Lat { get; set; }
        public double Lon { get; set; }
        public string Routes { get; set; }
        public string RouteDirections { get; set; }

    }
}
