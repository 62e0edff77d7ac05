/*
 * Defines plain data holders for sources, audio items and track details, plus the message kinds
 * exchanged with the S+ side. The main logic is in Info, which parses a DIDL-Lite XML string into
 * string fields and turns raw bit rate, bit depth and sample rate values into display text.
 * AudioItem.SetMetadata builds a temporary Info, parses through it and copies five of its fields.
 * MessageDetails records what was learned about one message. MessageInfo lists its message kinds
 * twice, once as an enum and once as UInt16 constants with the same numbers.
 */
using System;
using System.Linq;
using System.Net.Sockets;

using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronXmlLinq;

namespace ValraRix
{
    //*************************************
    public class Source
    {
        /// <summary>
        /// Starts a source with null name and type, Visible and IsDsSource at Constants.kFalse, and
        /// both indexes at 0.
        /// </summary>
        public Source()
        {
            Name = null;
            Type = null;
            Visible = Constants.kFalse;
            Index = 0;
            IsDsSource = Constants.kFalse;
            PreampIndex = 0;
        }
        /// <summary>
        /// Same defaults as the parameterless constructor, except that Index comes from the caller.
        /// </summary>
        public Source(ushort aIndex)
        {
            Name = null;
            Type = null;
            Visible = Constants.kFalse;
            Index = aIndex;
            IsDsSource = Constants.kFalse;
            PreampIndex = 0;
        }
        public string Name
        {
            get;
            set;
        }
        public string Type
        {
            get;
            set;
        }
        /// <summary>
        /// Flags on this class are held as UInt16 rather than bool, and both constructors set them
        /// to Constants.kFalse.
        /// </summary>
        public UInt16 Visible
        {
            get;
            set;
        }
        public UInt16 Index
        {
            get;
            set;
        }
        public UInt16 IsDsSource
        {
            get;
            set;
        }
        public UInt16 PreampIndex
        {
            get;
            set;
        }
    }
    //*************************************
    public class AudioItem
    {
        /// <summary>
        /// Id -1 marks an item that was built without an id.
        /// </summary>
        public AudioItem()
        {
            iTitle = null;
            iArtist = null;
            iAlbum = null;
            iUri = null;
            iArtworkUri = null;
            Id = -1;
            iMetadataExists = false;
        }
        /// <summary>
        /// iMetadataExists is not assigned here, so it keeps the bool default of false, which
        /// matches the parameterless constructor.
        /// </summary>
        public AudioItem(int aId)
        {
            iTitle = null;
            iArtist = null;
            iAlbum = null;
            iUri = null;
            iArtworkUri = null;
            Id = aId;
        }

        /// <summary>
        /// Copies title, artist, album, uri and artwork uri from a fresh Info, and sets
        /// MetadataExists true whatever the parse gave. A null or unparsable string therefore gives
        /// an item with empty strings that still reports metadata.
        /// </summary>
        public void SetMetadata(string aUnescapedDidllite)
        {
            Info metadata = new Info();
            metadata.ParseMetadata(aUnescapedDidllite);
            iTitle = metadata.Title;
            iArtist = metadata.Artist;
            iAlbum = metadata.Album;
            iUri = metadata.Uri;
            iArtworkUri = metadata.ArtworkUri;
            iMetadataExists = true;
        }

        public string Title
        {
            get { return iTitle; }
        }
        public string Artist
        {
            get { return iArtist; }
        }
        public string Album
        {
            get { return iAlbum; }
        }
        public string Uri
        {
            get { return iUri; }
        }
        public string ArtworkUri
        {
            get { return iArtworkUri; }
        }
        public bool MetadataExists
        {
            get { return iMetadataExists; }
        }
        public int Id
        {
            get;
            set;
        }

        private string iTitle;
        private string iArtist;
        private string iAlbum;
        private string iUri;
        private string iArtworkUri;
        private bool iMetadataExists;  /* has this item got any meta-data in it */
    }

