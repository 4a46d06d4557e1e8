using System;
using DirectShowLib;

namespace Welvanix.DisplayLink.Interfaces.DataRouter
{
    /// <summary>
    /// The picture box of the host program that the second VMR-9 draws into and that receives the
    /// graph's events.
    /// </summary>
    public interface IActiveDisplayPictureBox
    {
        IntPtr GetHandle();

        void SetMediaEvt(IMediaEventEx mediaEvt);
    }
}
