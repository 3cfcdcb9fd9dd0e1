/*
 * Writes one log line to debug output: the method name and the message, joined by a colon.
 */
using System.Diagnostics;

namespace ch.pelvafen.lib.rtpiclient
{
    public static class Output
    {
        public static void WriteLog(string MethodName, string Content)
        {
            Debug.WriteLine(MethodName + ":" + Content);
        }
    }
}