    //********************************************************************
    // Data Structure to hold track Info
    public class Info
    {
        // store strings of fields
        public string Title = string.Empty;
        public string Artist = string.Empty;
        public string Album = string.Empty;
        public string Genre = string.Empty;
        public string Composer = string.Empty;
        public string Conductor = string.Empty;
        public string AlbumArtist = string.Empty;
        public string Uri = string.Empty;
        public string ArtworkUri = string.Empty;
        public string BitRate = string.Empty;
        public string BitDepth = string.Empty;
        public string SampleRate = string.Empty;
        public string CodecName = string.Empty;
        public ushort Lossless = Constants.kFalse;
        public string StreamTitle = string.Empty;
        public string StreamArtworkUri = string.Empty;
        public string Metadata = string.Empty;

        // error string if parsing fails
        public string Error = string.Empty;

        /// <summary>
        /// Constructor.
        /// </summary>
        public Info()
        {
        }

        /// <summary>
        /// Stores the escaped form unchanged in Metadata, then parses the unescaped form. The
        /// one-argument overload leaves Metadata as it was.
        /// </summary>
        public void ParseMetadata(string aUnescapedDidllite, string aEscapedDidllite)
        {
            Metadata = aEscapedDidllite;
            ParseMetadata(aUnescapedDidllite);
        }
        /// <summary>
        /// Overwrites all nine track fields; each is reset to empty before parsing, so no value
        /// from an earlier call survives.
        /// </summary>
        public void ParseMetadata(string aUnescapedDidllite)
        {
            ParseDidllite(aUnescapedDidllite, out Title, out Artist, out Album, out Genre, out Composer, out Conductor, out AlbumArtist, out Uri, out ArtworkUri);
        }
        /// <summary>
        /// Fills only StreamTitle and StreamArtworkUri, and leaves the track fields from
        /// ParseMetadata untouched. Artist, album and the other parsed values are dropped.
        /// </summary>
        public void ParseMetatext(string aUnescapedDidllite)
        {
            ParseDidllite(aUnescapedDidllite, out StreamTitle, out StreamArtworkUri);
        }

        /// <summary>
        /// Converts bits per second to whole kbps by integer division, for example "320000" becomes
        /// 320 and then "320 kbps". A value below 1000, such as "999", gives 0 and so an empty
        /// string. So does a negative or non-numeric string, because Convert throws and the catch
        /// sets 0.
        /// </summary>
        public void SetBitRate(string aBitsPerSecond)
        {
            UInt32 lBitRate = 0;
            try
            {
                lBitRate = Convert.ToUInt32(aBitsPerSecond);
                lBitRate = lBitRate / 1000;
            }
            catch (Exception)
            {
                lBitRate = 0;
            }

            if (lBitRate > 0)
            {
                BitRate = lBitRate.ToString() + " kbps";
            }
            else
            {
                BitRate = string.Empty;
            }
        }
        /// <summary>
        /// Only the exact string "0" clears the field. Any other input gets the suffix, for example
        /// "24" becomes "24 bits", and even an empty string becomes " bits".
        /// </summary>
        public void SetBitDepth(string aBitDepth)
        {
            if (aBitDepth != "0")
            {
                BitDepth = aBitDepth + " bits";
            }
            else
            {
                BitDepth = string.Empty;
            }
        }
        /// <summary>
        /// Divides hertz by 1000 as a float, so "44100" gives "44.1 kHz" and "48000" gives "48
        /// kHz". Parsing and formatting follow the current culture, and unparsable or non-positive
        /// input gives an empty string.
        /// </summary>
        public void SetSampleRate(string aSampleRateHz)
        {
            float lSampleRate = 0;
            try
            {
                lSampleRate = Convert.ToSingle(aSampleRateHz);
                lSampleRate = lSampleRate / 1000;
            }
            catch (Exception)
            {
                lSampleRate = 0;
            }

            if (lSampleRate > 0)
            {
                SampleRate = lSampleRate.ToString() + " kHz";
            }
            else
            {
                SampleRate = string.Empty;
            }
        }


