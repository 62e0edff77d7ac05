/*
 * Holds shared static read-only values: true and false as ushort and string, a source limit, two
 * read block sizes and a default transport state.
 */
namespace ValraRix
{
    public class Constants
    {
        /// <summary>
        /// Instances hold no state, since every value is static.
        /// </summary>
        public Constants()
        {
        }
    
        public static readonly ushort kTrue = 1;
        public static readonly ushort kFalse = 0;

        public static readonly string kTrueStr = "true";
        public static readonly string kFalseStr = "false";

        public static readonly ushort kMaxSources = 50;
        public static readonly ushort kChannelReadBlockSize = 40;
        public static readonly ushort kTrackReadBlockSize = 10;

        public static readonly string kDefaultTransportState = "Connected";
    }
}
