/*
 * Exercises LpecHandler through the same calls a control panel makes: device lines go in one at a
 * time through AddMessageToQueue and ParseMessageFromQueue, and then the public properties, change
 * flags and returned action strings are checked. The EventReadAudioItemList subscription copies
 * each list read into iRequests, so a test can assert on the exact ACTION text that would be sent.
 * Helpers build the wire text: DIDL-Lite metadata, escaped source lists, big-endian Base64 id
 * arrays and RESPONSE lines that answer list reads. A list read goes out only on a later call with
 * nothing queued, which Pump makes, so tests alternate Feed and Pump to step through each request
 * and its answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using ValraRix;
using Xunit;

namespace ValraRix.Tests
{
    /// <summary>
    /// Drives LpecHandler as the SIMPL+ module does: each device line through AddMessageToQueue and
    /// ParseMessageFromQueue, then the public state is read.
    /// </summary>
    public class LpecHandlerTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts from a new handler and
        /// an empty request list.
        /// </summary>
        private readonly LpecHandler iHandler = NewHandler();
        private readonly List<string> iRequests = new List<string>();

        public LpecHandlerTests()
        {
            // Records the text of each list read the handler raises, in order, so tests compare
            // whole ACTION lines.
            iHandler.EventReadAudioItemList += (aSender, aArgs) => iRequests.Add(aArgs.Request.ToString());
        }

        private static LpecHandler NewHandler()
        {
            LpecHandler handler = new LpecHandler();
            // Log must return a number; this one drops every message.
            handler.Log = aMessage => 0;
            return handler;
        }

        /// <summary>
        /// Parses each line before the next is queued and returns the type of the last line only,
        /// or 0 when no lines are given.
        /// </summary>
        private static ushort Feed(LpecHandler aHandler, params string[] aLines)
        {
            ushort type = 0;
            foreach (string line in aLines)
            {
                aHandler.AddMessageToQueue(line);
                type = aHandler.ParseMessageFromQueue();
            }
            return type;
        }

        private ushort Feed(params string[] aLines)
        {
            return Feed(iHandler, aLines);
        }

        /// <summary>
        /// A call with no message queued lets one waiting list read go out.
        /// </summary>
        private void Pump()
        {
            // The returned type is ignored; only a list read raised through EventReadAudioItemList
            // matters here.
            iHandler.ParseMessageFromQueue();
        }

        private static string Esc(string aXml)
        {
            // Replaces &, <, >, quotes and apostrophes with entities, so XML can sit inside a
            // quoted argument without a bare double quote ending it early.
            return SecurityElement.Escape(aXml);
        }

        private static string Ids(params int[] aIds)
        {
            // Packs each id as four big-endian bytes and Base64-encodes them, as IdArray carries
            // ids; Ids(300) is bytes 00 00 01 2C, giving AAABLA==.
            return Convert.ToBase64String(aIds.SelectMany(i => new[] { (byte) (i >> 24), (byte) (i >> 16), (byte) (i >> 8), (byte) i }).ToArray());
        }

        private static string Didl(string aItem)
        {
            // The root declares the dc and upnp prefixes that the item's elements use.
            return "<DIDL-Lite xmlns=\"urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\" " +
                "xmlns:upnp=\"urn:schemas-upnp-org:metadata-1-0/upnp/\"><item>" + aItem + "</item></DIDL-Lite>";
        }

        private static string Track(string aTitle)
        {
            return Esc(Didl("<dc:title>" + aTitle + "</dc:title><res>http://localhost/" + aTitle + "</res>"));
        }

        private static string ListResponse(string aList, IEnumerable<int> aIds)
        {
            // Each entry's metadata is escaped once by Track and the whole list again on the next
            // line, so the metadata reaches the handler escaped twice, as XML nested inside XML.
            string entries = string.Concat(aIds.Select(i => "<Entry><Id>" + i + "</Id><Metadata>" + Track("T" + i) + "</Metadata></Entry>"));
            // Entry titles are T plus the id, so id 21 gives title T21.
            return "RESPONSE \"" + Esc("<" + aList + ">" + entries + "</" + aList + ">") + "\"";
        }

        /// <summary>
        /// Each source is "Name,Type,Visible".
        /// </summary>
        private static string SourceXml(params string[] aSources)
        {
            // The comma-split parts fill Name, Type and Visible in order; Visible goes through as
            // text such as true or false.
            string xml = string.Concat(aSources.Select(s => s.Split(',')).Select(p =>
                "<Source><Name>" + p[0] + "</Name><Type>" + p[1] + "</Type><Visible>" + p[2] + "</Visible></Source>"));
            return Esc("<SourceList>" + xml + "</SourceList>");
        }

        private static string DsProduct(string aSourceXml, int aSourceCount, int aSourceIndex)
        {
            return "EVENT 1 0 ModelName \"Stream DS\" ProductName \"Stream DS\" SourceCount \"" + aSourceCount + "\" SourceXml \"" + aSourceXml +
                "\" SourceIndex \"" + aSourceIndex + "\"";
        }

        /// <summary>
        /// The preamp's second input carries the streamer's model name; the merge test expects it
        /// left out, giving six merged sources from seven.
        /// </summary>
        private static readonly string kPreampProduct = "EVENT 2 0 ModelName \"Preamp\" SourceCount \"4\" SourceXml \"" +
            SourceXml("Analog1,Analog,true", "Stream DS,Analog,true", "Analog3,Analog,true", "Phono,Analog,true") + "\" SourceIndex \"1\"";

        /// <summary>
        /// Three visible streamer sources, with index 1, Radio, selected.
        /// </summary>
        private static readonly string kStreamerProduct = DsProduct(SourceXml("Playlist,Playlist,true", "Radio,Radio,true", "Songcast,Receiver,true"), 3, 1);

        private void SetUpStreamerAndPreamp()
        {
            // Both devices are announced first, then the preamp's product event comes before the
            // streamer's.
            Feed("ALIVE Ds 1", "ALIVE Preamp 2", kPreampProduct, kStreamerProduct);
        }

        [Fact]
        public void AliveSetsDevicesAndEachLineGivesItsMessageType()
        {
            // An ALIVE line gives type 1.
            Assert.Equal(1, Feed("ALIVE Ds 1"));
            Feed("ALIVE Preamp 2", "ALIVE Cd 3", "ALIVE MediaRenderer 4");
            Assert.Equal(new[] { Constants.kTrue, Constants.kTrue, Constants.kTrue, Constants.kTrue },
                new[] { iHandler.HasDs, iHandler.HasPreamp, iHandler.HasCd, iHandler.HasMediaRenderer });

            string[] lines = { "RESPONSE \"\"", "EVENT 2 0 Volume \"1\"", "ERROR 404 \"Not found\"", "SUBSCRIBE Ds/Volume 5", "UNSUBSCRIBE 5", "BYEBYE Ds 1", "EVENT 2", "garbage" };
            // Expected in order: response 2, event 3, error 4, subscribe 5, unsubscribe 6, byebye
            // 7; an EVENT with no sequence or arguments and an unknown word both give 0.
            Assert.Equal(new ushort[] { 2, 3, 4, 5, 6, 7, 0, 0 }, lines.Select(l => Feed(l)));
        }

        [Fact]
        public void VolumeServiceSetsVolumeAndMute()
        {
            Feed("EVENT 3 0 Volume \"40\" Mute \"true\" Balance \"0\"");
            Assert.Equal(40, iHandler.Volume);
            Assert.Equal(Constants.kTrue, iHandler.Mute);
            Assert.Equal(Constants.kTrue, iHandler.VolumeChanged);

            // A volume that is not a number leaves Volume at 40 and clears VolumeChanged, so flags
            // describe only the latest event.
            Feed("EVENT 3 1 Volume \"loud\"");
            Assert.Equal(40, iHandler.Volume);
            Assert.Equal(Constants.kFalse, iHandler.VolumeChanged);
        }

        [Fact]
        public void ProductStateComesFromTheStreamerWhenPresent()
        {
            Feed("ALIVE Ds 1", "ALIVE Preamp 2",
                "EVENT 1 0 ModelName \"Stream DS\" Standby \"true\" ProductRoom \"Living Room\" Attributes \"Info Volume App:Config=http://localhost/ds Time\"",
                "EVENT 2 0 ModelName \"Preamp\" Standby \"false\" ProductRoom \"Hall\" Attributes \"App:Config=http://localhost/preamp\"");
            // Standby, room name and HasVolume, from the Volume attribute, come from the streamer
            // although the preamp's event came later; the preamp's configuration URL is kept as
            // the proxy.
            Assert.Equal(Constants.kTrue, iHandler.Standby);
            Assert.Equal("Living Room", iHandler.RoomName);
            // The space is percent-encoded: Living Room gives Living%20Room.
            Assert.Equal("Living%20Room", iHandler.RoomNameEncoded);
            Assert.Equal(Constants.kTrue, iHandler.HasVolume);
            Assert.Equal("http://localhost/ds", iHandler.ConfigurationUrl);
            Assert.Equal("http://localhost/preamp", iHandler.ConfigurationUrlProxy);
            Assert.Equal(Constants.kTrue, iHandler.ConfigurationUrlProxyChanged);
        }

        [Fact]
        public void OneDeviceSourceListGivesVisibleList()
        {
            Feed("ALIVE Ds 1", DsProduct(SourceXml("Playlist,Playlist,true", "Radio,Radio,false", "Analog,Analog,true"), 3, 2));
            Assert.Equal(3, iHandler.SourceCount);
            Assert.Equal(new[] { "Playlist", "Radio", "Analog" }, iHandler.SourceList.Take(3).Select(s => s.Name));
            Assert.Equal("Radio", iHandler.SourceList[1].Type);
            Assert.Equal(2, iHandler.SourceCountVisible);
            Assert.Equal(new[] { "Playlist", "Analog" }, iHandler.SourceListVisible.Take(2).Select(s => s.Name));
            // Only visible sources are counted: index 2, Analog, is the second visible one, so 1.
            Assert.Equal(1, iHandler.SourceIndexVisible);
        }

        [Fact]
        public void StreamerAndPreampSourceListsAreMerged()
        {
            SetUpStreamerAndPreamp();
            Assert.Equal(Constants.kTrue, iHandler.HasPreamp);
            // Three streamer sources, then the preamp's four minus its streamer input: 3 + 4 - 1 =
            // 6.
            Assert.Equal(6, iHandler.SourceCount);
            Assert.Equal(new[] { "Playlist", "Radio", "Songcast", "Analog1", "Analog3", "Phono" }, iHandler.SourceList.Take(6).Select(s => s.Name));
            // IsDsSource is 1 for the streamer's entries and 0 for the preamp's.
            Assert.Equal(new ushort[] { 1, 1, 1, 0, 0, 0 }, iHandler.SourceList.Take(6).Select(s => s.IsDsSource));
            Assert.Equal(1, iHandler.SourceIndex);

            Feed("EVENT 2 1 SourceIndex \"2\"");
            // Preamp index 2 is Analog3, which sits at merged index 4 after Playlist, Radio,
            // Songcast and Analog1.
            Assert.Equal(4, iHandler.SourceIndex);

            // The preamp's count comes before its list in the same event, when the streamer's event came first.
            LpecHandler streamerFirst = NewHandler();
            // The same devices with the product events in the other order give the same merged
            // count.
            Feed(streamerFirst, "ALIVE Ds 1", "ALIVE Preamp 2", kStreamerProduct, kPreampProduct);
            Assert.Equal(6, streamerFirst.SourceCount);
        }

        [Fact]
        public void SetSourceIndexBuildsTheActionsForEachDevice()
        {
            SetUpStreamerAndPreamp();
            // Merged 0 is a streamer source, so the streamer selects 0 and the preamp its input 1,
            // where the streamer plugs in; merged 4 is preamp-only, Analog3 at preamp index 2; an
            // index past the list gives no action.
            Assert.Equal("ACTION Ds/Product 1 SetSourceIndex \"0\"\r\nACTION Preamp/Product 1 SetSourceIndex \"1\"\r\n", iHandler.SetSourceIndex(0));
            Assert.Equal("ACTION Preamp/Product 1 SetSourceIndex \"2\"\r\n", iHandler.SetSourceIndex(4));
            Assert.Equal("", iHandler.SetSourceIndex(50));

            LpecHandler streamer = NewHandler();
            Feed(streamer, "ALIVE Ds 1");
            // With a single device the index is sent unchanged.
            Assert.Equal("ACTION Ds/Product 1 SetSourceIndex \"2\"\r\n", streamer.SetSourceIndex(2));
            LpecHandler preamp = NewHandler();
            Feed(preamp, "ALIVE Preamp 1");
            Assert.Equal("ACTION Preamp/Product 1 SetSourceIndex \"2\"\r\n", preamp.SetSourceIndex(2));
        }

        [Fact]
        public void InfoServiceFillsNowPlaying()
        {
            string metadata = Didl("<dc:title>So What</dc:title><upnp:artist role=\"Performer\">Miles Davis</upnp:artist>" +
                "<upnp:artist role=\"Composer\">Davis</upnp:artist><upnp:artist role=\"Conductor\">Evans</upnp:artist>" +
                "<upnp:artist role=\"AlbumArtist\">Sextet</upnp:artist><upnp:album>Kind of Blue</upnp:album><upnp:genre>Jazz</upnp:genre>" +
                "<res>http://localhost/so-what.flac</res><upnp:albumArtURI>http://localhost/art?id=1&amp;size=2</upnp:albumArtURI>");
            string metatext = Didl("<dc:title>Late Show</dc:title><upnp:albumArtURI>http://localhost/show.jpg</upnp:albumArtURI>");
            Feed("EVENT 5 0 TrackCount \"1\" Metadata \"" + Esc(metadata) + "\" BitRate \"320000\" BitDepth \"24\" SampleRate \"44100\" " +
                "Lossless \"true\" CodecName \"FLAC\" Metatext \"" + Esc(metatext) + "\"");
            Info info = iHandler.Info;
            Assert.Equal(Constants.kTrue, iHandler.InfoChanged);
            // Artist comes from the Performer role and Composer, Conductor and AlbumArtist from
            // their own roles; the &amp; in the art URI comes back as &.
            Assert.Equal(new[] { "So What", "Miles Davis", "Kind of Blue", "Jazz", "Davis", "Evans", "Sextet", "http://localhost/so-what.flac", "http://localhost/art?id=1&size=2" },
                new[] { info.Title, info.Artist, info.Album, info.Genre, info.Composer, info.Conductor, info.AlbumArtist, info.Uri, info.ArtworkUri });
            // Raw values are formatted for display: 320000 gives 320 kbps and 44100 gives 44.1
            // kHz.
            Assert.Equal(new[] { "320 kbps", "24 bits", "44.1 kHz", "FLAC" }, new[] { info.BitRate, info.BitDepth, info.SampleRate, info.CodecName });
            Assert.Equal(Constants.kTrue, info.Lossless);
            // Stream title and artwork come from Metatext, apart from the track metadata.
            Assert.Equal("Late Show", info.StreamTitle);
            Assert.Equal("http://localhost/show.jpg", info.StreamArtworkUri);
            Assert.Equal("", info.Error);

            // An unclosed item sets Error and clears Title; info was fetched before this event and
            // still shows the change, so the handler updates the same Info object in place.
            Feed("EVENT 5 1 Metadata \"" + Esc("<DIDL-Lite><item>") + "\"");
            Assert.StartsWith("Parse Error", info.Error);
            Assert.Equal("", info.Title);
        }

        [Fact]
        public void TimeServiceGivesElapsedRemainingAndSeekable()
        {
            Feed("EVENT 6 0 TrackCount \"1\" Duration \"3725\" Seconds \"65\"");
            Assert.Equal(Constants.kTrue, iHandler.TimeChanged);
            // Elapsed 65 s is 0:01:05; remaining is 3725 - 65 = 3660 s, shown with a leading minus
            // as -1:01:00.
            Assert.Equal("0:01:05", iHandler.TimeElapsed);
            Assert.Equal("-1:01:00", iHandler.TimeRemaining);
            Assert.Equal(Constants.kTrue, iHandler.IsSeekable);
        }

        [Fact]
        public void PlaylistGivesTracksAndReadsTheirMetadata()
        {
            // With a count of one, the list read can go out on the next Pump.
            iHandler.SetSubscriptionCount(1);
            Feed("EVENT 4 0 Shuffle \"true\" Repeat \"false\" Id \"22\" IdArray \"" + Ids(21, 22) + "\" TransportState \"Stopped\"");
            Assert.Equal(2, iHandler.TrackCount);
            Assert.Equal(new[] { 21, 22 }, iHandler.TrackList.Select(t => t.Id));
            // TrackIndex is the position of the current Id, 22, in IdArray, so 1.
            Assert.Equal(1, iHandler.TrackIndex);
            Assert.Equal(Constants.kTrue, iHandler.Shuffle);
            Assert.Equal(Constants.kFalse, iHandler.Repeat);

            Pump();
            // The read names the ids space-separated, in list order.
            Assert.Equal(new[] { "ACTION Ds/Playlist 1 ReadList \"21 22\"\r\n" }, iRequests);
            Feed(ListResponse("TrackList", new[] { 21, 22 }));
            Assert.Equal(Constants.kTrue, iHandler.TrackListChanged);
            Assert.Equal(new[] { "T21", "T22" }, iHandler.TrackList.Select(t => t.Title));
        }

        [Fact]
        public void RadioGivesChannelsAndReadsThemInBlocksOf40()
        {
            // 41 channel ids; Id 2 is at position 1.
            Feed("EVENT 3 0 ChannelsMax \"100\" Id \"2\" IdArray \"" + Ids(Enumerable.Range(1, 41).ToArray()) + "\" TransportState \"Playing\"");
            Assert.Equal(41, iHandler.ChannelCount);
            Assert.Equal(1, iHandler.ChannelIndex);

            Pump();
            // One read names at most 40 ids; the rest wait for the answer.
            Assert.Equal(new[] { "ACTION Ds/Radio 1 ReadList \"" + string.Join(" ", Enumerable.Range(1, 40)) + "\"\r\n" }, iRequests);
            Feed(ListResponse("ChannelList", new[] { 1, 2 }));
            Assert.Equal(Constants.kTrue, iHandler.ChannelListChanged);
            Assert.Equal("T2", iHandler.ChannelList[1].Title);
            // The answer held only ids 1 and 2, yet the next read asks for id 41, the one past the
            // first block, not for ids 3 to 40.
            Pump();
            Assert.Equal("ACTION Ds/Radio 1 ReadList \"41\"\r\n", iRequests.Last());
        }

        [Fact]
        public void ChannelSteppingWrapsAtBothEnds()
        {
            Feed("EVENT 3 0 ChannelsMax \"100\" Id \"13\" IdArray \"" + Ids(11, 12, 13) + "\"");
            Pump();
            Feed(ListResponse("ChannelList", new[] { 11, 12, 13 }));
            // Current channel 13 is last, so Next wraps to 11; the action carries the channel's id
            // and uri.
            Assert.Equal("ACTION Ds/Radio 1 SetId \"11\" \"http://localhost/T11\"\r\n", iHandler.NextChannelRequest());
            Assert.Equal("ACTION Ds/Radio 1 SetId \"12\" \"http://localhost/T12\"\r\n", iHandler.PrevChannelRequest());

            Feed("EVENT 3 1 Id \"11\"");
            // From the first channel, Prev wraps to the last, 13.
            Assert.Equal("ACTION Ds/Radio 1 SetId \"13\" \"http://localhost/T13\"\r\n", iHandler.PrevChannelRequest());
            Feed("EVENT 3 2 Id \"99\"");
            // A current id missing from the list gives no action.
            Assert.Equal("", iHandler.NextChannelRequest());
        }

        [Fact]
        public void SenderAndReceiverFillSongcastInfo()
        {
            Feed("EVENT 3 0 ChannelsMax \"100\" ProtocolInfo \"http-get:*:*:*\" Metadata \"" + Track("Station") + "\"");
            // A radio event's Metadata and ProtocolInfo leave receiver info unflagged.
            Assert.Equal(Constants.kFalse, iHandler.ReceiverInfoChanged);

            Feed("EVENT 7 0 Metadata \"" + Track("Kitchen") + "\" Audio \"true\" Status \"Enabled\"");
            Assert.Equal(Constants.kTrue, iHandler.SenderInfoChanged);
            Assert.Equal("Kitchen", iHandler.SenderInfo.Title);
            // Metadata is kept as it appeared in the line, still escaped, beside the parsed title.
            Assert.Equal(Track("Kitchen"), iHandler.SenderInfo.Metadata);

            Feed("EVENT 8 0 Metadata \"" + Track("Lounge") + "\" ProtocolInfo \"ohz:*:*:*,ohm:*:*:*\"");
            Assert.Equal(Constants.kTrue, iHandler.ReceiverInfoChanged);
            Assert.Equal("Lounge", iHandler.ReceiverInfo.Title);
        }

        [Fact]
        public void TransportStateFollowsTheCurrentSourceType()
        {
            Feed("ALIVE Ds 1", DsProduct(SourceXml("Playlist,Playlist,true", "Radio,Radio,true", "Songcast,Receiver,true", "Analog,Analog,true"), 4, 1),
                "EVENT 3 0 ChannelsMax \"100\" TransportState \"Playing\"",
                "EVENT 4 0 Shuffle \"false\" TransportState \"Stopped\"",
                "EVENT 8 0 ProtocolInfo \"ohz:*:*:*\" TransportState \"Buffering\"");
            // Current source 1 is Radio, so the radio's state shows.
            Assert.Equal("Playing", iHandler.TransportState);

            Feed("EVENT 1 1 SourceIndex \"0\"");
            Assert.Equal("Stopped", iHandler.TransportState);
            Feed("EVENT 1 2 SourceIndex \"2\"");
            Assert.Equal("Buffering", iHandler.TransportState);
            Feed("EVENT 1 3 SourceIndex \"3\"");
            // An Analog source gives the fixed state Connected instead of a service's state.
            Assert.Equal("Connected", iHandler.TransportState);
        }

        [Fact]
        public void DisconnectReturnsEverythingToItsStart()
        {
            Feed("ALIVE Ds 1", DsProduct(SourceXml("Playlist,Playlist,true"), 1, 0), "EVENT 3 0 Volume \"40\"",
                "EVENT 4 0 Shuffle \"true\" Id \"1\" IdArray \"" + Ids(1, 2) + "\"", "EVENT 5 0 BitRate \"320000\" Metadata \"" + Track("Song") + "\"");
            // Queued but not parsed: after Disconnect the next parse returns 0 and Volume stays 0,
            // and no list read has gone out although tracks were listed.
            iHandler.AddMessageToQueue("EVENT 3 1 Volume \"50\"");
            iHandler.Disconnect();

            Assert.Equal(0, iHandler.ParseMessageFromQueue());
            Assert.Empty(iRequests);
            Assert.Equal(new ushort[] { 0, 0, 0, 0, 0, 0, 0 },
                new[] { iHandler.HasDs, iHandler.Volume, iHandler.SourceCount, iHandler.TrackCount, iHandler.Shuffle, iHandler.InfoChanged, iHandler.VolumeChanged });
            // SourceList keeps its slots, but each name goes back to null.
            Assert.Null(iHandler.SourceList[0].Name);
            Assert.Equal(0, iHandler.SourceCountVisible);
            Assert.Equal("", iHandler.Info.Title);
            Assert.Equal("", iHandler.TransportState);
        }

        [Fact]
        public void IdArrayIdsAreBigEndianWithTrailingZerosDropped()
        {
            // The leading 0 stays and the two trailing zero ids are dropped.
            Feed("EVENT 4 0 Shuffle \"false\" IdArray \"" + Ids(0, 300, 0, 0) + "\"");
            Assert.Equal(new[] { 0, 300 }, iHandler.TrackList.Select(t => t.Id));

            // An empty IdArray empties the list and flags the count change.
            Feed("EVENT 4 1 IdArray \"\"");
            Assert.Equal(0, iHandler.TrackCount);
            Assert.Equal(Constants.kTrue, iHandler.TrackCountChanged);
        }

        [Fact]
        public void ReadRequestsGoOutInBlocksOnceSubscribedAndOneAtATime()
        {
            iHandler.SetSubscriptionCount(3);
            // With three subscriptions expected, the event and two errors are not enough, so the
            // first Pump sends nothing.
            Feed("EVENT 4 0 Shuffle \"false\" IdArray \"" + Ids(Enumerable.Range(1, 25).ToArray()) + "\"", "ERROR 404 \"Not found\"", "ERROR 103 \"Service not found\"");
            Pump();
            Assert.Empty(iRequests);

            Feed("ERROR 111 \"Service not found\"");
            Pump();
            // The third error lets reads start; the second Pump sends nothing because the first
            // read has no answer yet, and that read holds ten ids.
            Pump();
            Assert.Equal(new[] { "ACTION Ds/Playlist 1 ReadList \"" + string.Join(" ", Enumerable.Range(1, 10)) + "\"\r\n" }, iRequests);

            Feed(ListResponse("TrackList", Enumerable.Range(1, 10)));
            Pump();
            Feed(ListResponse("TrackList", Enumerable.Range(11, 10)));
            Pump();
            // Each answer lets the next block out: 11 to 20, then the last five.
            Assert.Equal(new[] { string.Join(" ", Enumerable.Range(11, 10)), "21 22 23 24 25" }, iRequests.Skip(1).Select(r => r.Split('"')[1]));
        }

        [Fact]
        public void NewIdArrayKeepsKnownTracksAndFollowsTheCurrentOne()
        {
            Feed("EVENT 4 0 Shuffle \"false\" Id \"2\" IdArray \"" + Ids(1, 2) + "\"");
            Pump();
            Feed(ListResponse("TrackList", new[] { 1, 2 }));

            Feed("EVENT 4 1 IdArray \"" + Ids(3, 1, 2) + "\"");
            // Known tracks keep their metadata, new id 3 at the front has none yet, and current
            // track 2 moves to index 2.
            Assert.Equal(new[] { null, "T1", "T2" }, iHandler.TrackList.Select(t => t.Title));
            Assert.Equal(2, iHandler.TrackIndex);
            Assert.Equal(Constants.kTrue, iHandler.TrackIndexChanged);
            Pump();
            // Only the unknown id is read.
            Assert.Equal("ACTION Ds/Playlist 1 ReadList \"3\"\r\n", iRequests.Last());
        }

        [Fact]
        public void EventsAreTakenOnlyFromTheirOwnSubscription()
        {
            Feed("EVENT 5 0 BitRate \"0\" Duration \"999\"", "EVENT 6 0 Seconds \"10\" Duration \"100\" Metatext \"" + Track("Other") + "\"",
                "EVENT 9 0 TransportState \"Playing\"");
            // Duration comes from service 6, not 5; Metatext on service 6 sets no stream title,
            // and service 9's TransportState is dropped.
            Assert.Equal(100, iHandler.Duration);
            Assert.Equal("", iHandler.Info.StreamTitle);
            Assert.Equal(Constants.kFalse, iHandler.TransportStateChanged);
            Assert.Equal("", iHandler.TransportState);

            Feed("ALIVE Preamp 1", "EVENT 2 0 ModelName \"Preamp\" Attributes \"App:Config=http://localhost/preamp\"");
            // With only a preamp, its URL becomes ConfigurationUrl and the proxy stays empty.
            Assert.Equal("http://localhost/preamp", iHandler.ConfigurationUrl);
            Assert.Equal("", iHandler.ConfigurationUrlProxy);
        }

        [Fact]
        public void HiddenCurrentSourceAndMalformedSourceXml()
        {
            Feed("ALIVE Ds 1", DsProduct(SourceXml("Playlist,Playlist,false", "Radio,Radio,true"), 2, 0));
            // The current source is hidden, so its visible index is -1.
            Assert.Equal(-1, iHandler.SourceIndexVisible);

            // Name closed by a mismatched tag: the list is cleared, every name null and no source
            // visible.
            Feed("EVENT 1 1 SourceXml \"" + Esc("<SourceList><Source><Name>A</Nme></Source></SourceList>") + "\"");
            Assert.Null(iHandler.SourceList[0].Name);
            Assert.Null(iHandler.SourceList[1].Name);
            Assert.Equal(0, iHandler.SourceCountVisible);
        }

        [Fact]
        public void DidlArtistFallsBackFromRoleToCreator()
        {
            Info info = new Info();
            // An artist with no role wins over dc:creator; the Composer role fills only Composer.
            info.ParseMetadata(Didl("<upnp:artist role=\"Composer\">Bach</upnp:artist><upnp:artist>Gould</upnp:artist><dc:creator>Anon</dc:creator>"));
            Assert.Equal("Gould", info.Artist);
            Assert.Equal("Bach", info.Composer);

            // Without upnp:artist, dc:creator gives Artist, and fields missing from the new
            // metadata go back to empty.
            info.ParseMetadata(Didl("<dc:title>Air</dc:title><dc:creator>Anon</dc:creator>"));
            Assert.Equal("Anon", info.Artist);
            Assert.Equal("", info.Composer);
        }

        [Fact]
        public void InfoFormatsBlankWhatIsNotARate()
        {
            Info info = new Info();
            // Text that is not a number, 999, under 1 kbps, and a bit depth of 0 all give an empty
            // string.
            info.SetBitRate("abc");
            Assert.Equal("", info.BitRate);
            info.SetBitRate("999");
            Assert.Equal("", info.BitRate);
            info.SetSampleRate("abc");
            Assert.Equal("", info.SampleRate);
            info.SetBitDepth("0");
            Assert.Equal("", info.BitDepth);
        }

        [Fact]
        public void TimeRemainingAndSeekableAtTheirLimits()
        {
            Feed("EVENT 6 0 Duration \"100\" Seconds \"100\"");
            // With zero left, remaining still shows its minus sign.
            Assert.Equal("-0:00:00", iHandler.TimeRemaining);
            Assert.Equal(Constants.kTrue, iHandler.IsSeekable);

            Feed("EVENT 6 1 Duration \"0\"");
            // A duration of 0 makes the track not seekable.
            Assert.Equal(Constants.kFalse, iHandler.IsSeekable);
        }

        [Fact]
        public void UnescapeXmlGivesNullForTextThatIsNotXml()
        {
            // A bare & makes the text unparsable, which gives null rather than an exception.
            Assert.Null(LpecHandler.UnescapeXml("a & b"));
        }
    }
}
