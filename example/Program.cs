// Stands in for the SIMPL+ module that loads ValraRix on a control processor, with standard input
// for the device link (the lines a streamer or preamp sends) and for the panel's presses (commands).

using System;

namespace ValraRix.Example
{
    public class Program
    {
        /// <summary>
        /// Names of Info's public fields, which PrintInfo reads by reflection in this order; a name
        /// that is not a public field of Info makes GetField return null, and the GetValue call on
        /// it then throws.
        /// </summary>
        private static readonly string[] kInfoFields = { "Title", "Artist", "Album", "Genre", "Composer", "Conductor", "AlbumArtist", "Uri", "ArtworkUri",
            "BitRate", "BitDepth", "SampleRate", "CodecName", "Lossless", "StreamTitle", "StreamArtworkUri", "Error" };

        /// <summary>
        /// One handler serves the whole run, so parsed device state and change flags carry over
        /// from one input line to the next.
        /// </summary>
        private static readonly LpecHandler iHandler = new LpecHandler();

        public static void Main()
        {
            // Log must return a number; this one prints each message and returns 0.
            iHandler.Log = aMessage => { Console.WriteLine("log: " + aMessage); return 0; };
            // List reads the handler raises are printed as outgoing actions; the request text can
            // hold several CRLF-terminated actions, and Send splits them.
            iHandler.EventReadAudioItemList += (aSender, aArgs) => Send(aArgs.Request.ToString());

            string line;
            // Runs until standard input ends, when ReadLine gives null.
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(' ');
                ushort number = 0;
                // A line is numbered only when it is exactly two space-separated words and the
                // second parses as 0 to 65535, so "source 70000" or "source 3 x" fall through to
                // the final branch and are queued as device lines.
                bool numbered = words.Length == 2 && ushort.TryParse(words[1], out number);
                // Only sets the handler's subscription count; nothing is sent for it.
                if (numbered && words[0] == "subscriptions") iHandler.SetSubscriptionCount(number);
                else if (numbered && words[0] == "source") Send(iHandler.SetSourceIndex(number));
                else if (line == "next") Send(iHandler.NextChannelRequest());
                else if (line == "prev") Send(iHandler.PrevChannelRequest());
                else if (line == "disconnect") iHandler.Disconnect();
                else
                {
                    // Any other line, blank or misspelt commands included, is taken as a line from
                    // the device and parsed at once.
                    iHandler.AddMessageToQueue(line);
                    // The returned message type, 0 for a line the handler does not understand,
                    // decides which outputs ShowOutputs prints.
                    ShowOutputs(iHandler.ParseMessageFromQueue());
                    // A list read waiting in the handler goes out on a call with no message queued.
                    iHandler.ParseMessageFromQueue();
                }
            }
        }

        /// <summary>
        /// Prints each action in a block; an empty block, as SetSourceIndex gives for an index past
        /// the source list, prints nothing.
        /// </summary>
        private static void Send(string aActions)
        {
            // RemoveEmptyEntries drops the empty piece after the CRLF that ends each action, so
            // "A\r\nB\r\n" gives just A and B.
            foreach (string action in aActions.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                Console.WriteLine("send: " + action);
            }
        }

        private static void Print(string aName, object aValue)
        {
            Console.WriteLine(aName + " = " + aValue);
        }

