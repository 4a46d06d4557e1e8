/*
 * Checks DeckLinkControl against DeckLinkCard objects placed in the shared card list. The tests
 * cover whether a card is present, the format-detection and SDI answers read after
 * InitializeDeckLink, and how SetInput numbers map to connectors. They also check the -1 ProcAmp
 * answers before any graph exists, and the COMException and console message from StartVideo when
 * the capture filter cannot be added.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using DeckLinkApi_Interop;
using DirectShowLib;
using Welvanix.DisplayLink.Video.Decklink;
using Xunit;

// The tests share the stand-in's list of cards.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeckLink.Tests
{
    public class DeckLinkControlTests
    {
        /// <summary>
        /// Clearing first leaves this card alone at index 0, the first one any new iterator yields;
        /// the list is static, so cards persist from one test to the next.
        /// </summary>
        private static DeckLinkCard InstallCard(string card)
        {
            CDeckLinkIterator.Cards.Clear();
            CDeckLinkIterator.Cards.Add(new DeckLinkCard(card));
            return CDeckLinkIterator.Cards[0];
        }

        [Fact]
        public void IsDeckLinkInstalledOnlyWithACard()
        {
            CDeckLinkIterator.Cards.Clear();
            var control = new DeckLinkControl();
            Assert.False(control.IsDeckLinkInstalled());
            // With no card, initializing must not throw.
            control.InitializeDeckLink();

            InstallCard("Duo|SDI|1");
            Assert.True(new DeckLinkControl().IsDeckLinkInstalled());
        }

        [Theory]
        [InlineData("Duo|SDI|1", true)]
        [InlineData("Duo|SDI|0", false)]
        public void SupportsFormatDetectionFollowsTheCard(string card, bool expected)
        {
            InstallCard(card);
            var control = new DeckLinkControl();

            control.InitializeDeckLink();

            Assert.Equal(expected, control.SupportsFormatDetection);
        }

        /// <summary>
        /// Connector bits are SDI 1, HDMI 2 and Component 4, so Duo's mask is 7 with the SDI bit
        /// set and Intensity's is 6 without it.
        /// </summary>
        [Theory]
        [InlineData("Duo|HDMI,SDI,Component|0", true)]
        [InlineData("Intensity|HDMI,Component|0", false)]
        public void SupportsSdiWhenTheSdiBitIsSet(string card, bool expected)
        {
            InstallCard(card);
            var control = new DeckLinkControl();
            control.InitializeDeckLink();

            Assert.Equal(expected, control.SupportsSdi());
        }

        [Fact]
        public void SetInputSelectsTheConnector()
        {
            var card = InstallCard("All|HDMI,SDI,SVideo,Component,Composite|0");
            var control = new DeckLinkControl();

            // Before InitializeDeckLink the selection must stay as the card was built: HDMI, its
            // first connector, not the Composite that input 0 means afterwards.
            control.SetInput(0);
            Assert.Equal(_BMDVideoConnection.bmdVideoConnectionHDMI, card.SelectedConnection);

            control.InitializeDeckLink();
            var expected = new[]
            {
                _BMDVideoConnection.bmdVideoConnectionComposite,
                _BMDVideoConnection.bmdVideoConnectionComponent,
                _BMDVideoConnection.bmdVideoConnectionSVideo,
                _BMDVideoConnection.bmdVideoConnectionSDI,
                _BMDVideoConnection.bmdVideoConnectionHDMI
            };
            for (var input = 0; input < expected.Length; input++)
            {
                control.SetInput(input);
                Assert.Equal(expected[input], card.SelectedConnection);
            }

            // Input 5 is past the table, and HDMI is what input 4 left, so the call either maps to
            // HDMI or changes nothing.
            control.SetInput(5);
            Assert.Equal(_BMDVideoConnection.bmdVideoConnectionHDMI, card.SelectedConnection);
        }

        [Fact]
        public void ProcAmpAnswersMinusOneBeforeTheGraphIsBuilt()
        {
            var control = new DeckLinkControl();
            var procAmp = new VMR9ProcAmpControl();
            var range = new VMR9ProcAmpControlRange();

            Assert.Equal(-1, control.GetProcAmpControl(ref procAmp));
            Assert.Equal(-1, control.SetProcAmpControl(ref procAmp));
            Assert.Equal(-1, control.GetProcAmpControlRange(ref range));
            // StopVideo with nothing started must not throw.
            control.StopVideo();
        }

        [Fact]
        public void StartVideoFailsWithoutTheCaptureFilter()
        {
            InstallCard("Duo|SDI|1");
            var control = new DeckLinkControl();
            control.InitializeDeckLink();
            control.SetVideoWindow(IntPtr.Zero, null, 1920, 1080);
            var output = new StringWriter();
            var console = Console.Out;
            // Console output is captured to read the control's message, and finally restores it
            // for later tests.
            Console.SetOut(output);

            try
            {
                Assert.Throws<COMException>(() => control.StartVideo(true));
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.EndsWith("Can't add Decklink Video Capture to graph" + Environment.NewLine, output.ToString());
        }
    }
}
