// Stand-in for DirectShow (Windows' renderer and filters) and its DirectShowLib interop library,
// which no registry serves. It holds only what the module uses. This machine has no DirectShow:
// no capture device is listed, the filter graph refuses a null filter with E_POINTER and answers
// S_OK to the rest, and no filter of the graph past that point exists here.
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace DirectShowLib
{
    public enum VMR9Mode
    {
        Windowless
    }

    public enum VMR9AspectRatioMode
    {
        None
    }

    [Flags]
    public enum VMR9MixerPrefs
    {
        NonSquareMixing = 0x1,
        GaussianQuadFiltering = 0x10,
        FilteringMask = 0xF0,
        RenderTargetYUV = 0x100,
        RenderTargetMask = 0xF00
    }

    [Flags]
    public enum AMInterlace
    {
        IsInterlaced = 0x1,
        OneFieldPerSample = 0x2,
        Field1First = 0x4,
        DisplayModeBobOnly = 0x8
    }

    public enum VMR9SampleFormat
    {
        ProgressiveFrame,
        FieldInterleavedEvenFirst,
        FieldInterleavedOddFirst,
        FieldSingleEven,
        FieldSingleOdd
    }

    public enum VMR9DeinterlaceTech
    {
        Unknown,
        BOBLineReplicate,
        BOBVerticalStretch,
        MedianFiltering,
        EdgeFiltering,
        FieldAdaptive,
        PixelAdaptive,
        MotionVectorSteered
    }

    /// <summary>
    /// Empty here, unlike DirectShowLib's, which carries size, flags, brightness, contrast, hue and
    /// saturation.
    /// </summary>
    public struct VMR9ProcAmpControl
    {
    }

    public struct VMR9ProcAmpControlRange
    {
    }

    public struct VMR9Frequency
    {
        public int dwNumerator;
        public int dwDenominator;
    }

    public struct VMR9VideoDesc
    {
        public int dwSize;
        public int dwSampleWidth;
        public int dwSampleHeight;
        public VMR9SampleFormat SampleFormat;
        public int dwFourCC;
        public VMR9Frequency InputSampleFreq;
        public VMR9Frequency OutputFrameFreq;
    }

    public struct VMR9DeinterlaceCaps
    {
        public int dwSize;
        public VMR9DeinterlaceTech DeinterlaceTechnology;
    }

    public struct BitmapInfoHeader
    {
        public int Width;
        public int Height;
        public int Compression;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class VideoInfoHeader2
    {
        public long AvgTimePerFrame;
        public AMInterlace InterlaceFlags;
        public BitmapInfoHeader BmiHeader;
    }

    public static class FormatType
    {
        public static readonly Guid VideoInfo2 = new Guid("F72A76A0-EB0A-11D0-ACE4-0000C0CC16BA");
    }

    public class AMMediaType
    {
        public Guid formatType;
        public IntPtr formatPtr;
    }

    public struct PinInfo
    {
        public string name;
    }

    public class DsRect
    {
        public int left, top, right, bottom;

        public DsRect(int left, int top, int right, int bottom)
        {
            this.left = left;
            this.top = top;
            this.right = right;
            this.bottom = bottom;
        }
    }

    public interface IPin
    {
        int ConnectionMediaType(AMMediaType mediaType);

        int QueryPinInfo(out PinInfo pinInfo);
    }

    public interface IEnumPins
    {
        int Next(int cPins, IPin[] ppPins, out int pcFetched);
    }

    public interface IBaseFilter
    {
        int FindPin(string id, out IPin ppPin);

        int EnumPins(out IEnumPins ppEnum);
    }

    public interface IGraphBuilder
    {
        int AddFilter(IBaseFilter pFilter, string pName);

        int ConnectDirect(IPin ppinOut, IPin ppinIn, AMMediaType pmt);
    }

    public interface IFilterGraph2 : IGraphBuilder
    {
    }

    public interface IMediaControl
    {
        int Run();

        int StopWhenReady();
    }

    public interface IMediaEventEx
    {
        int SetNotifyWindow(IntPtr hwnd, int lMsg, IntPtr lInstanceData);
    }

    public interface ICaptureGraphBuilder2
    {
        int SetFiltergraph(IGraphBuilder pfg);
    }

    public interface IVMRFilterConfig9
    {
        int SetRenderingMode(VMR9Mode mode);

        int SetNumberOfStreams(int dwMaxStreams);
    }

    public interface IVMRMixerControl9
    {
        int GetProcAmpControl(int dwStreamID, ref VMR9ProcAmpControl lpClrControl);

        int SetProcAmpControl(int dwStreamID, ref VMR9ProcAmpControl lpClrControl);

        int GetProcAmpControlRange(int dwStreamID, ref VMR9ProcAmpControlRange lpClrControl);

        int GetMixingPrefs(out VMR9MixerPrefs pdwMixerPrefs);

        int SetMixingPrefs(VMR9MixerPrefs dwMixerPrefs);
    }

    public interface IVMRWindowlessControl9
    {
        int SetVideoClippingWindow(IntPtr hwnd);

        int SetVideoPosition(DsRect lpSRCRect, DsRect lpDSTRect);

        int SetAspectRatioMode(VMR9AspectRatioMode AspectRatioMode);
    }

    public interface IVMRDeinterlaceControl9
    {
        int GetNumberOfDeinterlaceModes(ref VMR9VideoDesc lpVideoDescription, ref int lpdwNumDeinterlaceModes, Guid[] lpDeinterlaceModes);

        int GetDeinterlaceModeCaps(Guid lpDeinterlaceMode, ref VMR9VideoDesc lpVideoDescription, ref VMR9DeinterlaceCaps lpDeinterlaceCaps);

        int SetDeinterlaceMode(int dwStreamID, Guid lpDeinterlaceMode);
    }

    public class FilterGraph : IFilterGraph2, IMediaControl, IMediaEventEx
    {
        /// <summary>
        /// Checks only for null and keeps nothing, where DirectShow adds the filter to the graph.
        /// </summary>
        public int AddFilter(IBaseFilter pFilter, string pName) => pFilter == null ? DsError.E_POINTER : 0;

        /// <summary>
        /// Returns S_OK without connecting anything, where DirectShow links the pins or returns a
        /// failure HRESULT.
        /// </summary>
        public int ConnectDirect(IPin ppinOut, IPin ppinIn, AMMediaType pmt) => 0;

        public int Run() => 0;

        public int StopWhenReady() => 0;

        public int SetNotifyWindow(IntPtr hwnd, int lMsg, IntPtr lInstanceData) => 0;
    }

    public class CaptureGraphBuilder2 : ICaptureGraphBuilder2
    {
        public int SetFiltergraph(IGraphBuilder pfg) => 0;
    }

    public class InfTee
    {
    }

    public class DsDevice
    {
        public string Name { get; }

        public IMoniker Mon { get; }

        public static DsDevice[] GetDevicesOfCat(Guid filterCategory) => Array.Empty<DsDevice>();
    }

    /// <summary>
    /// Registers a graph in the running object table, which this machine does not have.
    /// </summary>
    public class DsROTEntry : IDisposable
    {
        public DsROTEntry(IFilterGraph2 graph)
        {
        }

        public void Dispose()
        {
        }
    }

    public static class DsError
    {
        public const int E_POINTER = unchecked((int)0x80004003);

        /// <summary>
        /// Throws with no message text, where DirectShowLib puts the HRESULT's error text into the
        /// exception.
        /// </summary>
        public static void ThrowExceptionForHR(int hr)
        {
            if (hr < 0)
            {
                throw new COMException(null, hr);
            }
        }
    }

    public static class DsUtils
    {
        /// <summary>
        /// Frees nothing, where DirectShowLib frees the format block and releases the media type's
        /// object.
        /// </summary>
        public static void FreeAMMediaType(AMMediaType mt)
        {
        }

        public static void FreePinInfo(PinInfo pinInfo)
        {
        }
    }
}
