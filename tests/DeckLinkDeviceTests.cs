/*
 * Drives DeckLinkDevice through a DeckLinkCard: StartCapture makes the device the card's input
 * callback, SetSignal on the card feeds that callback, and the tests read back what the device
 * enabled, started and raised. The tests cover the listing of the name and modes, what
 * StartCapture enables and when InputSignalChanged fires. They also cover driver callbacks with no
 * listener or no frame, a detected format restarting the input, and StopCapture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DeckLinkApi_Interop;
using Welvanix.DisplayLink.Video.Decklink;
using Xunit;

namespace DeckLink.Tests
{
    public class DeckLinkDeviceTests
    {
        /// <summary>
        /// An empty preview callback, passed only so that StopCapture's clearing of it can be seen.
        /// </summary>
        private class ScreenPreview : IDeckLinkScreenPreviewCallback
        {
        }

        /// <summary>
        /// Flags 0 mean the frame has an input source.
        /// </summary>
        private class FrameWithSignal : IDeckLinkVideoInputFrame
        {
            public _BMDFrameFlags GetFlags() => 0;
        }

        private static string GetName(IDeckLinkDisplayMode displayMode)
        {
            displayMode.GetName(out var name);
            return name;
        }

        [Fact]
        public void ListsItsNameAndDisplayModes()
        {
            var device = new DeckLinkDevice(new DeckLinkCard("Duo|SDI|1"));
            var modes = new[] { "NTSC", "PAL", "HD720p50", "HD1080i50", "HD1080p25" };

            Assert.Equal("Duo", device.deviceName);
            Assert.Equal(modes, device.Select(GetName));
            // A second enumeration must list the same five modes, though a DisplayModeIterator
            // that has run out yields only null.
            Assert.Equal(modes, device.Select(GetName));
        }

        [Theory]
        [InlineData("1", true, _BMDVideoInputFlags.bmdVideoInputEnableFormatDetection)]
        [InlineData("1", false, _BMDVideoInputFlags.bmdVideoInputFlagDefault)]
        [InlineData("0", true, _BMDVideoInputFlags.bmdVideoInputFlagDefault)]
        public void StartCaptureEnablesEightBitYuv(string detect, bool applyDetectedInputMode, _BMDVideoInputFlags flags)
        {
            var card = new DeckLinkCard("Duo|SDI=PAL|" + detect);
            var device = new DeckLinkDevice(card);
            var modes = device.ToList();

            device.StartCapture(modes[1], null, applyDetectedInputMode);
            // While capturing, this second call must change nothing: PAL and the first call's
            // flags stay, e.g. detect 1 with false first keeps the default flag though the second
            // call asks for detection.
            device.StartCapture(modes[0], null, !applyDetectedInputMode);

            Assert.True(device.isCapturing);
            Assert.True(card.Streaming);
            Assert.Same(device, card.Callback);
            Assert.Equal(_BMDDisplayMode.bmdModePAL, card.EnabledMode);
            Assert.Equal(_BMDPixelFormat.bmdFormat8BitYUV, card.EnabledPixelFormat);
            Assert.Equal(flags, card.EnabledFlags);
        }

        [Fact]
        public void InputSignalChangedOnlyWhenTheSourceComesOrGoes()
        {
            var card = new DeckLinkCard("Duo|SDI|1");
            var device = new DeckLinkDevice(card);
            var signals = new List<bool>();
            device.InputSignalChanged += signals.Add;

            device.StartCapture(device.First(), null, false);
            // The card has no SDI signal, so the start delivers a no-source frame; nothing is
            // raised, so that first state counts as no change.
            Assert.Empty(signals);

            card.SetSignal(_BMDVideoConnection.bmdVideoConnectionSDI, null);
            // Taking away a signal that is already absent is no change either.
            Assert.Empty(signals);

            card.SetSignal(_BMDVideoConnection.bmdVideoConnectionSDI, _BMDDisplayMode.bmdModeHD1080i50);
            Assert.Equal(new[] { true }, signals);

            card.SetSignal(_BMDVideoConnection.bmdVideoConnectionSDI, null);
            Assert.Equal(new[] { true, false }, signals);
        }

        [Fact]
        public void DriverCallbacksNeedNoListenerAndNoFrame()
        {
            var card = new DeckLinkCard("Duo|SDI|1");
            var device = new DeckLinkDevice(card);
            IDeckLinkInputCallback callback = device;
            device.StartCapture(device.First(), null, true);

            // A null frame must be accepted.
            callback.VideoInputFrameArrived(null, null);
            callback.VideoInputFormatChanged(_BMDVideoInputFormatChangedEvents.bmdVideoInputDisplayModeChanged,
                device.Last(), _BMDDetectedVideoInputFormatFlags.bmdDetectedVideoInputYCbCr422);
            // With no InputFormatChanged listener, the input is still re-enabled in the reported
            // mode, HD1080p25, the last one listed.
            Assert.Equal(_BMDDisplayMode.bmdModeHD1080p25, card.EnabledMode);

            // The frame is no COM object, so releasing it fails here; the missing listener must not fail first.
            var error = Record.Exception(() => callback.VideoInputFrameArrived(new FrameWithSignal(), null));
            Assert.IsNotType<NullReferenceException>(error);
        }

        [Fact]
        public void DetectedFormatRestartsTheInputInThatMode()
        {
            var card = new DeckLinkCard("Duo|HDMI=HD1080i50|1");
            var device = new DeckLinkDevice(card);
            var formats = new List<_BMDDisplayMode>();
            device.InputFormatChanged += newDisplayMode => formats.Add(newDisplayMode.GetDisplayMode());

            device.StartCapture(device.First(), null, true);
            // Start asked for NTSC, the first listed mode, but the card carries HD1080i50, so the
            // card reports a format change and the device re-enables input in that mode, at 10-bit
            // YUV for a YCbCr 4:2:2 signal.
            Assert.Equal(_BMDDisplayMode.bmdModeHD1080i50, card.EnabledMode);
            Assert.Equal(_BMDPixelFormat.bmdFormat10BitYUV, card.EnabledPixelFormat);

            card.SetSignal(_BMDVideoConnection.bmdVideoConnectionHDMI, _BMDDisplayMode.bmdModeHD720p50, true);
            Assert.Equal(_BMDDisplayMode.bmdModeHD720p50, card.EnabledMode);
            // An RGB 4:4:4 signal gives 10-bit RGB instead; detection stays on and the streams run
            // again.
            Assert.Equal(_BMDPixelFormat.bmdFormat10BitRGB, card.EnabledPixelFormat);
            Assert.Equal(_BMDVideoInputFlags.bmdVideoInputEnableFormatDetection, card.EnabledFlags);
            Assert.True(card.Streaming);
            Assert.Equal(new[] { _BMDDisplayMode.bmdModeHD1080i50, _BMDDisplayMode.bmdModeHD720p50 }, formats);
        }

        [Fact]
        public void StopCaptureStopsStreamsAndDropsListeners()
        {
            var card = new DeckLinkCard("Duo|SDI=PAL|1");
            var device = new DeckLinkDevice(card);
            var raised = 0;
            device.InputSignalChanged += _ => raised++;
            device.StartCapture(device.First(), new ScreenPreview(), false);

            device.StopCapture();

            Assert.False(device.isCapturing);
            Assert.False(card.Streaming);
            Assert.Null(card.Callback);
            Assert.Null(card.PreviewCallback);
            device.StartCapture(device.First(), null, false);
            // The first start saw the PAL signal and raised once; the count must stay 1 after
            // StopCapture and a new start.
            Assert.Equal(1, raised);
        }
    }
}
