/*
 * Exercises a DeckLink card from the console through two separate objects. DeckLinkControl checks
 * that a card exists, initializes it, prints its SDI support and selects the input numbered by the
 * first argument. DeckLinkDevice, built over the first card a fresh iterator yields, prints the
 * card's name and display modes, then captures in the first mode and prints signal and format
 * changes until Enter. The DirectShow video path then runs into no window at 1920 by 1080 until a
 * second Enter.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using DeckLinkApi_Interop;
using DirectShowLib;
using Welvanix.DisplayLink.Interfaces.DataRouter;
using Welvanix.DisplayLink.Interfaces.Decklink;

namespace Welvanix.DisplayLink.Video.Decklink
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            IDeckLinkVideo video = new DeckLinkControl();

            if (!video.IsDeckLinkInstalled())
            {
                Console.WriteLine("No DeckLink device is installed.");
                return;
            }

            video.InitializeDeckLink();
            Console.WriteLine($"Supports SDI: {video.SupportsSdi()}");

            if (args.Length > 0)
            {
                video.SetInput(int.Parse(args[0]));
            }

            new CDeckLinkIterator().Next(out var deckLink);
            var device = new DeckLinkDevice(deckLink);
            Console.WriteLine($"Device: {device.deviceName}");

            foreach (var displayMode in device)
            {
                Console.WriteLine($"Display mode: {GetName(displayMode)}");
            }

            device.InputSignalChanged += inputSignal => Console.WriteLine($"Input signal changed: {inputSignal}");
            device.InputFormatChanged += newDisplayMode => Console.WriteLine($"Input format changed: {GetName(newDisplayMode)}");
            // No preview callback is given; true turns on format detection where the card has it,
            // so input may restart in a detected mode.
            device.StartCapture(device.First(), null, true);
            Console.ReadLine();
            device.StopCapture();

            // A COMException here, such as StartVideo failing to add the capture filter, is
            // printed instead of ending the program.
            try
            {
                video.SetVideoWindow(IntPtr.Zero, new ConsolePictureBox(), 1920, 1080);
                video.StartVideo(true);
                video.SetDeinterlaceMode();
                Console.ReadLine();
                video.StopVideo();
            }
            catch (COMException e)
            {
                Console.WriteLine(e.Message);
            }
        }

        private static string GetName(IDeckLinkDisplayMode displayMode)
        {
            displayMode.GetName(out var name);
            return name;
        }

        /// <summary>
        /// A console has no window, so there is no handle to draw into or to post graph events to.
        /// </summary>
        private class ConsolePictureBox : IActiveDisplayPictureBox
        {
            public IntPtr GetHandle() => IntPtr.Zero;

            public void SetMediaEvt(IMediaEventEx mediaEvt)
            {
            }
        }
    }
}