        /// <summary>
        /// Runs the full parse but keeps only title and artwork uri. This is the form ParseMetatext
        /// uses for stream text.
        /// </summary>
        private void ParseDidllite(string aUnescapedDidllite, out string aTitle, out string aArtworkUri)
        {
            string artist;
            string album;
            string genre;
            string composer;
            string conductor;
            string albumArtist;
            string uri;

            ParseDidllite(aUnescapedDidllite, out aTitle, out artist, out album, out genre, out composer, out conductor, out albumArtist, out uri, out aArtworkUri);
        }

        /// <summary>
        /// Every output and Error is reset first, so a failure still leaves defined values. If an
        /// exception is thrown, outputs assigned before it keep their values and Error describes
        /// the failure.
        /// </summary>
        private void ParseDidllite(string aUnescapedDidllite, out string aTitle, out string aArtist, out string aAlbum, out string aGenre, out string aComposer, out string aConductor, out string aAlbumArtist, out string aUri, out string aArtworkUri)
        {
            aTitle = string.Empty;
            aArtist = string.Empty;
            aAlbum = string.Empty;
            aGenre = string.Empty;
            aComposer = string.Empty;
            aConductor = string.Empty;
            aAlbumArtist = string.Empty;
            aUri = string.Empty;
            aArtworkUri = string.Empty;

            Error = string.Empty;

            try
            {
                // A null string skips parsing entirely, which leaves every output empty and Error
                // empty.
                if (aUnescapedDidllite != null)
                {
                    // parse the correct data from xml
                    XDocument xdoc = XDocument.Parse(aUnescapedDidllite);

                    // setup some default namespaces
                    string dixNs = "{urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/}";
                    string dcNs = "{http://purl.org/dc/elements/1.1/}";
                    string upnpNs = "{urn:schemas-upnp-org:metadata-1-0/upnp/}";

                    // setup the correct descriptor strings for xml parsing
                    string objectItem = dixNs + "item";
                    // Each descriptor joins a namespace in braces with a local name, the
                    // expanded-name string form that XDocument element lookups accept.
                    string titleDescriptor = dcNs + "title";
                    string creatorDescriptor = dcNs + "creator";
                    string artistDescriptor = upnpNs + "artist";
                    string albumDescriptor = upnpNs + "album";
                    string genreDescriptor = upnpNs + "genre";
                    string uriDescriptor = dixNs + "res";
                    string artworkUriDescriptor = upnpNs + "albumArtURI";

                    // parse a single entry of the metadata xml
                    // assumes there is only a single occurrence of the above descriptors
                    if (xdoc.Descendants(objectItem).Count() > 0)
                    {
                        // Seeds the artist from the first item's first upnp:artist, whatever its
                        // role. If no role-less or Performer artist turns up later, the artist
                        // stays this seed value, which may be a composer or conductor.
                        string tempArtist = string.Empty;
                        if (xdoc.Descendants(objectItem).First().Element(artistDescriptor) != null)
                        {
                            tempArtist = xdoc.Descendants(objectItem).First().Element(artistDescriptor).Value;
                        }
                        // Walks every item, not only the first, so when several artists match a
                        // role the last one found wins. Role names are compared case-sensitively,
                        // and unlisted roles are ignored.
                        foreach (XElement item in xdoc.Descendants(objectItem))
                        {
                            foreach (XElement artist in item.Descendants(artistDescriptor))
                            {
                                // An error on one artist element is swallowed so that the
                                // remaining artists are still read.
                                try
                                {
                                    if (artist.Attribute("role") == null || artist.Attribute("role").Value == "" || artist.Attribute("role").Value == "Performer")
                                    {
                                        tempArtist = artist.Value;
                                    }
                                    else if (artist.Attribute("role").Value == "Composer")
                                    {
                                        aComposer = artist.Value;
                                    }
                                    else if (artist.Attribute("role").Value == "Conductor")
                                    {
                                        aConductor = artist.Value;
                                    }
                                    else if (artist.Attribute("role").Value == "AlbumArtist")
                                    {
                                        aAlbumArtist = artist.Value;
                                    }
                                }
                                catch
                                { }
                            }
                        }
                        // Falls back to dc:creator only when no artist text was found.
                        if (tempArtist == string.Empty && xdoc.Descendants(objectItem).First().Element(creatorDescriptor) != null)
                        {
                            tempArtist = xdoc.Descendants(objectItem).First().Element(creatorDescriptor).Value;
                        }

                        aArtist = tempArtist;


                        // Title, album, genre, uri and artwork are read only from the first item.
                        if (xdoc.Descendants(objectItem).First().Element(titleDescriptor) != null)
                        {
                            aTitle = xdoc.Descendants(objectItem).First().Element(titleDescriptor).Value;
                        }
                        if (xdoc.Descendants(objectItem).First().Element(albumDescriptor) != null)
                        {
                            aAlbum = xdoc.Descendants(objectItem).First().Element(albumDescriptor).Value;
                        }
                        if (xdoc.Descendants(objectItem).First().Element(genreDescriptor) != null)
                        {
                            aGenre = xdoc.Descendants(objectItem).First().Element(genreDescriptor).Value;
                        }
                        if (xdoc.Descendants(objectItem).First().Element(uriDescriptor) != null)
                        {
                            // FirstNode.ToString renders the text node as XML, so entities such as
                            // &amp; stay escaped in Uri. A res element with no child node throws
                            // here, and the outer catch reports it through Error.
                            aUri = xdoc.Descendants(objectItem).First().Element(uriDescriptor).FirstNode.ToString();
                        }
                        if (xdoc.Descendants(objectItem).First().Element(artworkUriDescriptor) != null)
                        {
                            // The artwork text is rendered escaped in the same way, and the next
                            // step converts it back with LpecHandler.UnescapeXml.
                            aArtworkUri = xdoc.Descendants(objectItem).First().Element(artworkUriDescriptor).FirstNode.ToString();
                            if (aArtworkUri != null)
                            {
                                aArtworkUri = LpecHandler.UnescapeXml(aArtworkUri);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Puts both the message and the stack trace into one string for whoever reads
                // Error.
                Error = "Parse Error: " + e.Message + ", " + e.StackTrace;
            }
        }
    }

    //*************************************
    class MessageDetails
    {
        /// <summary>
        /// The kind of device named in an alive message; eUnknown is 0, the enum default.
        /// </summary>
        public enum Alive
        {
            eUnknown = 0,
            eDs = 1,
            ePreamp = 2,
            eCd = 3,
            eMediaRenderer = 4
        };
        public MessageInfo.Type Type;
        public Alive AliveType;
        /// <summary>
        /// EventCount and SubscriptionId start at -1 until a message assigns them.
        /// </summary>
        public int EventCount = -1;
        public bool IsInitialEvent;
        public int SubscriptionId = -1;
        public bool IsServiceNotFound;
    }
    public delegate UInt16 DelegateLog(SimplSharpString aMessage);
    //*************************************
    public class MessageInfo
    {
        /// <summary>
        /// The ordinals run from 0 to 7 and equal the UInt16 constants below, so any change has to
        /// be made to the enum, the constants and the S+ side together.
        /// </summary>
        public enum Type   //  make sure these message types match those on the S+ side //
        {
            eUnknown,
            eAlive,
            eResponse,
            eEvent,
            eError,
            eSubscribe,
            eUnsubscribe,
            eByeBye
        };
        /// <summary>
        /// These are static fields and not const, so other code can reassign them at run time.
        /// </summary>
        public static UInt16 TypeUnknown = 0;
        public static UInt16 TypeAlive = 1;
        public static UInt16 TypeResponse = 2;
        public static UInt16 TypeEvent = 3;
        public static UInt16 TypeError = 4;
        public static UInt16 TypeSubscribe = 5;
        public static UInt16 TypeUnsubscribe = 6;
        public static UInt16 TypeByeBye = 7;

        public MessageInfo()
        {
        }

    }
    /// <summary>
    /// Event handler shape for delivering a list of audio items to subscribers.
    /// </summary>
    public delegate void DelegateReadAudioItemList(object sender, AudioItemListEventArgs e);    
}