        /// <summary>
        /// Reads the handler's change flags straight after the parse that set them, so only what
        /// the last message altered is shown.
        /// </summary>
        private static void ShowOutputs(ushort aType)
        {
            LpecHandler h = iHandler;
            // An alive message prints all four device flags, with no change check.
            if (aType == MessageInfo.TypeAlive)
            {
                Print("HasDs", h.HasDs);
                Print("HasPreamp", h.HasPreamp);
                Print("HasCd", h.HasCd);
                Print("HasMediaRenderer", h.HasMediaRenderer);
            }
            else if (aType == MessageInfo.TypeEvent)
            {
                // Each output prints only when its Changed flag is kTrue, so one event shows just
                // the values it altered.
                if (h.StandbyChanged == Constants.kTrue) Print("Standby", h.Standby);
                if (h.VolumeChanged == Constants.kTrue) Print("Volume", h.Volume);
                if (h.MuteChanged == Constants.kTrue) Print("Mute", h.Mute);
                if (h.RoomNameChanged == Constants.kTrue)
                {
                    Print("RoomName", h.RoomName);
                    Print("RoomNameEncoded", h.RoomNameEncoded);
                }
                if (h.HasVolumeChanged == Constants.kTrue) Print("HasVolume", h.HasVolume);
                if (h.SourceIndexChanged == Constants.kTrue) Print("SourceIndex", h.SourceIndex);
                if (h.SourceCountChanged == Constants.kTrue) Print("SourceCount", h.SourceCount);
                if (h.SourceListChanged == Constants.kTrue)
                {
                    // Entries are read up to SourceCount, and the array length bounds a count
                    // larger than the array.
                    for (int i = 0; i < h.SourceCount && i < h.SourceList.Length; i++)
                    {
                        Source source = h.SourceList[i];
                        Print("SourceList[" + i + "]", source.Name + " (" + source.Type + ") visible " + source.Visible);
                    }
                }
                if (h.SourceIndexVisibleChanged == Constants.kTrue) Print("SourceIndexVisible", h.SourceIndexVisible);
                if (h.SourceCountVisibleChanged == Constants.kTrue) Print("SourceCountVisible", h.SourceCountVisible);
                // Visible sources print by name only; their type and visibility already appear in
                // the full list.
                if (h.SourceListVisibleChanged == Constants.kTrue)
                {
                    for (int i = 0; i < h.SourceCountVisible; i++)
                    {
                        Print("SourceListVisible[" + i + "]", h.SourceListVisible[i].Name);
                    }
                }
                if (h.ChannelIndexChanged == Constants.kTrue) Print("ChannelIndex", h.ChannelIndex);
                if (h.ChannelCountChanged == Constants.kTrue) Print("ChannelCount", h.ChannelCount);
                if (h.TrackIndexChanged == Constants.kTrue) Print("TrackIndex", h.TrackIndex);
                if (h.TrackCountChanged == Constants.kTrue) Print("TrackCount", h.TrackCount);
                if (h.ShuffleChanged == Constants.kTrue) Print("Shuffle", h.Shuffle);
                if (h.RepeatChanged == Constants.kTrue) Print("Repeat", h.Repeat);
                if (h.TimeChanged == Constants.kTrue)
                {
                    Print("TimeElapsed", h.TimeElapsed);
                    Print("TimeRemaining", h.TimeRemaining);
                    Print("IsSeekable", h.IsSeekable);
                }
                // Info, SenderInfo and ReceiverInfo share the Info type, so one reflective printer
                // covers all three.
                if (h.InfoChanged == Constants.kTrue) PrintInfo("Info", h.Info);
                if (h.SenderInfoChanged == Constants.kTrue) PrintInfo("SenderInfo", h.SenderInfo);
                if (h.ReceiverInfoChanged == Constants.kTrue) PrintInfo("ReceiverInfo", h.ReceiverInfo);
                if (h.TransportStateChanged == Constants.kTrue) Print("TransportState", h.TransportState);
                if (h.ConfigurationUrlChanged == Constants.kTrue) Print("ConfigurationUrl", h.ConfigurationUrl);
                if (h.ConfigurationUrlProxyChanged == Constants.kTrue) Print("ConfigurationUrlProxy", h.ConfigurationUrlProxy);
            }
            else if (aType == MessageInfo.TypeResponse)
            {
                // Channel and track lists change on RESPONSE messages, the answers to list reads,
                // not on events.
                if (h.ChannelListChanged == Constants.kTrue) PrintList("ChannelList", h.ChannelList);
                if (h.TrackListChanged == Constants.kTrue) PrintList("TrackList", h.TrackList);
            }
        }

        private static void PrintInfo(string aName, Info aInfo)
        {
            foreach (string field in kInfoFields)
            {
                // Each field is looked up by name on every call and its value boxed for printing.
                Print(aName + "." + field, typeof(Info).GetField(field).GetValue(aInfo));
            }
        }

        private static void PrintList(string aName, AudioItem[] aList)
        {
            for (int i = 0; i < aList.Length; i++)
            {
                // Entries whose metadata has not arrived yet print with empty title, artist and
                // uri, because concatenating a null string adds nothing.
                Print(aName + "[" + i + "]", aList[i].Id + " " + aList[i].Title + " / " + aList[i].Artist + " / " + aList[i].Uri);
            }
        }
    }
}
