/*
 * Wraps one DeckLink device for video capture: the constructor casts it to its input interface,
 * StartCapture registers this object as the input callback and starts streams, and StopCapture
 * clears event subscribers and detaches the callbacks. While capturing, the device calls
 * VideoInputFormatChanged, which restarts the input in the detected mode, and
 * VideoInputFrameArrived, which tracks whether a source is present and raises an event only when
 * that changes. Enumerating the object walks the input's display modes through DisplayModeEnum;
 * the non-generic enumerator throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DeckLinkApi_Interop;

namespace Welvanix.DisplayLink.Video.Decklink
{
    public delegate void DeckLinkDiscoveryHandler(IDeckLink decklinkDevice);
    public delegate void DeckLinkFormatChangedHandler(IDeckLinkDisplayMode newDisplayMode);
    public delegate void DeckLinkInputSignalHandler(bool inputSignal);

    internal class DeckLinkDevice
        : IDeckLinkInputCallback, IEnumerable<IDeckLinkDisplayMode>
    {
        private IDeckLink m_deckLink = null;
        private IDeckLinkInput m_deckLinkInput = null;
        private bool m_currentlyCapturing = false;
        private bool m_validInputSignal = false;
        private bool m_applyDetectedInputMode = true;

        public event DeckLinkInputSignalHandler InputSignalChanged;
        public event DeckLinkFormatChangedHandler InputFormatChanged;

        public DeckLinkDevice(IDeckLink deckLink)
        {
            m_deckLink = deckLink;

            try
            {
                // The cast is a COM interface query; on a device without an input m_deckLinkInput
                // stays null, and capture or mode enumeration then has no input to call.
                m_deckLinkInput = (IDeckLinkInput)m_deckLink;
            }
            catch (InvalidCastException)
            {
                // This DeckLink device doesn't have an input
            }
        }

        public IDeckLink deckLink => m_deckLink;
        public IDeckLinkInput deckLinkInput => m_deckLinkInput;

        public string deviceName
        {
            get
            {
                string modelName;
                m_deckLink.GetDisplayName(out modelName);
                return modelName;
            }
        }

        public bool supportsFormatDetection
        {
            get
            {
                int boolValue;
                ((IDeckLinkProfileAttributes)m_deckLink)
                    .GetFlag(_BMDDeckLinkAttributeID.BMDDeckLinkSupportsInputFormatDetection, out boolValue);

                // GetFlag reports the attribute as an int, so any nonzero value is read as true.
                return boolValue != 0;
            }
        }

        public bool isCapturing => m_currentlyCapturing;

        #region method and properties for IDeckLinkInputCallback interface implementation

        void IDeckLinkInputCallback.VideoInputFormatChanged(_BMDVideoInputFormatChangedEvents notificationEvents,
            IDeckLinkDisplayMode newDisplayMode, _BMDDetectedVideoInputFormatFlags detectedSignalFlags)
        {
            // When capture was started without applying detected modes, format notifications are
            // ignored and InputFormatChanged is never raised.
            if (!m_applyDetectedInputMode)
                return;

            // Defaults to 10-bit YUV and switches to 10-bit RGB only when the detected flags
            // include RGB 4:4:4; either differs from the 8-bit YUV that StartCapture begins with.
            _BMDPixelFormat newPixelFormat = _BMDPixelFormat.bmdFormat10BitYUV;

            if (detectedSignalFlags.HasFlag(_BMDDetectedVideoInputFormatFlags.bmdDetectedVideoInputRGB444))
            {
                newPixelFormat = _BMDPixelFormat.bmdFormat10BitRGB;
            }

            // Streams are stopped before the input is re-enabled in the new mode and restarted
            // afterwards; format detection stays on so later changes are reported too.
            m_deckLinkInput.StopStreams();
            m_deckLinkInput.EnableVideoInput(newDisplayMode.GetDisplayMode(), newPixelFormat,
                _BMDVideoInputFlags.bmdVideoInputEnableFormatDetection);
            m_deckLinkInput.StartStreams();

            InputFormatChanged?.Invoke(newDisplayMode);
        }

        void IDeckLinkInputCallback.VideoInputFrameArrived(IDeckLinkVideoInputFrame videoFrame,
            IDeckLinkAudioInputPacket audioPacket)
        {
            if (videoFrame != null)
            {
                bool noInputSource = videoFrame.GetFlags()
                                      .HasFlag(_BMDFrameFlags.bmdFrameHasNoInputSource);

                // Compares the frame's presence state with the stored one so InputSignalChanged
                // fires only on transitions: stored false plus a frame with a source gives one
                // event with true, and further frames with a source raise nothing.
                if (!noInputSource != m_validInputSignal)
                {
                    m_validInputSignal = !noInputSource;
                    InputSignalChanged?.Invoke(m_validInputSignal);
                }

                // Releases the frame's COM reference as soon as its flags are read, since frames
                // arrive continuously while streaming.
                Marshal.ReleaseComObject(videoFrame);
            }
        }

        #endregion

        #region method and properties for IEnumerable<IDeckLinkDisplayMode> implementation

        IEnumerator<IDeckLinkDisplayMode> IEnumerable<IDeckLinkDisplayMode>.GetEnumerator()
        {
            IDeckLinkDisplayModeIterator displayModeIterator;
            // Uses the input interface; the iterator is handed to DisplayModeEnum, which pulls one
            // mode per MoveNext.
            m_deckLinkInput.GetDisplayModeIterator(out displayModeIterator);

            return new DisplayModeEnum(displayModeIterator);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            // Only the generic enumerator is supported, so a non-generic foreach ends here.
            throw new InvalidOperationException();
        }

        #endregion

        #region method for starting and stopping the DeckLink Capture

        public void StartCapture(IDeckLinkDisplayMode displayMode,
            IDeckLinkScreenPreviewCallback screenPreviewCallback,
            bool applyDetectedInputMode)
        {
            // Don't do anything if we're already capturing.
            if (m_currentlyCapturing)
                return;

            _BMDVideoInputFlags enableDetection = _BMDVideoInputFlags.bmdVideoInputFlagDefault;

            // Resetting m_validInputSignal means the first frame carrying a source raises
            // InputSignalChanged with true.
            m_applyDetectedInputMode = applyDetectedInputMode;
            m_validInputSignal = false;

            // Format detection is requested only when the device reports support and the caller
            // asked for detected modes to be applied.
            if (supportsFormatDetection && m_applyDetectedInputMode)
            {
                enableDetection |= _BMDVideoInputFlags.bmdVideoInputEnableFormatDetection;
            }

            m_deckLinkInput.SetScreenPreviewCallback(screenPreviewCallback);
            // The callback is registered before streams start so frames and format changes reach
            // this object from the first frame.
            m_deckLinkInput.SetCallback(this);
            m_deckLinkInput.EnableVideoInput(displayMode.GetDisplayMode(), 
                _BMDPixelFormat.bmdFormat8BitYUV, enableDetection);
            m_deckLinkInput.StartStreams();
            m_currentlyCapturing = true;
        }

        public void StopCapture()
        {
            // Nothing to do if we're not currently capturing.
            if (!m_currentlyCapturing)
                return;

            // Clearing subscribers means callers must subscribe to both events again after the
            // next StartCapture.
            RemoveAllListeners();

            m_deckLinkInput.StopStreams();
            m_deckLinkInput.SetScreenPreviewCallback(null);
            m_deckLinkInput.SetCallback(null);

            m_currentlyCapturing = false;
        }

        #endregion

        #region methods for removing all event listeners

        private void RemoveAllListeners()
        {
            InputSignalChanged = null;
            InputFormatChanged = null;
        }

        #endregion
    }
}
