// Stand-in for the DeckLink driver's COM interop and the cards behind it, which no registry
// serves. It holds only what the module calls, as plain C# interfaces, and plays the cards that
// the environment variable DECKLINK_CARDS lists: "name|connectors|detect", ';' between cards,
// connectors as SDI,HDMI=HD1080i50 (the signal that a connector carries), detect 1 or 0.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeckLinkApi_Interop
{
    public enum _BMDDeckLinkAttributeID
    {
        BMDDeckLinkSupportsInputFormatDetection,
        BMDDeckLinkVideoInputConnections
    }

    public enum _BMDDeckLinkConfigurationID
    {
        bmdDeckLinkConfigVideoInputConnection
    }

    [Flags]
    public enum _BMDVideoConnection
    {
        bmdVideoConnectionSDI = 1,
        bmdVideoConnectionHDMI = 2,
        bmdVideoConnectionComponent = 4,
        bmdVideoConnectionComposite = 8,
        bmdVideoConnectionSVideo = 16
    }

    public enum _BMDDisplayMode
    {
        bmdModeNTSC,
        bmdModePAL,
        bmdModeHD720p50,
        bmdModeHD1080i50,
        bmdModeHD1080p25
    }

    public enum _BMDPixelFormat
    {
        bmdFormat8BitYUV,
        bmdFormat10BitYUV,
        bmdFormat10BitRGB
    }

    [Flags]
    public enum _BMDVideoInputFlags
    {
        bmdVideoInputFlagDefault = 0,
        bmdVideoInputEnableFormatDetection = 1
    }

    [Flags]
    public enum _BMDFrameFlags
    {
        bmdFrameHasNoInputSource = 1
    }

    [Flags]
    public enum _BMDDetectedVideoInputFormatFlags
    {
        bmdDetectedVideoInputYCbCr422 = 1,
        bmdDetectedVideoInputRGB444 = 2
    }

    public enum _BMDVideoInputFormatChangedEvents
    {
        bmdVideoInputDisplayModeChanged = 1
    }

    public interface IDeckLink
    {
        void GetDisplayName(out string displayName);
    }

    public interface IDeckLinkIterator
    {
        void Next(out IDeckLink deckLinkInstance);
    }

    public interface IDeckLinkProfileAttributes
    {
        void GetFlag(_BMDDeckLinkAttributeID cfgID, out int value);

        void GetInt(_BMDDeckLinkAttributeID cfgID, out long value);
    }

    public interface IDeckLinkConfiguration
    {
        void SetInt(_BMDDeckLinkConfigurationID cfgID, long value);
    }

    public interface IDeckLinkDisplayMode
    {
        _BMDDisplayMode GetDisplayMode();

        void GetName(out string name);
    }

    public interface IDeckLinkDisplayModeIterator
    {
        void Next(out IDeckLinkDisplayMode deckLinkDisplayMode);
    }

    public interface IDeckLinkVideoInputFrame
    {
        _BMDFrameFlags GetFlags();
    }

    public interface IDeckLinkAudioInputPacket
    {
    }

    public interface IDeckLinkScreenPreviewCallback
    {
    }

    public interface IDeckLinkInputCallback
    {
        void VideoInputFormatChanged(_BMDVideoInputFormatChangedEvents notificationEvents,
            IDeckLinkDisplayMode newDisplayMode, _BMDDetectedVideoInputFormatFlags detectedSignalFlags);

        void VideoInputFrameArrived(IDeckLinkVideoInputFrame videoFrame, IDeckLinkAudioInputPacket audioPacket);
    }

    public interface IDeckLinkInput
    {
        void GetDisplayModeIterator(out IDeckLinkDisplayModeIterator iterator);

        void SetScreenPreviewCallback(IDeckLinkScreenPreviewCallback previewCallback);

        void SetCallback(IDeckLinkInputCallback theCallback);

        void EnableVideoInput(_BMDDisplayMode displayMode, _BMDPixelFormat pixelFormat, _BMDVideoInputFlags flags);

        void StartStreams();

        void StopStreams();
    }

    /// <summary>
    /// Walks the cards of this machine from the first. All iterators share one list of cards.
    /// </summary>
    public class CDeckLinkIterator : IDeckLinkIterator
    {
        public static readonly List<DeckLinkCard> Cards =
            (Environment.GetEnvironmentVariable("DECKLINK_CARDS") ?? "")
            .Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(card => new DeckLinkCard(card))
            .ToList();

        private int _next;

        public void Next(out IDeckLink deckLinkInstance)
        {
            deckLinkInstance = _next < Cards.Count ? Cards[_next++] : null;
        }
    }

    /// <summary>
    /// One card, made from "name|connectors|detect". Streaming delivers to the input callback once
    /// when streams start and once each time the selected connector's signal is changed.
    /// </summary>
    public class DeckLinkCard
        : IDeckLink, IDeckLinkProfileAttributes, IDeckLinkConfiguration, IDeckLinkInput
    {
        private readonly string _name;

        private readonly bool _supportsFormatDetection;

        // Each connector of the card, with the mode and colour space of the signal it carries.
        private readonly Dictionary<_BMDVideoConnection, (_BMDDisplayMode Mode, bool Rgb444)?> _signals =
            new Dictionary<_BMDVideoConnection, (_BMDDisplayMode Mode, bool Rgb444)?>();

        public DeckLinkCard(string card)
        {
            var fields = card.Split('|');
            _name = fields[0];
            _supportsFormatDetection = fields[2] == "1";

            foreach (var connector in fields[1].Split(','))
            {
                var parts = connector.Split('=');
                var connection = Enum.Parse<_BMDVideoConnection>("bmdVideoConnection" + parts[0]);
                _signals[connection] = parts.Length > 1
                    ? (Enum.Parse<_BMDDisplayMode>("bmdMode" + parts[1]), false)
                    : null;

                if (_signals.Count == 1)
                {
                    SelectedConnection = connection;
                }
            }
        }

        public _BMDVideoConnection SelectedConnection { get; private set; }

        public _BMDDisplayMode EnabledMode { get; private set; }

        public _BMDPixelFormat EnabledPixelFormat { get; private set; }

        public _BMDVideoInputFlags EnabledFlags { get; private set; }

        public IDeckLinkInputCallback Callback { get; private set; }

        public IDeckLinkScreenPreviewCallback PreviewCallback { get; private set; }

        public bool Streaming { get; private set; }

        /// <summary>
        /// Puts a signal on a connector of the card, or takes it off when mode is null.
        /// </summary>
        public void SetSignal(_BMDVideoConnection connection, _BMDDisplayMode? mode, bool rgb444 = false)
        {
            _signals[connection] = mode.HasValue ? (mode.Value, rgb444) : null;

            if (connection == SelectedConnection)
            {
                Deliver();
            }
        }

        public void GetDisplayName(out string displayName)
        {
            displayName = _name;
        }

        /// <summary>
        /// Answers the card's detect field, 1 or 0, for any attribute ID, where the driver answers
        /// each flag attribute separately.
        /// </summary>
        public void GetFlag(_BMDDeckLinkAttributeID cfgID, out int value)
        {
            value = _supportsFormatDetection ? 1 : 0;
        }

        /// <summary>
        /// Gives the OR of the card's connector bits whatever attribute is asked, e.g.
        /// HDMI,SDI,Component gives 2|1|4 = 7; the driver answers each attribute ID on its own.
        /// </summary>
        public void GetInt(_BMDDeckLinkAttributeID cfgID, out long value)
        {
            value = _signals.Keys.Aggregate(0L, (mask, connection) => mask | (long)connection);
        }

        /// <summary>
        /// Any configuration ID is taken as the input connection here, where the driver keys each
        /// setting by its ID.
        /// </summary>
        public void SetInt(_BMDDeckLinkConfigurationID cfgID, long value)
        {
            if (_signals.ContainsKey((_BMDVideoConnection)value))
            {
                SelectedConnection = (_BMDVideoConnection)value;
            }
        }

        public void GetDisplayModeIterator(out IDeckLinkDisplayModeIterator iterator)
        {
            // Lists every member of this file's display-mode enum in declaration order, NTSC first
            // and PAL second, whatever the card, where the driver lists the modes the device
            // supports.
            iterator = new DisplayModeIterator();
        }

        public void SetScreenPreviewCallback(IDeckLinkScreenPreviewCallback previewCallback)
        {
            PreviewCallback = previewCallback;
        }

        public void SetCallback(IDeckLinkInputCallback theCallback)
        {
            Callback = theCallback;
        }

        /// <summary>
        /// Only records the arguments for tests to read, where the driver sets up the hardware
        /// input.
        /// </summary>
        public void EnableVideoInput(_BMDDisplayMode displayMode, _BMDPixelFormat pixelFormat, _BMDVideoInputFlags flags)
        {
            EnabledMode = displayMode;
            EnabledPixelFormat = pixelFormat;
            EnabledFlags = flags;
        }

        /// <summary>
        /// Streaming here yields one callback on start and one per SetSignal on the selected
        /// connector, where a streaming card calls back for each captured frame.
        /// </summary>
        public void StartStreams()
        {
            Streaming = true;
            Deliver();
        }

        public void StopStreams()
        {
            Streaming = false;
        }

        /// <summary>
        /// A detected mode other than the enabled one is reported as a format change, anything
        /// else as a frame. What the callback throws is dropped, as a COM caller sees only a failed
        /// HRESULT.
        /// </summary>
        private void Deliver()
        {
            if (!Streaming || Callback == null)
            {
                return;
            }

            var signal = _signals[SelectedConnection];

            try
            {
                if (EnabledFlags.HasFlag(_BMDVideoInputFlags.bmdVideoInputEnableFormatDetection)
                    && signal.HasValue && signal.Value.Mode != EnabledMode)
                {
                    Callback.VideoInputFormatChanged(
                        _BMDVideoInputFormatChangedEvents.bmdVideoInputDisplayModeChanged,
                        new DisplayMode(signal.Value.Mode),
                        signal.Value.Rgb444
                            ? _BMDDetectedVideoInputFormatFlags.bmdDetectedVideoInputRGB444
                            : _BMDDetectedVideoInputFormatFlags.bmdDetectedVideoInputYCbCr422);
                }
                else
                {
                    Callback.VideoInputFrameArrived(
                        new VideoInputFrame(signal.HasValue ? 0 : _BMDFrameFlags.bmdFrameHasNoInputSource),
                        null);
                }
            }
            catch (Exception)
            {
            }
        }

        private class DisplayMode : IDeckLinkDisplayMode
        {
            private readonly _BMDDisplayMode _mode;

            public DisplayMode(_BMDDisplayMode mode)
            {
                _mode = mode;
            }

            public _BMDDisplayMode GetDisplayMode() => _mode;

            public void GetName(out string name)
            {
                name = _mode.ToString().Substring("bmdMode".Length);
            }
        }

        private class DisplayModeIterator : IDeckLinkDisplayModeIterator
        {
            private readonly IEnumerator<_BMDDisplayMode> _modes =
                Enum.GetValues<_BMDDisplayMode>().AsEnumerable().GetEnumerator();

            public void Next(out IDeckLinkDisplayMode deckLinkDisplayMode)
            {
                deckLinkDisplayMode = _modes.MoveNext() ? new DisplayMode(_modes.Current) : null;
            }
        }

        private class VideoInputFrame : IDeckLinkVideoInputFrame
        {
            private readonly _BMDFrameFlags _flags;

            public VideoInputFrame(_BMDFrameFlags flags)
            {
                _flags = flags;
            }

            public _BMDFrameFlags GetFlags() => _flags;
        }
    }
}
