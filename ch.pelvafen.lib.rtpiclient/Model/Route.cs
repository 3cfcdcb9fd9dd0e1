/*
 * One route of a basin. Worker finds it by Uid in the origin basin and builds ttfn codes from
 * External. For basin "FLP" it first prefixes External with "0".
 */
namespace ch.pelvafen.lib.rtpiclient.Model
{
    public class Route
    {
        public string Icon { get; set; }
        public string Map { get; set; }
        public string TransType { get; set; }
        public string External { get; set; }
        public string Code { get; set; }
        public string Forecolor { get; set; }
        public ushort Uid { get; set; }
        public bool IsOwn { get; set; }
        public string ShortCode { get; set; }
        public string Backcolor { get; set; }
        public string Description { get; set; }
    }
}
