/*
 * Declares what a DeckLink video control offers: finding and initializing the card, choosing its
 * input connector, reporting SDI and format-detection support, and running video into a window
 * with VMR-9 deinterlacing and ProcAmp colour settings that return int codes.
 */
using System;
using DirectShowLib;
using Welvanix.DisplayLink.Interfaces.DataRouter;

namespace Welvanix.DisplayLink.Interfaces.Decklink
{
    public interface IDeckLinkVideo
    {
        bool SupportsFormatDetection { get; }

        int GetProcAmpControl(ref VMR9ProcAmpControl procAmpControl);

        int GetProcAmpControlRange(ref VMR9ProcAmpControlRange range);

        bool SupportsSdi();

        void InitializeDeckLink();

        bool IsDeckLinkInstalled();

        void SetDeinterlaceMode();

        void SetInput(int inputType);

        int SetProcAmpControl(ref VMR9ProcAmpControl procAmpControl);

        void SetVideoWindow(IntPtr videoWindowHandle, IActiveDisplayPictureBox activeDisplayPictureBox, int width, int height);

        void StartVideo(bool withPreview);

        void StopVideo();
    }
}
