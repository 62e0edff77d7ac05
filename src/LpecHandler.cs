/*
 * Turns the text messages from a Ds and/or Preamp connection into a flat device model that SIMPL+
 * reads through public fields, and builds the ACTION strings sent back. Raw messages are stored by
 * AddMessageToQueue, and each ParseMessageFromQueue call handles one of them: GetMessageInfo sorts
 * it by its first token, then events go to ParseEvent and ReadList responses go to ParseResponse.
 * ParseEvent pulls quoted state variables out of the text and routes them by subscription ids
 * learned from each service's initial event. Channel and track metadata is fetched through queued
 * ReadList requests, released one at a time through EventReadAudioItemList. When both devices are
 * present, their source lists are merged into one SourceList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronXml;

namespace ValraRix
{
    /// <summary>
    /// State is kept in public fields rather than bools so SIMPL+ can read it directly; each ushort
    /// flag holds Constants.kTrue or Constants.kFalse, and each ...Changed flag marks a value as
    /// updated by the message parsed last.
    /// </summary>
    public class LpecHandler
    {
        /// <summary>
        /// State variable names looked for in EVENT text. GetEventValue wraps each in a leading
        /// space and a trailing space-quote, so a key only matches a whole name: kId does not match
        /// inside IdArray, and kVolume does not match a longer name that starts with Volume.
        /// </summary>
        public const string kVolume = "Volume";
        public const string kMute = "Mute";
        public const string kModel = "ModelName";
        public const string kStandby = "Standby";
        public const string kSourceXml = "SourceXml";
        public const string kSourceCount = "SourceCount";
        public const string kSourceIndex = "SourceIndex";
        public const string kProductRoom = "ProductRoom";
        public const string kProductName = "ProductName";
        public const string kAttributes = "Attributes";
        /// <summary>
        /// Prefix searched for inside the space-separated Attributes value; the text after it, up
        /// to the next space, becomes the configuration URL.
        /// </summary>
        public const string kConfigUrlAttribute = "App:Config=";
        /// <summary>
        /// Matched with Contains, so any Attributes value that contains this text anywhere sets
        /// HasVolume.
        /// </summary>
        public const string kVolumeAttribute = "Volume";
        public const string kBitRate = "BitRate";
        public const string kBitDepth = "BitDepth";
        public const string kSampleRate = "SampleRate";
        public const string kLossless = "Lossless";
        public const string kCodecName = "CodecName";
        public const string kMetatext = "Metatext";
        public const string kSeconds = "Seconds";
        public const string kDuration = "Duration";
        public const string kShuffle = "Shuffle";
        public const string kRepeat = "Repeat";
        public const string kChannelsMax = "ChannelsMax";
        public const string kProtocolInfo = "ProtocolInfo";
        public const string kAudio = "Audio";
        public const string kId = "Id";
        public const string kIdArray = "IdArray";
        public const string kTransportState = "TransportState";
        public const string kMetadata = "Metadata";
        /// <summary>
        /// Leading tags of an unescaped RESPONSE body; ParseResponse uses them to decide whether a
        /// ReadList answer fills ChannelList or TrackList.
        /// </summary>
        public const string kChannelListResponse = "<ChannelList>";
        public const string kTrackListResponse = "<TrackList>";

        #region Events

        /// <summary>
        /// Raised by ParseMessageFromQueue with exactly one queued ReadList request string; the
        /// subscriber is expected to send it, and the answer comes back later as a RESPONSE
        /// message.
        /// </summary>
        public event DelegateReadAudioItemList EventReadAudioItemList;

        #endregion

        #region Properties

        /// <summary>
        /// Receives all diagnostic text, including the exception text written by the catch blocks
        /// throughout the class.
        /// </summary>
        public DelegateLog Log { get; set; }

        #endregion

        #region Private Fields

        /// <summary>
        /// Raw incoming messages in arrival order; ParseMessageFromQueue takes one per call.
        /// </summary>
        private readonly Queue<string> iMessageQueue = new Queue<string>();
        /// <summary>
        /// ReadList requests built from IdArray events, waiting to be released one at a time once
        /// no reply is outstanding and all expected subscriptions have reported.
        /// </summary>
        private readonly Queue<string> iAudioItemReadRequestQueue = new Queue<string>();

        #endregion

        #region Constructor / Disconnect

        /// <summary>
        /// Puts every flag, value, queue and subscription id in its reset state, then fills the
        /// three source arrays with fresh Source(i) entries so later indexed writes have an entry
        /// to set.
        /// </summary>
        public LpecHandler()
        {
            try
            {
                ResetEventFlags();
                ResetResponseFlags();
                ResetState();
                ClearSourceList();
                ClearSourceListDs();
                ClearSourceListPreamp();
            }
            catch (Exception e)
            {
                Log("LpecHandler Excpetion: " + e.ToString());
            }
        }

        /// <summary>
        /// Returns the handler to its constructed state: device presence flags, subscription ids,
        /// counts and both queues are cleared. The next connection therefore has to announce its
        /// devices with ALIVE and deliver initial events again before the state is routed
        /// correctly.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                Log("Disconnect");
                ResetEventFlags();
                ResetResponseFlags();
                ResetState();
                ClearSourceList();
                ClearSourceListDs();
                ClearSourceListPreamp();
            }
            catch (Exception e)
            {
                Log("Disconnect Excpetion: " + e.ToString());
            }
        }

        /// <summary>
        /// Clears the per-event change flags. ParseMessageFromQueue calls this before every EVENT,
        /// so a flag at kTrue means the matching value came in the event just parsed and not in an
        /// earlier one.
        /// </summary>
        private void ResetEventFlags()
        {
            StandbyChanged = Constants.kFalse;
            VolumeChanged = Constants.kFalse;
            MuteChanged = Constants.kFalse;
            RoomNameChanged = Constants.kFalse;
            HasVolumeChanged = Constants.kFalse;
            SourceIndexChanged = Constants.kFalse;
            SourceCountChanged = Constants.kFalse;
            SourceListChanged = Constants.kFalse;
            SourceIndexVisibleChanged = Constants.kFalse;
            SourceCountVisibleChanged = Constants.kFalse;
            SourceListVisibleChanged = Constants.kFalse;
            ChannelIndexChanged = Constants.kFalse;
            ChannelCountChanged = Constants.kFalse;
            TrackIndexChanged = Constants.kFalse;
            TrackCountChanged = Constants.kFalse;
            ShuffleChanged = Constants.kFalse;
            RepeatChanged = Constants.kFalse;
            TimeChanged = Constants.kFalse;
            DurationChanged = Constants.kFalse;
            SecondsChanged = Constants.kFalse;
            InfoChanged = Constants.kFalse;
            SenderInfoChanged = Constants.kFalse;
            ReceiverInfoChanged = Constants.kFalse;
            TransportStateChanged = Constants.kFalse;
            ConfigurationUrlChanged = Constants.kFalse;
            ConfigurationUrlProxyChanged = Constants.kFalse;
        }

        /// <summary>
        /// Kept apart from the event flags so that a RESPONSE clears only the two list flags and an
        /// EVENT leaves them alone.
        /// </summary>
        private void ResetResponseFlags()
        {
            ChannelListChanged = Constants.kFalse;
            TrackListChanged = Constants.kFalse;
        }

        /// <summary>
        /// Used by both the constructor and Disconnect, so the two paths start from the same
        /// baseline values.
        /// </summary>
        private void ResetState()
        {
            Standby = Constants.kFalse;
            Volume = 0;
            Mute = Constants.kFalse;
            RoomName = String.Empty;
            HasVolume = Constants.kFalse;

            SourceIndex = 0;
            SourceCount = 0;
            // These new arrays are filled by the ClearSourceList calls that follow ResetState in
            // the constructor and in Disconnect.
            SourceList = new Source[Constants.kMaxSources];
            iSourceIndexDs = 0;
            iSourceCountDs = 0;
            iSourceListDs = new Source[Constants.kMaxSources];
            iSourceIndexPreamp = 0;
            iSourceCountPreamp = 0;
            iSourceListPreamp = new Source[Constants.kMaxSources];
            // A value of -1 means no preamp source named after the Ds device has been found, so
            // SetSourceIndex adds no preamp action when a Ds source is chosen.
            iPreampMatchIndex = -1;

            SourceIndexVisible = 0;
            SourceCountVisible = 0;
            SourceListVisible = new Source[Constants.kMaxSources];

            ChannelIndex = 0;
            ChannelList = new AudioItem[0];
            TrackIndex = 0;
            TrackList = new AudioItem[0];

            Shuffle = Constants.kFalse;
            Repeat = Constants.kFalse;

            Info = new Info();
            SenderInfo = new Info();
            ReceiverInfo = new Info();

            Seconds = 0;
            Duration = 0;

            TransportState = String.Empty;
            iTransportStateRadio = String.Empty;
            iTransportStatePlaylist = String.Empty;
            iTransportStateSongcast = String.Empty;

            iDsDeviceName = String.Empty;

            // -1 marks a service whose subscription id has not been learned yet; ParseEvent
            // assigns the real ids from initial events.
            iSubscriptionIdVolume = -1;
            iSubscriptionIdProductDs = -1;
            iSubscriptionIdProductPreamp = -1;
            iSubscriptionIdRadio = -1;
            iSubscriptionIdPlaylist = -1;
            iSubscriptionIdReceiver = -1;
            iSubscriptionIdSender = -1;
            iSubscriptionIdInfo = -1;
            iSubscriptionIdTime = -1;
            iRadioId = 0;
            iPlaylistId = 0;

            iMessageQueue.Clear();
            iAudioItemReadRequestQueue.Clear();
            // Cleared together with both queues, so no reply wait carries over into the next
            // connection.
            iWaitingForResponse = false;
            iSubscriptionCount = 0;
            iSubscriptionCountExpected = 0;

            ConfigurationUrl = String.Empty;
            ConfigurationUrlProxy = String.Empty;

            HasDs = Constants.kFalse;
            HasPreamp = Constants.kFalse;
            HasCd = Constants.kFalse;
            HasMediaRenderer = Constants.kFalse;
        }

        #endregion

        #region HTTP Request / Response Functions
        /// <summary>
        /// Only stores the message; nothing is parsed until ParseMessageFromQueue runs.
        /// </summary>
        public void AddMessageToQueue(string aMessage)
        {
            try
            {
                iMessageQueue.Enqueue(aMessage);
            }
            catch (Exception e)
            {
                Log("AddMessageToQueue Excpetion: " + e.ToString());
            }
        }

        /// <summary>
        /// Sets how many initial events or service-not-found errors must arrive before ReadList
        /// requests are released. With 0, requests can go out as soon as no messages are pending.
        /// </summary>
        public void SetSubscriptionCount(ushort aCount)
        {
            iSubscriptionCountExpected = aCount;
        }

        /// <summary>
        /// aIndex is a position in SourceList, which is the merged list when both devices are
        /// present. Example: Ds sources [X, Y] and preamp [A, DsName, B] merge to [X, Y, A, B].
        /// Index 1 is a Ds source, so it sends Ds index 1 plus the preamp index of DsName. Index 3
        /// sends only B's PreampIndex to the Preamp. The method returns an empty string only when a
        /// merged-case index is out of range.
        /// </summary>
        public string SetSourceIndex(ushort aIndex)
        {
            string msg = string.Empty;
            if (HasDs == Constants.kTrue && HasPreamp == Constants.kTrue)
            {
                if (aIndex >= SourceList.Length)
                {
                    return msg;
                }
                if (SourceList[aIndex].IsDsSource == Constants.kTrue)
                {
                    // Every ACTION string here uses the same format: service path, quoted
                    // arguments, CRLF ending.
                    msg = "ACTION Ds/Product 1 SetSourceIndex \"" + aIndex + "\"\r\n";

                    // Choosing a Ds source also switches the preamp to the input that carries the
                    // Ds, when CombineSourceLists found one by name.
                    if (iPreampMatchIndex >= 0)
                    {
                        msg += "ACTION Preamp/Product 1 SetSourceIndex \"" + iPreampMatchIndex + "\"\r\n";
                    }
                }
                else
                {
                    msg = "ACTION Preamp/Product 1 SetSourceIndex \"" + SourceList[aIndex].PreampIndex + "\"\r\n";
                }
            }
            else if (HasDs == Constants.kTrue && HasPreamp == Constants.kFalse)
            {
                // With no Preamp, SourceList is the Ds list itself, so the position is sent
                // unchanged.
                msg = "ACTION Ds/Product 1 SetSourceIndex \"" + aIndex + "\"\r\n";
            }
            else
            {
                // This branch also covers the case where neither device has announced itself.
                msg = "ACTION Preamp/Product 1 SetSourceIndex \"" + aIndex + "\"\r\n";
            }
            return msg;
        }

        /// <summary>
        /// Handles at most one item per call. A pending message always goes first; only when the
        /// message queue is empty can one ReadList request be released. The return value is the
        /// handled message's type cast to ushort, and it is eUnknown's value when no message was
        /// dequeued.
        /// </summary>
        public ushort ParseMessageFromQueue()
        {
            MessageInfo.Type type = MessageInfo.Type.eUnknown;
            try
            {
                if (iMessageQueue.Count > 0)
                {
                    string msg = iMessageQueue.Dequeue();
                    MessageDetails info = GetMessageInfo(msg);
                    if (info.Type == MessageInfo.Type.eAlive)
                    {
                        Log ("Alive Message Received: " + msg);
                        if (info.AliveType == MessageDetails.Alive.eDs)
                        {
                            HasDs = Constants.kTrue;
                        }
                        else if (info.AliveType == MessageDetails.Alive.ePreamp)
                        {
                            HasPreamp = Constants.kTrue;
                        }
                        else if (info.AliveType == MessageDetails.Alive.eCd)
                        {
                            HasCd = Constants.kTrue;
                        }
                        else if (info.AliveType == MessageDetails.Alive.eMediaRenderer)
                        {
                            HasMediaRenderer = Constants.kTrue;
                        }
                    }
                    else if (info.Type == MessageInfo.Type.eResponse)
                    {
                        // Only the list flags are reset here; flags set by the last EVENT stay as
                        // they were for the caller to read.
                        ResetResponseFlags();
                        Log ("Parse Response (length = " + msg.Length + ")");
                        ParseResponse(msg);
                    }
                    else if (info.Type == MessageInfo.Type.eEvent)
                    {
                        // Clearing first means the caller sees only the flags set by this event.
                        ResetEventFlags();
                        if (info.IsInitialEvent)
                        {
                            Log ("Parse Initial Event (length = " + msg.Length + "): Id = " + info.SubscriptionId + ", count = " + info.EventCount);
                            // Each initial event (count token 0) counts one subscription toward
                            // iSubscriptionCountExpected.
                            iSubscriptionCount++;
                        }
                        else
                        {
                            Log ("Parse Event (length = " + msg.Length + "): Id = " + info.SubscriptionId + ", count = " + info.EventCount);
                        }
                        ParseEvent(msg, info);
                    }
                    else if (info.Type == MessageInfo.Type.eError)
                    {
                        Log ("Error Message (length = " + msg.Length + "): " + msg);
                        if (info.IsServiceNotFound)
                        {
                            // A service-not-found error also counts, so a missing service still
                            // lets the count reach the expected total.
                            iSubscriptionCount++;
                        }
                    }
                    else if (info.Type == MessageInfo.Type.eSubscribe)
                    {
                        Log ("Subscribe Message (length = " + msg.Length + "): " + msg);
                    }
                    else if (info.Type == MessageInfo.Type.eUnsubscribe)
                    {
                        Log ("Unsubscribe Message (length = " + msg.Length + "): " + msg);
                    }
                    else if (info.Type == MessageInfo.Type.eByeBye)
                    {
                        Log ("Bye Bye Message (length = " + msg.Length + "): " + msg);
                    }
                    else
                    {
                        Log ("Unknown Message Type (length = " + msg.Length + "): " + msg);
                        if (msg != null && msg.Length>0)
                        {
                            // A non-empty message of unknown type also ends the wait for a
                            // ReadList reply, which lets the next request go out.
                            iWaitingForResponse = false;
                        }
                    }
                    type = info.Type;
                }
                else if (iAudioItemReadRequestQueue.Count > 0 && !iWaitingForResponse && iSubscriptionCount >= iSubscriptionCountExpected)
                {
                    iWaitingForResponse = true;
                    AudioItemListEventArgs args = new AudioItemListEventArgs();
                    args.Request = iAudioItemReadRequestQueue.Dequeue();
                    // The request string is passed on exactly as AddChannelReadRequestsToQueue or
                    // AddTrackReadRequestsToQueue built it.
                    EventReadAudioItemList(this, args);
                }
            }
            catch (Exception e)
            {
                Log("ParseMessageFromQueue Excpetion: " + e.ToString());
            }
            return (ushort) type;
        }

        /// <summary>
        /// Any RESPONSE ends the reply wait, even one whose body is not a list. The body's leading
        /// tag picks the list, and metadata is applied to the current entries with matching ids;
        /// the list array itself is not replaced.
        /// </summary>
        private void ParseResponse(string aResponse)
        {
            string response = String.Empty;
            iWaitingForResponse = false;
            if (GetResponseValue(aResponse, out response))
            {
                if (response.StartsWith(kChannelListResponse))
                {
                    ParseAudioItemListXml(response, ChannelList);
                    ChannelListChanged = Constants.kTrue;
                }
                else if (response.StartsWith(kTrackListResponse))
                {
                    ParseAudioItemListXml(response, TrackList);
                    TrackListChanged = Constants.kTrue;
                }
            }
        }

        /// <summary>
        /// Checks the event text for every known state variable, so one event can set several
        /// groups of flags. Some variables mark a service: their initial event stores that
        /// subscription's id. Shared variables such as IdArray, Id, TransportState, Metadata,
        /// Attributes and the source values are then routed by comparing the event's id with the
        /// stored ids. The marking blocks run before the routing blocks, so an initial event routes
        /// its own shared variables correctly.
        /// </summary>
        private void ParseEvent(string aEvent, MessageDetails aInfo)
        {
            string value = String.Empty;
            // Set when a source list arrives. It forces the visible-index and transport-state
            // recalculation at the end even when this event carries no SourceIndex.
            bool processingTransportState = false;

            bool isInitialEvent = aInfo.IsInitialEvent;
            int subscriptionId = aInfo.SubscriptionId;

            // Volume Event
            if (GetEventValue(aEvent, kVolume, out value))
            {
                // Non-initial events keep the stored id, so only a subscription's first event
                // assigns it.
                iSubscriptionIdVolume = isInitialEvent ? subscriptionId : iSubscriptionIdVolume;
                if (isInitialEvent) Log ("Volume Subscription ID = " + iSubscriptionIdVolume);
                try
                {
                    // A value that does not parse as a ushort (empty, negative or above 65535)
                    // leaves Volume and VolumeChanged untouched.
                    Volume = ushort.Parse(value);
                    VolumeChanged = Constants.kTrue;
                }
                catch
                {
                }
            }

            // Mute Event
            if (GetEventValue(aEvent, kMute, out value))
            {
                Mute = value == Constants.kTrueStr ? Constants.kTrue : Constants.kFalse;
                MuteChanged = Constants.kTrue;
            }

            // Model Name
            if (GetEventValue(aEvent, kModel, out value))
            {
                // A model name containing DS is taken as the Ds product subscription, and any
                // other model name as the Preamp's.
                if (value.Contains("DS"))
                {
                    iSubscriptionIdProductDs = isInitialEvent ? subscriptionId : iSubscriptionIdProductDs;
                    if (isInitialEvent) Log ("Product (Ds) Subscription ID = " + iSubscriptionIdProductDs);
                }
                else
                {
                    iSubscriptionIdProductPreamp = isInitialEvent ? subscriptionId : iSubscriptionIdProductPreamp;
                    if (isInitialEvent) Log ("Product (Preamp) Subscription ID = " + iSubscriptionIdProductPreamp);
                }
            }

            // Info Events
            if (GetEventValue(aEvent, kBitRate, out value))
            {
                // BitRate marks the Info subscription. Metatext and Metadata below are applied to
                // Info only when the event carries this id.
                iSubscriptionIdInfo = isInitialEvent ? subscriptionId : iSubscriptionIdInfo;
                if (isInitialEvent) Log ("Info Subscription ID = " + iSubscriptionIdInfo);
                Info.SetBitRate(value);
                InfoChanged = Constants.kTrue;
            }
            if (GetEventValue(aEvent, kBitDepth, out value))
            {
                Info.SetBitDepth(value);
                InfoChanged = Constants.kTrue;
            }
            if (GetEventValue(aEvent, kSampleRate, out value))
            {
                Info.SetSampleRate(value);
                InfoChanged = Constants.kTrue;
            }
            if (GetEventValue(aEvent, kCodecName, out value))
            {
                Info.CodecName = value;
                InfoChanged = Constants.kTrue;
            }
            if (GetEventValue(aEvent, kLossless, out value))
            {
                Info.Lossless = value == Constants.kTrueStr ? Constants.kTrue : Constants.kFalse;
                InfoChanged = Constants.kTrue;
            }
            // Unlike BitDepth through Lossless above, Metatext is applied only when the event
            // comes from the Info subscription.
            if (GetEventValue(aEvent, kMetatext, out value) && subscriptionId == iSubscriptionIdInfo)
            {
                Info.ParseMetatext(UnescapeXml(value));
                InfoChanged = Constants.kTrue;
            }

            // Time Events
            if (GetEventValue(aEvent, kSeconds, out value))
            {
                // Seconds marks the Time subscription; both Seconds and Duration set TimeChanged,
                // so one flag covers either change.
                iSubscriptionIdTime = isInitialEvent ? subscriptionId : iSubscriptionIdTime;
                if (isInitialEvent) Log ("Time Subscription ID = " + iSubscriptionIdTime);
                try
                {
                    Seconds = ushort.Parse(value);
                    SecondsChanged = Constants.kTrue;
                    TimeChanged = Constants.kTrue;
                }
                catch
                {
                }
            }
            // Duration is accepted only from the Time subscription learned through Seconds, in
            // this event or an earlier one.
            if (GetEventValue(aEvent, kDuration, out value) && subscriptionId == iSubscriptionIdTime)
            {
                try
                {
                    Duration = ushort.Parse(value);
                    DurationChanged = Constants.kTrue;
                    TimeChanged = Constants.kTrue;
                }
                catch
                {
                }
            }

            // Playlist Events
            if (GetEventValue(aEvent, kShuffle, out value))
            {
                // Shuffle marks the Playlist subscription, whose id later routes IdArray, Id and
                // TransportState to the track state.
                iSubscriptionIdPlaylist = isInitialEvent ? subscriptionId : iSubscriptionIdPlaylist;
                if (isInitialEvent) Log ("Playlist Subscription ID = " + iSubscriptionIdPlaylist);
                Shuffle = value == Constants.kTrueStr ? Constants.kTrue : Constants.kFalse;
                ShuffleChanged = Constants.kTrue;
            }
            if (GetEventValue(aEvent, kRepeat, out value))
            {
                Repeat = value == Constants.kTrueStr ? Constants.kTrue : Constants.kFalse;
                RepeatChanged = Constants.kTrue;
            }

            // Radio Events
            if (GetEventValue(aEvent, kChannelsMax, out value))
            {
                // ChannelsMax only marks the Radio subscription; its value is not stored.
                iSubscriptionIdRadio = isInitialEvent ? subscriptionId : iSubscriptionIdRadio;
                if (isInitialEvent) Log ("Radio Subscription ID = " + iSubscriptionIdRadio);
            }

            // Receiver (Songcast) Events
            if (GetEventValue(aEvent, kProtocolInfo, out value) && value.StartsWith("ohz"))
            {
                iSubscriptionIdReceiver = isInitialEvent ? subscriptionId : iSubscriptionIdReceiver;
                if (isInitialEvent) Log ("Receiver Subscription ID = " + iSubscriptionIdReceiver);
            }

            // Sender (Songcast) Events
            if (GetEventValue(aEvent, kAudio, out value))
            {
                iSubscriptionIdSender = isInitialEvent ? subscriptionId : iSubscriptionIdSender;
                if (isInitialEvent) Log ("Sender Subscription ID = " + iSubscriptionIdSender);
            }

            // IdArray Events (channel / track lists)
            if (GetEventValue(aEvent, kIdArray, out value))
            {
                if (subscriptionId == iSubscriptionIdRadio)
                {
                    if (value.Length > 0)
                    {
                        List<int> idList = DecodeIdArray(value);
                        AudioItem[] channelList = ChannelList;
                        ChannelList = new AudioItem[idList.Count];
                        for (int i = 0; i < ChannelList.Length; i++)
                        {
                            bool matched = false;
                            for (int j = 0; j < channelList.Length; j++)
                            {
                                if (channelList[j].Id == idList[i])
                                {
                                    ChannelList[i] = channelList[j];
                                    matched = true;
                                    break;
                                }
                            }
                            if (!matched)
                            {
                                ChannelList[i] = new AudioItem(idList[i]);
                            }
                            // Keeps ChannelIndex on the playing item when the list is reordered.
                            // Example: playing id 9 at index 0, new order [7, 9], so ChannelIndex
                            // becomes 1. On the initial event, the Id block below sets the index,
                            // because it runs after this loop.
                            if (!isInitialEvent && ChannelList[i].Id == iRadioId && ChannelIndex != i)
                            {
                                ChannelIndex = (short) i;
                                ChannelIndexChanged = Constants.kTrue;
                            }
                        }
                        ChannelCountChanged = Constants.kTrue;
                        AddChannelReadRequestsToQueue();
                    }
                    else
                    {
                        // An empty IdArray empties the list without decoding anything and queues
                        // no reads.
                        ChannelList = new AudioItem[0];
                        ChannelCountChanged = Constants.kTrue;
                    }
                }
                else if (subscriptionId == iSubscriptionIdPlaylist)
                {
                    if (value.Length > 0)
                    {
                        // This is the same rebuild as the channel list above, keyed to the
                        // Playlist subscription and iPlaylistId.
                        List<int> idList = DecodeIdArray(value);
                        AudioItem[] trackList = TrackList;
                        TrackList = new AudioItem[idList.Count];
                        for (int i = 0; i < TrackList.Length; i++)
                        {
                            bool matched = false;
                            for (int j = 0; j < trackList.Length; j++)
                            {
                                if (trackList[j].Id == idList[i])
                                {
                                    TrackList[i] = trackList[j];
                                    matched = true;
                                    break;
                                }
                            }
                            if (!matched)
                            {
                                TrackList[i] = new AudioItem(idList[i]);
                            }

                            if (!isInitialEvent && TrackList[i].Id == iPlaylistId && TrackIndex != i)
                            {
                                TrackIndex = (short) i;
                                TrackIndexChanged = Constants.kTrue;
                            }
                        }
                        TrackCountChanged = Constants.kTrue;
                        AddTrackReadRequestsToQueue();
                    }
                    else
                    {
                        TrackList = new AudioItem[0];
                        TrackCountChanged = Constants.kTrue;
                    }
                }
            }

            // Id Events (channel / track indices)
            if (GetEventValue(aEvent, kId, out value))
            {
                // Stores the playing id and searches the current list for it; ChannelIndex stays
                // -1 when no entry has that id. A value that fails UInt32.Parse throws out of
                // ParseEvent and skips every later block of this event; ParseMessageFromQueue logs
                // the exception.
                if (subscriptionId == iSubscriptionIdRadio)
                {
                    iRadioId = UInt32.Parse(value);
                    ChannelIndex = -1;
                    for (short i = 0; i < ChannelList.Length; i++)
                    {
                        if (ChannelList[i].Id == iRadioId)
                        {
                            ChannelIndex = i;
                            break;
                        }
                    }
                    ChannelIndexChanged = Constants.kTrue;
                }
                else if (subscriptionId == iSubscriptionIdPlaylist)
                {
                    // Tracks work the same way: TrackIndex is -1 when the playlist id is not in
                    // TrackList.
                    iPlaylistId = UInt32.Parse(value);
                    TrackIndex = -1;
                    for (short i = 0; i < TrackList.Length; i++)
                    {
                        if (TrackList[i].Id == iPlaylistId)
                        {
                            TrackIndex = i;
                            break;
                        }
                    }
                    TrackIndexChanged = Constants.kTrue;
                }
            }

            // Transport State Events
            if (GetEventValue(aEvent, kTransportState, out value))
            {
                // Each source service's state is stored separately, and ProcessTransportState
                // picks the one that matches the current source's Type. States from any other
                // subscription are ignored and raise no flag.
                bool ok = true;
                if (subscriptionId == iSubscriptionIdRadio)
                {
                    iTransportStateRadio = value;
                }
                else if (subscriptionId == iSubscriptionIdPlaylist)
                {
                    iTransportStatePlaylist = value;
                }
                else if (subscriptionId == iSubscriptionIdReceiver)
                {
                    iTransportStateSongcast = value;
                }
                else
                {
                    ok = false;
                }
                if (ok)
                {
                    ProcessTransportState();
                    TransportStateChanged = Constants.kTrue;
                }
            }

            // Metadata Events (current track info for info, sender and receiver services)
            if (GetEventValue(aEvent, kMetadata, out value))
            {
                // Routing by subscription id keeps track metadata from the Info, Sender and
                // Receiver services in separate Info objects. SenderInfo and ReceiverInfo are also
                // given the raw escaped value.
                if (subscriptionId == iSubscriptionIdInfo)
                {
                    Info.ParseMetadata(UnescapeXml(value));
                    InfoChanged = Constants.kTrue;
                }
                else if (subscriptionId == iSubscriptionIdSender)
                {
                    SenderInfo.ParseMetadata(UnescapeXml(value), value);
                    SenderInfoChanged = Constants.kTrue;
                }
                else if (subscriptionId == iSubscriptionIdReceiver)
                {
                    ReceiverInfo.ParseMetadata(UnescapeXml(value), value);
                    ReceiverInfoChanged = Constants.kTrue;
                }
            }

            // Attributes
            if (GetEventValue(aEvent, kAttributes, out value))
            {
                // Attributes Event from Product service of DS
                if (subscriptionId == iSubscriptionIdProductDs)
                {
                    try
                    {
                        if (value.Contains(kVolumeAttribute))
                        {
                            HasVolume = Constants.kTrue;
                            HasVolumeChanged = Constants.kTrue;
                        }
                        if (value.Contains(kConfigUrlAttribute))
                        {
                            ConfigurationUrl = value.Substring(value.IndexOf(kConfigUrlAttribute) + kConfigUrlAttribute.Length).Split(' ')[0];
                            ConfigurationUrlChanged = Constants.kTrue;
                        }
                    }
                    catch
                    {
                    }
                }

                // With a Ds present, the preamp's URL goes to ConfigurationUrlProxy so that
                // ConfigurationUrl keeps the Ds's URL. HasDs is read at parse time, so the result
                // depends on the Ds ALIVE having been handled first.
                if (subscriptionId == iSubscriptionIdProductPreamp)
                {
                    try
                    {
                        if (value.Contains(kVolumeAttribute))
                        {
                            HasVolume = Constants.kTrue;
                            HasVolumeChanged = Constants.kTrue;
                        }
                        if (value.Contains(kConfigUrlAttribute))
                        {
                            if (HasDs == Constants.kFalse)
                            {
                                ConfigurationUrl =
                                    value.Substring(value.IndexOf(kConfigUrlAttribute) + kConfigUrlAttribute.Length).Split(' ')[0];
                                ConfigurationUrlChanged = Constants.kTrue;
                            }
                            else
                            {
                                ConfigurationUrlProxy =
                                    value.Substring(value.IndexOf(kConfigUrlAttribute) + kConfigUrlAttribute.Length).Split(' ')[0];
                                ConfigurationUrlProxyChanged = Constants.kTrue;
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }

            // Standby Event
            if (GetEventValue(aEvent, kStandby, out value))
            {
                // Standby (from DS device)
                if (subscriptionId == iSubscriptionIdProductDs)
                {
                    Standby = value == Constants.kTrueStr ? Constants.kTrue : Constants.kFalse;
                    StandbyChanged = Constants.kTrue;
                }
                else if (subscriptionId == iSubscriptionIdProductPreamp && HasDs == Constants.kFalse)
                {
                    // Standby (from Preamp device)
                    Standby = value == Constants.kTrueStr ? Constants.kTrue : Constants.kFalse;
                    StandbyChanged = Constants.kTrue;
                }
            }

            // Room Name Event
            if (GetEventValue(aEvent, kProductRoom, out value))
            {
                // Room Name (from DS setup)
                if (subscriptionId == iSubscriptionIdProductDs)
                {
                    try
                    {
                        RoomName = value;
                        RoomNameChanged = Constants.kTrue;
                    }
                    catch
                    {
                    }
                }
                // Room Name (from Preamp setup)
                else if (subscriptionId == iSubscriptionIdProductPreamp && HasDs == Constants.kFalse)
                {
                    try
                    {
                        RoomName = value;
                        RoomNameChanged = Constants.kTrue;
                    }
                    catch
                    {
                    }
                }
            }

            // Device Name Event
            if (GetEventValue(aEvent, kProductName, out value))
            {
                // Device Name (from DS device)
                if (subscriptionId == iSubscriptionIdProductDs)
                {
                    try
                    {
                        // Stored only from the Ds. The merge code matches preamp source names
                        // against it to find the preamp input that carries the Ds.
                        iDsDeviceName = value;
                    }
                    catch
                    {
                    }
                }
            }

            // Source Count Event
            if (GetEventValue(aEvent, kSourceCount, out value))
            {
                // Source Count (from DS device)
                if (subscriptionId == iSubscriptionIdProductDs)
                {
                    if (HasPreamp == Constants.kFalse)
                    {
                        try
                        {
                            SourceCount = ushort.Parse(value);
                            SourceCountChanged = Constants.kTrue;
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        try
                        {
                            iSourceCountDs = ushort.Parse(value);
                            SourceCount = GetCombinationSourceCount();
                            SourceCountChanged = Constants.kTrue;
                        }
                        catch
                        {
                        }
                    }
                }

                // Source Count (from Preamp device)
                if (subscriptionId == iSubscriptionIdProductPreamp)
                {
                    if (HasDs == Constants.kFalse)
                    {
                        try
                        {
                            SourceCount = ushort.Parse(value);
                            SourceCountChanged = Constants.kTrue;
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        try
                        {
                            iSourceCountPreamp = ushort.Parse(value);
                            SourceCount = GetCombinationSourceCount();
                            SourceCountChanged = Constants.kTrue;
                        }
                        catch
                        {
                        }
                    }
                }
            }

            // Source List Event
            if (GetEventValue(aEvent, kSourceXml, out value))
            {
                // Source (from DS device)
                if (subscriptionId == iSubscriptionIdProductDs)
                {
                    if (HasPreamp == Constants.kFalse)
                    {
                        ParseSourceXml(value);
                    }
                    else
                    {
                        ParseSourceXmlDs(value);
                    }
                }

                // Source (from Preamp device)
                if (subscriptionId == iSubscriptionIdProductPreamp)
                {
                    if (HasDs == Constants.kFalse)
                    {
                        ParseSourceXml(value);
                    }
                    else
                    {
                        ParseSourceXmlPreamp(value);
                    }
                }

                // Source List Event Processing
                SourceListChanged = Constants.kTrue;
                // Builds SourceListVisible as a compact copy of the visible entries, in SourceList
                // order. Example: Visible flags [T, F, T] give entries [S0, S2] and
                // SourceCountVisible 2. The whole fixed-length array is scanned, not just
                // SourceCount entries.
                SourceCountVisible = 0;

                for (int i = 0; i < SourceList.Length; i++)
                {
                    if (SourceList[i].Visible == Constants.kTrue)
                    {
                        SourceListVisible[SourceCountVisible] = SourceList[i];
                        SourceCountVisible++;
                    }
                }
                SourceListVisibleChanged = Constants.kTrue;
                SourceCountVisibleChanged = Constants.kTrue;

                // Flag that source index has changed since SourceIndexChanged
                // might not have been processed in the case where there is
                // no subsequent Source Index Event (e.g. starting Ds without
                // Preamp source selected)
                processingTransportState = true;
            }

            // Source Index Event
            if (GetEventValue(aEvent, kSourceIndex, out value))
            {
                // Source Index (from DS device)
                if (subscriptionId == iSubscriptionIdProductDs)
                {
                    if (HasPreamp == Constants.kFalse)
                    {
                        try
                        {
                            SourceIndex = ushort.Parse(value);
                            SourceIndexChanged = Constants.kTrue;
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        try
                        {
                            iSourceIndexDs = ushort.Parse(value);
                            SourceIndex = GetCombinationSourceIndex();
                            SourceIndexChanged = Constants.kTrue;
                        }
                        catch
                        {
                        }
                    }
                }

                // Source Index (from Preamp device)
                if (subscriptionId == iSubscriptionIdProductPreamp)
                {
                    if (HasDs == Constants.kFalse)
                    {
                        try
                        {
                            SourceIndex = ushort.Parse(value);
                            SourceIndexChanged = Constants.kTrue;
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        try
                        {
                            iSourceIndexPreamp = ushort.Parse(value);
                            SourceIndex = GetCombinationSourceIndex();
                            SourceIndexChanged = Constants.kTrue;
                        }
                        catch
                        {
                        }
                    }
                }
            }

            // Source List Event or Source Index Event Processing
            if (SourceIndexChanged == Constants.kTrue || processingTransportState)
            {
                // SourceIndexVisible is the position in the visible list of the entry whose Index
                // equals SourceIndex, or -1 when the current source is hidden. Example: visible
                // entries with Index 0 and 2, and SourceIndex 2, give 1.
                SourceIndexVisible = -1;
                for (short index = 0; index < SourceCountVisible; index++)
                {
                    if (SourceListVisible[index].Index == SourceIndex)
                    {
                        SourceIndexVisible = index;
                        break;
                    }
                }
                SourceIndexVisibleChanged = Constants.kTrue;

                // Recalculate Transport State
                ProcessTransportState();
                TransportStateChanged = Constants.kTrue;
            }
        }

        #endregion

        #region Action Request Functions
        /// <summary>
        /// Finds the playing channel by iRadioId and builds SetId for the entry after it, wrapping
        /// from the last entry to the first. Example: ids [4, 8, 6] playing 6 sends id 4 with its
        /// Uri. Returns an empty string when the playing id is not in ChannelList, which includes
        /// an empty list.
        /// </summary>
        public string NextChannelRequest()
        {
            try
            {
                for (uint i = 0; i < ChannelList.Length; i++)
                {
                    if (ChannelList[i].Id == iRadioId)
                    {
                        int nextId = -1;
                        string nextUri = "";

                        if (i == ChannelList.Length - 1)
                        {
                            nextId = ChannelList[0].Id;
                            nextUri = ChannelList[0].Uri;
                        }
                        else
                        {
                            nextId = ChannelList[i + 1].Id;
                            nextUri = ChannelList[i + 1].Uri;
                        }

                        string msg = "ACTION Ds/Radio 1 SetId \"" + nextId + "\" \"" + nextUri + "\"\r\n";
                        return msg;
                    }
                }
            }
            catch (Exception e)
            {
                Log("NextChannelRequest Excpetion: " + e.ToString());
            }
            return "";
        }

        /// <summary>
        /// Mirror of NextChannelRequest that steps backwards and wraps from the first entry to the
        /// last.
        /// </summary>
        public string PrevChannelRequest()
        {
            try
            {
                for (uint i = 0; i < ChannelList.Length; i++)
                {
                    if (ChannelList[i].Id == iRadioId)
                    {
                        int nextId = -1;
                        string nextUri = "";

                        if (i == 0)
                        {
                            nextId = ChannelList[ChannelList.Length - 1].Id;
                            nextUri = ChannelList[ChannelList.Length - 1].Uri;
                        }
                        else
                        {
                            nextId = ChannelList[i - 1].Id;
                            nextUri = ChannelList[i - 1].Uri;
                        }

                        string msg = "ACTION Ds/Radio 1 SetId \"" + nextId + "\" \"" + nextUri + "\"\r\n";
                        return msg;
                    }
                }
            }
            catch (Exception e)
            {
                Log("PrevChannelRequest Excpetion: " + e.ToString());
            }
            return "";
        }
        #endregion

        #region UPnP AV Extension Functions

        /// <summary>
        /// Groups the ids of entries without metadata into ReadList requests of at most
        /// kChannelReadBlockSize ids. A group is sent when it fills or when the last entry is
        /// reached. Example with block size 2 and missing ids 3, 5, 9: requests "3 5" and "9". Each
        /// IdArray event adds new requests; ones already queued stay.
        /// </summary>
        private void AddChannelReadRequestsToQueue()
        {
            List<int> ids = new List<int>();
            for (int i = 0; i < ChannelList.Length; i++)
            {
                if (!ChannelList[i].MetadataExists)
                {
                    ids.Add(ChannelList[i].Id);
                }
                if (ids.Count > 0)
                {
                    if (i == ChannelList.Length - 1 || (ids.Count % Constants.kChannelReadBlockSize == 0))
                    {
                        string idstr = "";
                        foreach (int id in ids)
                        {
                            idstr += id.ToString() + " ";
                        }
                        iAudioItemReadRequestQueue.Enqueue("ACTION Ds/Radio 1 ReadList \"" + idstr.Trim() + "\"\r\n");
                        ids.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Same grouping as the channel requests, using kTrackReadBlockSize and the Playlist
        /// ReadList action.
        /// </summary>
        private void AddTrackReadRequestsToQueue()
        {
            List<int> ids = new List<int>();
            for (int i = 0; i < TrackList.Length; i++)
            {
                if (!TrackList[i].MetadataExists)
                {
                    ids.Add(TrackList[i].Id);
                }
                if (ids.Count > 0)
                {
                    if (i == TrackList.Length - 1 || (ids.Count % Constants.kTrackReadBlockSize == 0))
                    {
                        string idstr = "";
                        foreach (int id in ids)
                        {
                            idstr += id.ToString() + " ";
                        }
                        iAudioItemReadRequestQueue.Enqueue("ACTION Ds/Playlist 1 ReadList \"" + idstr.Trim() + "\"\r\n");
                        ids.Clear();
                    }
                }
            }
        }

        #endregion

        #region Parser Functions

        /// <summary>
        /// Sorts a message by its first space-separated token. Messages with fewer than two tokens,
        /// or an unknown first token, keep MessageDetails' default type. For EVENT, the second
        /// token is the subscription id and the third is the event count. Example: EVENT 3 0 ...
        /// gives id 3, marked initial. Numbers that fail to parse become -1.
        /// </summary>
        private MessageDetails GetMessageInfo(string aMessage)
        {
            MessageDetails info = new MessageDetails();
            string[] tokens = aMessage.Split(' ');
            if (tokens.Count() >= 2)
            {
                if (tokens[0] == "RESPONSE")
                {
                    info.Type = MessageInfo.Type.eResponse;
                }
                else if (tokens[0] == "SUBSCRIBE")
                {
                    info.Type = MessageInfo.Type.eSubscribe;
                }
                else if (tokens[0] == "UNSUBSCRIBE")
                {
                    info.Type = MessageInfo.Type.eUnsubscribe;
                }
                else if (tokens[0] == "BYEBYE")
                {
                    info.Type = MessageInfo.Type.eByeBye;
                }
                else if (tokens[0] == "ALIVE")
                {
                    info.Type = MessageInfo.Type.eAlive;
                    // For ALIVE, the second token names the device; an unrecognized name leaves
                    // AliveType at its default, so no Has flag is set.
                    if (tokens[1] == "Ds")
                    {
                        info.AliveType = MessageDetails.Alive.eDs;
                    }
                    else if (tokens[1] == "Preamp")
                    {
                        info.AliveType = MessageDetails.Alive.ePreamp;
                    }
                    else if (tokens[1] == "Cd")
                    {
                        info.AliveType = MessageDetails.Alive.eCd;
                    }
                    else if (tokens[1] == "MediaRenderer")
                    {
                        info.AliveType = MessageDetails.Alive.eMediaRenderer;
                    }
                }
                else if (tokens[0] == "ERROR")
                {
                    info.Type = MessageInfo.Type.eError;
                    // Error codes 103 and 111 are both treated as service-not-found, which counts
                    // toward the expected subscriptions.
                    if (tokens[1] == "103")
                    {
                        info.IsServiceNotFound = true;
                    }
                    if (tokens[1] == "111")
                    {
                        info.IsServiceNotFound = true;
                    }
                }
                else if (tokens.Count() >= 3 && tokens[0] == "EVENT")
                {
                    info.Type = MessageInfo.Type.eEvent;
                    info.IsInitialEvent = (tokens[2] == "0");
                    try
                    {
                        info.SubscriptionId = Int32.Parse(tokens[1]);
                    }
                    catch
                    {
                        info.SubscriptionId = -1;
                    }
                    try
                    {
                        info.EventCount = Int32.Parse(tokens[2]);
                    }
                    catch
                    {
                        info.EventCount = -1;
                    }
                }
            }
            return info;
        }

        /// <summary>
        /// Picks the stored state for the current source's Type. An out-of-range SourceIndex, or
        /// any other type, gives Constants.kDefaultTransportState.
        /// </summary>
        private void ProcessTransportState()
        {
            string type = SourceIndex < SourceList.Length ? SourceList[SourceIndex].Type : null;
            if (type == "Radio")
            {
                TransportState = iTransportStateRadio;
            }
            else if (type == "Playlist")
            {
                TransportState = iTransportStatePlaylist;
            }
            else if (type == "Receiver")
            {
                TransportState = iTransportStateSongcast;
            }
            else
            {
                TransportState = Constants.kDefaultTransportState;
            }
        }

        /// <summary>
        /// Base64-decodes the string, reads each 4 bytes as a big-endian 32-bit id, then drops
        /// trailing zero ids; zeros before the last non-zero id stay. Example: bytes 00 00 00 05 00
        /// 00 00 00 give [5]. Invalid Base64 throws into ParseMessageFromQueue's catch.
        /// </summary>
        private List<int> DecodeIdArray(string aBase64InputString)
        {
            List<int> outputVal = new List<int>();
            byte[] input = Convert.FromBase64String(aBase64InputString);
            for (uint j = 0; j < input.Length; j += 4)
            {
                int val = (input[j] << 24) + (input[j + 1] << 16) + (input[j + 2] << 8) + input[j + 3];
                outputVal.Add(val);
            }
            for (int j = outputVal.Count - 1; j >= 0; j--)
            {
                if (outputVal[j] != 0)
                    break;
                outputVal.RemoveAt(j);
            }
            return outputVal;
        }

        /// <summary>
        /// Returns the text between the search key and the next double quote, from the first match
        /// only. An empty quoted value still returns true, with an empty string, which is why
        /// callers test value.Length where it matters.
        /// </summary>
        private bool GetEventValue(string aEvent, string aStateVariable, out string aValue)
        {
            string searchKey = " " + aStateVariable + " \"";
            aValue = string.Empty;
            int valueStart = aEvent.IndexOf(searchKey);
            if (valueStart >= 0)
            {
                valueStart += searchKey.Length;
                int valueEnd = aEvent.IndexOf('\"', valueStart);
                if (valueEnd >= 0)
                {
                    aValue = aEvent.Substring(valueStart, valueEnd - valueStart);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns false unless the message starts with RESPONSE and a quote and, after trimming,
        /// ends with a quote. The body is the text with that prefix replaced and its last character
        /// removed, then unescaped.
        /// </summary>
        private bool GetResponseValue(string aResponse, out string aResponseValue)
        {
            aResponseValue = string.Empty;
            if (aResponse.StartsWith("RESPONSE \"") && aResponse.Trim().EndsWith("\""))
            {
                aResponseValue = aResponse;
                aResponseValue = aResponseValue.Replace("RESPONSE \"", "");
                aResponseValue = aResponseValue.Remove(aResponseValue.Length - 1, 1);
                aResponseValue = UnescapeXml(aResponseValue);
                return true;
            }
            return false;
        }

        #endregion

        #region XML Parser Functions

        /// <summary>
        /// Uses the XML reader to decode entities: the input is read as a text node, so the first
        /// node's Value is the unescaped string. Example: &amp;lt;Source&amp;gt; yields
        /// &lt;Source&gt;. Returns null when the reader throws an XmlException, and callers check
        /// for null.
        /// </summary>
        public static string UnescapeXml(string aEscapedXml)
        {
            string value = null;

            XmlReaderSettings settings = new XmlReaderSettings();
            settings.ConformanceLevel = ConformanceLevel.Auto;
            XmlReader xr = new XmlReader(aEscapedXml, settings);
            try
            {
                xr.Read();
                // try to parse as XML
                value = xr.Value;
            }
            catch (XmlException)
            {
                // not XML data
                value = null;
            }
            finally
            {
                xr.Close();
            }
            return value;
        }

        /// <summary>
        /// Adds the Ds and preamp counts, then subtracts one when a preamp source carries the Ds's
        /// name, because CombineSourceLists leaves that entry out. Example: 3 Ds sources and 3
        /// preamp sources with one match give 5. Only the first match is counted.
        /// </summary>
        private ushort GetCombinationSourceCount()
        {
            ushort sourceCount = (ushort)(iSourceCountDs + iSourceCountPreamp);
            uint preampIndex = 0;
            for (preampIndex = 0; preampIndex < iSourceCountPreamp && preampIndex < iSourceListPreamp.Length; preampIndex++)
            {
                if (iSourceListPreamp[preampIndex].Name == iDsDeviceName)
                {
                    if (sourceCount > 0)
                    {
                        sourceCount--;
                    }
                    break;
                }
            }
            return sourceCount;
        }

        /// <summary>
        /// When the preamp is on the Ds's input, the Ds index applies unchanged. Otherwise the
        /// merged entry named like the current preamp source gives the index. The result is 0 when
        /// no name matches or the preamp index is out of range.
        /// </summary>
        private ushort GetCombinationSourceIndex()
        {
            if (iSourceIndexPreamp >= iSourceListPreamp.Length)
            {
                return 0;
            }
            if (iSourceListPreamp[iSourceIndexPreamp].Name == iDsDeviceName)
            {
                return iSourceIndexDs;
            }
            else
            {
                ushort value = 0;
                for (uint i = 0; i < SourceList.Count(); i++)
                {
                    if (SourceList[i].Name == iSourceListPreamp[iSourceIndexPreamp].Name)
                    {
                        value = SourceList[i].Index;
                        break;
                    }
                }
                return value;
            }
        }

        private void ParseSourceXml(string aEscapedSourceXml)
        {
            // Parses straight into SourceList; used when only one device is present.
            ParseSourceXml(aEscapedSourceXml, false, false);
        }

        private void ParseSourceXmlDs(string aEscapedSourceXml)
        {
            // Parsing fills only the Ds array, then CombineSourceLists rebuilds SourceList from
            // both per-device arrays.
            ParseSourceXml(aEscapedSourceXml, true, false);
            CombineSourceLists();
        }

        private void ParseSourceXmlPreamp(string aEscapedSourceXml)
        {
            ParseSourceXml(aEscapedSourceXml, false, true);
            CombineSourceLists();
            // The merged count rests on this list, which comes after the preamp's count in its event.
            SourceCount = GetCombinationSourceCount();
            SourceCountChanged = Constants.kTrue;
        }

        /// <summary>
        /// Clears the target array first, so missing or malformed XML leaves it blank. Each Source
        /// element's Name, Type and Visible children go into consecutive slots, up to
        /// Constants.kMaxSources; further Source elements are skipped. Each slot keeps the Index
        /// that ClearSourceList gave it.
        /// </summary>
        private void ParseSourceXml(string aEscapedSourceXml, bool aIsDs, bool aIsPreamp)
        {
            ClearSourceList(aIsDs, aIsPreamp);
            string sourceXml = UnescapeXml(aEscapedSourceXml);
            if (sourceXml != null)
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.ConformanceLevel = ConformanceLevel.Auto;
                XmlReader xr = new XmlReader(sourceXml, settings);
                try
                {
                    ushort sourceIndex = 0;
                    xr.MoveToContent();
                    while (xr.Read())
                    {
                        if (xr.NodeType == XmlNodeType.Element && xr.Name == "Source" && sourceIndex < Constants.kMaxSources)
                        {
                            // Steps through the Source element's children until its end tag. The
                            // ReadElementContent calls move past the element they read, so only
                            // other nodes need an explicit Read.
                            do
                            {
                                if (xr.NodeType == XmlNodeType.Element)
                                {
                                    switch (xr.Name)
                                    {
                                        case "Name":
                                            if (aIsDs)
                                            {
                                                iSourceListDs[sourceIndex].Name = xr.ReadElementContentAsString();
                                            }
                                            else if (aIsPreamp)
                                            {
                                                iSourceListPreamp[sourceIndex].Name = xr.ReadElementContentAsString();
                                            }
                                            else
                                            {
                                                SourceList[sourceIndex].Name = xr.ReadElementContentAsString();
                                            }
                                            break;
                                        case "Type":
                                            if (aIsDs)
                                            {
                                                iSourceListDs[sourceIndex].Type = xr.ReadElementContentAsString();
                                            }
                                            else if (aIsPreamp)
                                            {
                                                iSourceListPreamp[sourceIndex].Type = xr.ReadElementContentAsString();
                                            }
                                            else
                                            {
                                                SourceList[sourceIndex].Type = xr.ReadElementContentAsString();
                                            }
                                            break;
                                        case "Visible":
                                            if (aIsDs)
                                            {
                                                iSourceListDs[sourceIndex].Visible = xr.ReadElementContentAsBoolean() ? Constants.kTrue : Constants.kFalse;
                                            }
                                            else if (aIsPreamp)
                                            {
                                                iSourceListPreamp[sourceIndex].Visible =
                                                    xr.ReadElementContentAsBoolean() ? Constants.kTrue : Constants.kFalse;
                                            }
                                            else
                                            {
                                                SourceList[sourceIndex].Visible = xr.ReadElementContentAsBoolean() ? Constants.kTrue : Constants.kFalse;
                                            }
                                            break;
                                        default:
                                            xr.Read();
                                            break;
                                    }
                                }
                                else
                                {
                                    xr.Read();
                                }
                            } while (xr.NodeType != XmlNodeType.EndElement || xr.Name != "Source");

                            sourceIndex++;
                        }
                    }
                }
                catch (XmlException)
                {
                    // A malformed list is dropped entirely rather than left half filled.
                    ClearSourceList(aIsDs, aIsPreamp);
                }
                finally
                {
                    xr.Close();
                }
            }
        }

        private void ClearSourceList()
        {
            ClearSourceList(false, false);
        }

        private void ClearSourceListDs()
        {
            ClearSourceList(true, false);
        }

        private void ClearSourceListPreamp()
        {
            ClearSourceList(false, true);
        }

        /// <summary>
        /// Refills the chosen array with fresh Source(i) entries. Whichever array is chosen,
        /// SourceListVisible is reset too, so every source parse also blanks the visible list until
        /// ParseEvent rebuilds it.
        /// </summary>
        private void ClearSourceList(bool aIsDs, bool aIsPreamp)
        {
            for (ushort i = 0; i < Constants.kMaxSources; i++)
            {
                if (aIsDs)
                {
                    iSourceListDs[i] = new Source(i);
                }
                else if (aIsPreamp)
                {
                    iSourceListPreamp[i] = new Source(i);
                }
                else
                {
                    SourceList[i] = new Source(i);
                }
                SourceListVisible[i] = new Source();
            }
        }

        /// <summary>
        /// Puts the Ds sources into SourceList first, flagged IsDsSource, then the preamp sources
        /// with their PreampIndex. The first preamp source named after the Ds is skipped, and later
        /// entries shift down by one. Example: Ds [X, Y] and preamp [A, DsName, B] give [X, Y, A,
        /// B]. Both loops are limited by the stored counts, so a list parsed before its count
        /// merges no entries from that device.
        /// </summary>
        private void CombineSourceLists()
        {
            // Starting from blank entries means positions the merge does not fill keep nothing
            // from an earlier list.
            ClearSourceList();
            int j = 0;
            for (ushort i = 0; i < iSourceCountDs && i < iSourceListDs.Length && i < SourceList.Length; i++)
            {
                SourceList[i].Name = iSourceListDs[i].Name;
                SourceList[i].Type = iSourceListDs[i].Type;
                SourceList[i].Visible = iSourceListDs[i].Visible;
                SourceList[i].IsDsSource = Constants.kTrue;
                j++;
            }
            bool matched = false;
            for (ushort i = 0; i < iSourceCountPreamp && i < iSourceListPreamp.Length; i++)
            {
                if ((iSourceListPreamp[i].Name != iDsDeviceName) || matched)
                {
                    ushort pos = (ushort) (i + iSourceCountDs);
                    if (matched)
                    {
                        if (pos > 0)
                        {
                            pos--;
                        }
                    }
                    if (pos < SourceList.Length)
                    {
                        SourceList[pos].Name = iSourceListPreamp[i].Name;
                        SourceList[pos].Type = iSourceListPreamp[i].Type;
                        SourceList[pos].Visible = iSourceListPreamp[i].Visible;
                        SourceList[pos].PreampIndex = iSourceListPreamp[i].Index;
                    }
                }
                else
                {
                    matched = true;
                    iPreampMatchIndex = iSourceListPreamp[i].Index;
                }
            }
        }

        /// <summary>
        /// Walks the Entry elements. Each Id child sets the current id, and the following Metadata
        /// child is stored on the list entry with that id. Metadata before any Id, or for an id not
        /// in the list, is skipped. An XmlException stops the walk but keeps entries already
        /// updated.
        /// </summary>
        private void ParseAudioItemListXml(string aUnescapedAudioItemListXml, AudioItem[] aAudioItemList)
        {
            if (aUnescapedAudioItemListXml != null)
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.ConformanceLevel = ConformanceLevel.Auto;
                XmlReader xr = new XmlReader(aUnescapedAudioItemListXml, settings);
                try
                {
                    int id = -1;
                    xr.MoveToContent();
                    while (xr.Read())
                    {
                        if (xr.NodeType == XmlNodeType.Element && xr.Name == "Entry")
                        {
                            do
                            {
                                if (xr.NodeType == XmlNodeType.Element)
                                {
                                    switch (xr.Name)
                                    {
                                        case kId:
                                            id = xr.ReadElementContentAsInt();
                                            break;
                                        case kMetadata:
                                            bool found = false;
                                            if (id >= 0)
                                            {
                                                foreach (AudioItem audioItem in aAudioItemList)
                                                {
                                                    if (audioItem.Id == id)
                                                    {
                                                        audioItem.SetMetadata(xr.ReadElementContentAsString());
                                                        found = true;
                                                        break;
                                                    }
                                                }
                                            }
                                            if (!found)
                                            {
                                                // When ReadElementContentAsString did not consume
                                                // the Metadata element, one Read moves past it so
                                                // the loop keeps moving.
                                                xr.Read();
                                            }
                                            break;
                                        default:
                                            xr.Read();
                                            break;
                                    }
                                }
                                else
                                {
                                    xr.Read();
                                }
                            } while (xr.NodeType != XmlNodeType.EndElement || xr.Name != "Entry");
                        }
                    }
                }
                catch (XmlException)
                {
                }
                finally
                {
                    xr.Close();
                }
            }
        }
        #endregion

        #region Properties for SIMPL+

        /// <summary>
        /// Current values read by SIMPL+. Each is paired below with a ...Changed flag that shows
        /// whether the last parsed message updated it.
        /// </summary>
        public ushort Standby = Constants.kFalse;
        public ushort Volume = 0;
        public ushort Mute = Constants.kFalse;
        public string RoomName = String.Empty;
        public ushort HasVolume = Constants.kFalse;
        public ushort SourceIndex = 0;
        public ushort SourceCount = 0;
        /// <summary>
        /// Holds the merged list when both devices are present, otherwise the single device's list.
        /// The array always has Constants.kMaxSources entries, whatever SourceCount is.
        /// </summary>
        public Source[] SourceList = new Source[Constants.kMaxSources];
        /// <summary>
        /// Per-device copies of index, count and list, used only while both Ds and Preamp are
        /// present.
        /// </summary>
        private ushort iSourceIndexDs = 0;
        private ushort iSourceCountDs = 0;
        private Source[] iSourceListDs = new Source[Constants.kMaxSources];
        private ushort iSourceIndexPreamp = 0;
        private ushort iSourceCountPreamp = 0;
        private Source[] iSourceListPreamp = new Source[Constants.kMaxSources];
        /// <summary>
        /// Index of the preamp source that carries the Ds, set by CombineSourceLists; -1 when none
        /// was found.
        /// </summary>
        private int iPreampMatchIndex = -1;
        /// <summary>
        /// A short so that -1 can mean the current source is not in the visible list.
        /// </summary>
        public short SourceIndexVisible = 0;
        public ushort SourceCountVisible = 0;
        public Source[] SourceListVisible = new Source[Constants.kMaxSources];
        public ushort StandbyChanged = Constants.kFalse;
        public ushort VolumeChanged = Constants.kFalse;
        public ushort MuteChanged = Constants.kFalse;
        public ushort RoomNameChanged = Constants.kFalse;
        public ushort HasVolumeChanged = Constants.kFalse;
        public ushort SourceIndexChanged = Constants.kFalse;
        public ushort SourceCountChanged = Constants.kFalse;
        public ushort SourceListChanged = Constants.kFalse;
        public ushort SourceIndexVisibleChanged = Constants.kFalse;
        public ushort SourceCountVisibleChanged = Constants.kFalse;
        public ushort SourceListVisibleChanged = Constants.kFalse;

        /// <summary>
        /// A short so that -1 can mean the playing id is not in ChannelList; TrackIndex works the
        /// same way.
        /// </summary>
        public short ChannelIndex = 0;
        /// <summary>
        /// Replaced with a new array on every IdArray event, so a reference to an older array no
        /// longer reflects the current list.
        /// </summary>
        public AudioItem[] ChannelList = new AudioItem[0];
        public short TrackIndex = 0;
        public AudioItem[] TrackList = new AudioItem[0];
        public ushort ChannelIndexChanged = Constants.kFalse;
        public ushort ChannelCountChanged = Constants.kFalse;
        /// <summary>
        /// Set only by RESPONSE parsing and cleared only by ResetResponseFlags, unlike the
        /// event-driven flags around it.
        /// </summary>
        public ushort ChannelListChanged = Constants.kFalse;
        public ushort TrackIndexChanged = Constants.kFalse;
        public ushort TrackCountChanged = Constants.kFalse;
        public ushort TrackListChanged = Constants.kFalse;
        public ushort Shuffle = Constants.kFalse;
        public ushort Repeat = Constants.kFalse;
        public ushort Seconds = 0;
        public ushort Duration = 0;
        public ushort ShuffleChanged = Constants.kFalse;
        public ushort RepeatChanged = Constants.kFalse;
        public ushort DurationChanged = Constants.kFalse;
        public ushort SecondsChanged = Constants.kFalse;
        public ushort TimeChanged = Constants.kFalse;

        public Info Info = new Info();
        public ushort InfoChanged = Constants.kFalse;
        public Info SenderInfo = new Info();
        public ushort SenderInfoChanged = Constants.kFalse;
        public Info ReceiverInfo = new Info();
        public ushort ReceiverInfoChanged = Constants.kFalse;

        public string TransportState = String.Empty;
        public ushort TransportStateChanged = Constants.kFalse;

        public string ConfigurationUrl = String.Empty;
        public ushort ConfigurationUrlChanged = Constants.kFalse;
        public string ConfigurationUrlProxy = String.Empty;
        public ushort ConfigurationUrlProxyChanged = Constants.kFalse;

        public ushort HasDs = Constants.kFalse;
        public ushort HasPreamp = Constants.kFalse;
        public ushort HasCd = Constants.kFalse;
        public ushort HasMediaRenderer = Constants.kFalse;

        #endregion

        #region Private Functions for SIMPL+
        /// <summary>
        /// Derived from the current array length; a new count is signalled by ChannelCountChanged
        /// rather than a field.
        /// </summary>
        public ushort ChannelCount
        {
            get
            {
                try
                {
                    return (ushort) ChannelList.Length;
                }
                catch (Exception e)
                {
                    Log("ChannelCount Excpetion: " + e.ToString());
                }
                return 0;
            }
        }

        public ushort TrackCount
        {
            get
            {
                try
                {
                    return (ushort)TrackList.Length;
                }
                catch (Exception e)
                {
                    Log("TrackCount Excpetion: " + e.ToString());
                }
                return 0;
            }
        }

        /// <summary>
        /// Formats Seconds as h:mm:ss with an unpadded hour. Example: 3725 gives 1:02:05.
        /// </summary>
        public string TimeElapsed
        {
            get
            {
                try
                {
                    TimeSpan time = TimeSpan.FromSeconds(Seconds);
                    return string.Format("{0:D1}:{1:D2}:{2:D2}", time.Hours, time.Minutes, time.Seconds);
                }
                catch (Exception e)
                {
                    Log("TimeElapsed Excpetion: " + e.ToString());
                }
                return "0:00:00";
            }
        }

        /// <summary>
        /// Shows Duration minus Seconds with a leading minus sign. Example: Duration 300 and
        /// Seconds 75 give -0:03:45. A zero Duration, or elapsed time at or past the duration,
        /// gives -0:00:00.
        /// </summary>
        public string TimeRemaining
        {
            get
            {
                try
                {
                    if (Duration > 0 && Duration > Seconds)
                    {
                        TimeSpan time = TimeSpan.FromSeconds(Duration - Seconds);
                        return string.Format("-{0:D1}:{1:D2}:{2:D2}", time.Hours, time.Minutes, time.Seconds);
                    }
                }
                catch (Exception e)
                {
                    Log("TimeRemaining Excpetion: " + e.ToString());
                }
                return "-0:00:00";
            }
        }

        /// <summary>
        /// A zero Duration, which is the reset value, reports the item as not seekable.
        /// </summary>
        public ushort IsSeekable
        {
            get { return Duration > 0 ? Constants.kTrue : Constants.kFalse; }
        }

        /// <summary>
        /// Escapes the room name for use in a URI, and returns it unchanged if escaping throws.
        /// </summary>
        public string RoomNameEncoded
        {
            get
            {
                try
                {
                    return Uri.EscapeUriString(RoomName);
                }
                catch
                {
                    return RoomName;
                }
            }
        }

        #endregion

        #region Private Fields

        /// <summary>
        /// Subscription ids learned from initial events in ParseEvent; each stays -1 until its
        /// service's marking variable arrives.
        /// </summary>
        int iSubscriptionIdVolume;
        int iSubscriptionIdProductDs;
        int iSubscriptionIdProductPreamp;
        int iSubscriptionIdRadio;
        int iSubscriptionIdPlaylist;
        int iSubscriptionIdReceiver;
        int iSubscriptionIdSender;
        int iSubscriptionIdInfo;
        int iSubscriptionIdTime;

        /// <summary>
        /// Ids of the playing radio channel and playlist track; they locate ChannelIndex and
        /// TrackIndex when the lists change and drive Next/PrevChannelRequest.
        /// </summary>
        UInt32 iRadioId;
        UInt32 iPlaylistId;

        /// <summary>
        /// Last transport state from each source service, kept so ProcessTransportState can switch
        /// between them when the source changes.
        /// </summary>
        string iTransportStateRadio;
        string iTransportStatePlaylist;
        string iTransportStateSongcast;

        string iDsDeviceName;

        /// <summary>
        /// True while a released ReadList request has no reply yet; it blocks release of the next
        /// request.
        /// </summary>
        bool iWaitingForResponse;
        /// <summary>
        /// Number of initial events and service-not-found errors seen, compared with the expected
        /// count set through SetSubscriptionCount.
        /// </summary>
        UInt16 iSubscriptionCount;
        UInt16 iSubscriptionCountExpected;

        #endregion
    }
}
