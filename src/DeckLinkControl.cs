/*
 * Drives a DeckLink capture card through DirectShow. The first card is opened through the DeckLink
 * iterator and its input connector is selected. A filter graph is then built in which the capture
 * filter feeds an Infinite Pin Tee, and the tee splits the stream to two ffdshow decoders, each
 * feeding its own windowless VMR-9 renderer: one draws into the stored video window and the other
 * into the active display picture box. SetVideoWindow has to run before StartVideo because
 * BuildGraph reads the stored handle, size and picture box, and InitializeDeckLink has to run
 * before SetInput and the attribute queries that use the cached card. StartVideo builds the graph
 * only while none exists and then runs it, while StopVideo stops it and releases the graph and
 * filter objects, so a later StartVideo builds a new graph; proc-amp and deinterlace calls act on
 * the first renderer only.
 */
using DeckLinkApi_Interop;
using DirectShowLib;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using Welvanix.DisplayLink.Interfaces.Decklink;
using Welvanix.DisplayLink.Interfaces.DataRouter;

namespace Welvanix.DisplayLink.Video.Decklink
{
    internal class DeckLinkControl : IDeckLinkVideo
    {
        private static readonly Guid ClsidFfdshowrawvideofilter = new Guid(
			"{0B390488-D80F-4A68-8408-48DC199F0E97}");

        /// <summary>
        /// Passed as the device category to CreateFilterByName when the DeckLink capture filter is
        /// looked up by name.
        /// </summary>
        private static readonly Guid ClsidVideoCaptureSources = new Guid(
		    "{860BB310-5D01-11D0-BD3B-00A0C911CE86}");

        /// <summary>
        /// Both renderers are created from this CLSID, so the graph holds two independent VMR-9
        /// instances.
        /// </summary>
        private static readonly Guid ClsidVideoMixingRenderer9 = new Guid(
		    "{51B4ABF3-748F-4E3B-A276-C828330E926A}");

        /// <summary>
        /// Instantiated once per branch of the tee, giving each renderer its own decoder.
        /// </summary>
        private static readonly Guid ClsidFfdshowVideoDecoder = new Guid(
			"{04FE9017-F873-410E-871E-AB91661A4EF7}");

        /// <summary>
        /// Supplies the bind context that CreateFilterByName needs to bind a device moniker to a
        /// filter object.
        /// </summary>
        [DllImport("ole32.dll")]
        private static extern int CreateBindCtx(int reserved, out IBindCtx ppbc);

        private IBaseFilter _aviDec;

        private IBaseFilter _aviDec2;

        /// <summary>
        /// Created in BuildGraph and only attached to the graph with SetFiltergraph; StopVideo
        /// releases it.
        /// </summary>
        private ICaptureGraphBuilder2 _captureGraphBuilder;

        private IBaseFilter _colorSpaceConverter;

        private IBaseFilter _colorSpaceConverter2;

        private IVMRFilterConfig9 _config;

        private IVMRFilterConfig9 _config2;

        /// <summary>
        /// First card returned by the iterator, set by InitializeDeckLink and null when no card was
        /// found; the attribute queries cast it to IDeckLinkProfileAttributes.
        /// </summary>
        private IDeckLink _deckLink;

        private IBaseFilter _deckLinkCapture;

        /// <summary>
        /// The same COM object as _deckLink, seen through its configuration interface; while it is
        /// null SetInput does nothing.
        /// </summary>
        private IDeckLinkConfiguration _decklinkConfig;

        private IBaseFilter _ffdShow;

        private IBaseFilter _ffdShow2;

        /// <summary>
        /// A non-null value marks a built graph, so StartVideo builds only when this is null and
        /// StopVideo sets it back to null.
        /// </summary>
        private IFilterGraph2 _filterGraph;

        /// <summary>
        /// Splits the capture output into Output1 and Output2, one for each decoder and renderer
        /// branch.
        /// </summary>
        private IBaseFilter _infTee;

        /// <summary>
        /// Gets the media event interface during the build and supplies the clipping window handle
        /// for the second renderer.
        /// </summary>
        private IActiveDisplayPictureBox _activeDisplayPictureBox;

        private IMediaControl _mediaCtrl;

        private IMediaEventEx _mediaEvt;

        /// <summary>
        /// Mixer control of the first renderer only; while it is null the proc-amp methods return
        /// -1.
        /// </summary>
        private IVMRMixerControl9 _mix;

        /// <summary>
        /// Set by SetVideoWindow and used as the destination rectangle height for both renderers
        /// during BuildGraph.
        /// </summary>
        private int _outputHeight;

        private int _outputWidth;

        /// <summary>
        /// Registers the graph in the Running Object Table so graph inspection tools can see it; it
        /// is only created when a debugger is attached.
        /// </summary>
        private DsROTEntry _rotEntry;

        /// <summary>
        /// GUID strings of the deinterlace modes that SetDeinterlaceMode found; an empty string
        /// means that mode was not offered or has been ruled out.
        /// </summary>
        private string medianFiltering = "";

        private string pixelAdaptive = "";

        private string verticalStretch = "";

        /// <summary>
        /// Clipping window of the first renderer, stored by SetVideoWindow.
        /// </summary>
        private IntPtr _videoWindowHandle;

        private IBaseFilter _vmr;

        private IBaseFilter _vmr2;

        /// <summary>
        /// Windowless control of the first renderer, used for its clipping window, position and
        /// aspect mode.
        /// </summary>
        private IVMRWindowlessControl9 _wc;

        private IVMRWindowlessControl9 _wc2;

        /// <summary>
        /// Queries the cached card directly, so InitializeDeckLink must have found a card before
        /// this is read.
        /// </summary>
        public bool SupportsFormatDetection
        {
            get
            {
                ((IDeckLinkProfileAttributes)_deckLink).GetFlag(_BMDDeckLinkAttributeID.BMDDeckLinkSupportsInputFormatDetection, out var pbool);

                // GetFlag reports the boolean through an integer, and any nonzero value counts as
                // true.
                return pbool != 0;
            }
        }

        public int GetProcAmpControl(ref VMR9ProcAmpControl procAmpControl)
        {
            // Acts on stream 0 of the first renderer; -1 is returned when no graph has been built,
            // instead of a renderer HRESULT.
            return _mix?.GetProcAmpControl(0, ref procAmpControl) ?? -1;
        }

        public int GetProcAmpControlRange(ref VMR9ProcAmpControlRange range)
        {
            // Same stream and null behaviour as GetProcAmpControl, but reads the allowed range of
            // the control.
            return _mix?.GetProcAmpControlRange(0, ref range) ?? -1;
        }

        /// <summary>
        /// The input connections attribute is a bitmask of every connector the card has. For a mask
        /// holding both the SDI and HDMI bits, the AND keeps just the SDI bit, which equals the SDI
        /// value, so the result is true.
        /// </summary>
        public bool SupportsSdi()
        {
            var profileAttributes = (IDeckLinkProfileAttributes)_deckLink;

            profileAttributes.GetInt(
                _BMDDeckLinkAttributeID.BMDDeckLinkVideoInputConnections,
                out var iport);

            return (iport & (long)_BMDVideoConnection.bmdVideoConnectionSDI) == (long)_BMDVideoConnection.bmdVideoConnectionSDI;
        }

        /// <summary>
        /// Takes only the first device from the iterator. When no card exists, Next leaves
        /// _deckLink null and neither configuration nor logging happens.
        /// </summary>
        public void InitializeDeckLink()
        {
            var decklinkIterator = (IDeckLinkIterator)new CDeckLinkIterator();

            decklinkIterator.Next(out _deckLink);

            if (_deckLink != null)
            {
                _decklinkConfig = (IDeckLinkConfiguration)_deckLink;
                // Reading SupportsFormatDetection here performs a live attribute query on the card
                // just obtained.
                Console.WriteLine($"{nameof(DeckLinkControl)}: Support Input Format Detection: {SupportsFormatDetection}");
            }
        }

        /// <summary>
        /// Uses its own iterator and stores nothing, so InitializeDeckLink is still needed before
        /// the card can be used.
        /// </summary>
        public bool IsDeckLinkInstalled()
        {
            var decklinkIterator = (IDeckLinkIterator)new CDeckLinkIterator();

            if ( decklinkIterator == null )
            { 
                return false;
            }

            decklinkIterator.Next(out var deckLink);

            if (deckLink == null)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Reads the negotiated format on the first renderer's input pin, so it only yields useful
        /// results after BuildGraph has connected that pin. When hardware modes are offered it
        /// tries them in the order pixel adaptive, median filtering, then vertical stretch, and
        /// each success clears the lower choices so they are not applied over it.
        /// </summary>
        public void SetDeinterlaceMode()
        {
            Console.WriteLine("VMR9: SetDeinterlaceMode()");

            var deinterlaceControl = (IVMRDeinterlaceControl9)_vmr;
            IPin inPin = null;
            // "VMR Input0" is the pin the first decoder was connected to in BuildGraph.
            var hr = _vmr.FindPin(
                "VMR Input0",
                out inPin);

            if (hr != 0)
            {
                Console.WriteLine("VMR9: failed finding InPin {0:X}", hr);
            }

            var mediaType = new AMMediaType();
            // Copies the connection type into mediaType, whose format block is freed at the end
            // with FreeAMMediaType.
            inPin.ConnectionMediaType(mediaType);

            // Only a VideoInfo2 format carries interlace flags; any other format type skips
            // straight to cleanup.
            if (mediaType.formatType == FormatType.VideoInfo2)
            {
                Console.WriteLine("VMR9: SetDeinterlaceMode - FormatType = VideoInfo2");

                var dwUserSize = 0;
                var info = new VideoInfoHeader2();
                // Copies the format block into a managed VideoInfoHeader2 so the interlace flags
                // and frame timing can be read.
                Marshal.PtrToStructure(mediaType.formatPtr, info);

                var desc = new VMR9VideoDesc();

                // Is interlaced
                if ((info.InterlaceFlags & AMInterlace.IsInterlaced) != 0)
                {
                    Console.WriteLine("VMR9: SetDeinterlaceMode - Interlaced frame detected");

                    // The renderer checks dwSize against the structure size, so it has to be
                    // filled before the description is passed on.
                    desc.dwSize = Marshal.SizeOf(desc);
                    desc.dwSampleWidth = info.BmiHeader.Width;
                    desc.dwSampleHeight = info.BmiHeader.Height;

                    if ((info.InterlaceFlags & AMInterlace.IsInterlaced) != 0)
                    {
                        if ((info.InterlaceFlags & AMInterlace.DisplayModeBobOnly) == 0)
                        {
                            desc.SampleFormat = VMR9SampleFormat.ProgressiveFrame;
                        }

                        if ((info.InterlaceFlags & AMInterlace.OneFieldPerSample) != 0)
                        {
                            // Treat samples alternatively as being the TOP and BOTTOM fields of a frame:
                            // the least significant bit in the time stamp indicates whether this is the
                            // TOP or BOTTOM field.
                            if ((info.InterlaceFlags & AMInterlace.Field1First) != 0)
                            {
                                desc.SampleFormat = VMR9SampleFormat.FieldSingleEven;
                            }
                            else
                            {
                                desc.SampleFormat = VMR9SampleFormat.FieldSingleOdd;
                            }
                        }
                        else if ((info.InterlaceFlags & AMInterlace.Field1First) != 0)
                        {
                            desc.SampleFormat = VMR9SampleFormat.FieldInterleavedEvenFirst;
                        }
                        else
                        {
                            desc.SampleFormat = VMR9SampleFormat.FieldInterleavedOddFirst;
                        }
                    }

                    // AvgTimePerFrame is in 100 ns units, so the numerator is 10,000,000. For
                    // example, a 25 fps source has AvgTimePerFrame 400000, so the input frequency
                    // is 10000000 / 400000 (25 Hz) and the output frequency twice that (50 Hz).
                    desc.InputSampleFreq.dwNumerator = 10000000;
                    desc.InputSampleFreq.dwDenominator = (int)info.AvgTimePerFrame;
                    desc.OutputFrameFreq.dwNumerator = 20000000;
                    desc.OutputFrameFreq.dwDenominator = (int)info.AvgTimePerFrame;
                    // Passes the source FourCC so the renderer can match modes to the actual pixel
                    // format.
                    desc.dwFourCC = info.BmiHeader.Compression;

                    // The first call passes a null buffer and only returns the number of available
                    // modes in dwUserSize.
                    hr = deinterlaceControl.GetNumberOfDeinterlaceModes(
                        ref desc,
                        ref dwUserSize,
                        null);

                    if (hr == 0 && dwUserSize != 0)
                    {
                        // The second call fills a buffer sized to that count with the GUID of each
                        // mode.
                        var pBuf = new Guid[dwUserSize];
                        hr = deinterlaceControl.GetNumberOfDeinterlaceModes(
                            ref desc,
                            ref dwUserSize,
                            pBuf);

                        for (var i = 0; i < dwUserSize; i++)
                        {
                            var caps = new VMR9DeinterlaceCaps();

                            // Each caps structure needs its size set before the query, as with
                            // desc.
                            caps.dwSize = Marshal.SizeOf(typeof(VMR9DeinterlaceCaps));
                            hr = deinterlaceControl.GetDeinterlaceModeCaps(
                                pBuf[i],
                                ref desc,
                                ref caps);

                            if (hr == 0)
                            {
                                Console.WriteLine("VMR9: AvailableDeinterlaceMode - {0}: {1}", i, pBuf[i]);
                                // Only three technologies are recorded for later use; the rest are
                                // just logged.
                                switch (caps.DeinterlaceTechnology)
                                {
                                    case VMR9DeinterlaceTech.Unknown:
                                        Console.WriteLine("VMR9: Unknown H/W de-interlace mode");
                                        break;
                                    case VMR9DeinterlaceTech.BOBLineReplicate:
                                        Console.WriteLine("VMR9: BOB Line Replicate capable");
                                        break;
                                    case VMR9DeinterlaceTech.BOBVerticalStretch:
                                        Console.WriteLine("VMR9: BOB Vertical Stretch capable");
                                        verticalStretch = pBuf[i].ToString();
                                        break;
                                    case VMR9DeinterlaceTech.MedianFiltering:
                                        Console.WriteLine("VMR9: Median Filtering capable");
                                        medianFiltering = pBuf[i].ToString();
                                        break;
                                    case VMR9DeinterlaceTech.EdgeFiltering:
                                        Console.WriteLine("VMR9: Edge Filtering capable");
                                        break;
                                    case VMR9DeinterlaceTech.FieldAdaptive:
                                        Console.WriteLine("VMR9: Field Adaptive capable");
                                        break;
                                    case VMR9DeinterlaceTech.PixelAdaptive:
                                        Console.WriteLine("VMR9: Pixel Adaptive capable");
                                        pixelAdaptive = pBuf[i].ToString();
                                        break;
                                    case VMR9DeinterlaceTech.MotionVectorSteered:
                                        Console.WriteLine("VMR9: Motion Vector Steered capable");
                                        break;
                                }
                            }
                        }

                        // Pixel adaptive is tried first. If it fails, the median and vertical
                        // stretch GUIDs are kept so the next blocks can try them.
                        if (pixelAdaptive != "")
                        {
                            var deinterlaceMode = new Guid(pixelAdaptive);
                            Console.WriteLine("VMR9: trying pixel adaptive");
                            hr = deinterlaceControl.SetDeinterlaceMode(
                                0,
                                deinterlaceMode);

                            if (hr != 0)
                            {
                                Console.WriteLine("VMR9: pixel adaptive failed!");
                            }
                            else
                            {
                                Console.WriteLine("VMR9: setting pixel adaptive succeeded");
                                medianFiltering = "";
                                verticalStretch = "";
                            }
                        }

                        // Reached with a GUID only when pixel adaptive was not offered or failed
                        // to apply.
                        if (medianFiltering != "")
                        {
                            var deinterlaceMode = new Guid(medianFiltering);
                            Console.WriteLine("VMR9: trying median filtering");
                            hr = deinterlaceControl.SetDeinterlaceMode(
                                0,
                                deinterlaceMode);

                            if (hr != 0)
                            {
                                Console.WriteLine("VMR9: median filtering failed!");
                            }
                            else
                            {
                                Console.WriteLine("VMR9: setting median filtering succeeded");
                                verticalStretch = "";
                            }
                        }

                        // Last hardware choice; if it fails the renderer keeps its own default
                        // handling, as the log message says.
                        if (verticalStretch != "")
                        {
                            var deinterlaceMode = new Guid(verticalStretch);
                            Console.WriteLine("VMR9: trying vertical stretch");
                            hr = deinterlaceControl.SetDeinterlaceMode(
                                0,
                                deinterlaceMode);

                            if (hr != 0)
                            {
                                Console.WriteLine("VMR9: Cannot set H/W de-interlace mode - using VMR9 fallback");
                            }
                            else
                            {
                                Console.WriteLine("VMR9: setting vertical stretch succeeded");
                            }
                        }
                    }
                    else
                    {
                        Console.WriteLine("VMR9: No H/W de-interlaced modes supported, using fallback preference");
                    }
                }
                else
                {
                    Console.WriteLine("VMR9: progressive mode detected - no need to de-interlace");
                }
            }
            else
            {
                Console.WriteLine("VMR9: no need to de-interlace this video source");
            }

            // Releases the format block and pin reference obtained above; both are needed on every
            // path.
            DsUtils.FreeAMMediaType(mediaType);
            Marshal.ReleaseComObject(inPin);
        }

        /// <summary>
        /// Maps 0 to composite, 1 to component, 2 to S-Video, 3 to SDI and 4 to HDMI. Any other
        /// value, or a card that was never initialised, leaves the input unchanged, and the result
        /// of SetInt is not checked.
        /// </summary>
        public void SetInput(int inputType)
        {
            if (_decklinkConfig != null)
            {
                switch (inputType)
                {
                    default:
                        break;
                    case 0:
                        _decklinkConfig.SetInt(
                            _BMDDeckLinkConfigurationID.bmdDeckLinkConfigVideoInputConnection,
                            (long)_BMDVideoConnection.bmdVideoConnectionComposite);

                        break;
                    case 1:
                        _decklinkConfig.SetInt(
                            _BMDDeckLinkConfigurationID.bmdDeckLinkConfigVideoInputConnection,
                            (long)_BMDVideoConnection.bmdVideoConnectionComponent);

                        break;
                    case 2:
                        _decklinkConfig.SetInt(
                            _BMDDeckLinkConfigurationID.bmdDeckLinkConfigVideoInputConnection,
                            (long)_BMDVideoConnection.bmdVideoConnectionSVideo);

                        break;
                    case 3:
                        _decklinkConfig.SetInt(
                            _BMDDeckLinkConfigurationID.bmdDeckLinkConfigVideoInputConnection,
                            (long)_BMDVideoConnection.bmdVideoConnectionSDI);

                        break;
                    case 4:
                        _decklinkConfig.SetInt(
                            _BMDDeckLinkConfigurationID.bmdDeckLinkConfigVideoInputConnection,
                            (long)_BMDVideoConnection.bmdVideoConnectionHDMI);

                        break;
                }
            }
        }

        public int SetProcAmpControl(ref VMR9ProcAmpControl procAmpControl)
        {
            // Writes to stream 0 of the first renderer; -1 when no graph exists.
            return _mix?.SetProcAmpControl(0, ref procAmpControl) ?? -1;
        }

        /// <summary>
        /// Only stores the values. BuildGraph reads them when the graph is created, so changes made
        /// after that do not move or resize the renderers.
        /// </summary>
        public void SetVideoWindow(IntPtr videoWindowHandle, IActiveDisplayPictureBox activeDisplayPictureBox, int width, int height)
        {
            _outputWidth = width;
            _outputHeight = height;
            _videoWindowHandle = videoWindowHandle;
            _activeDisplayPictureBox = activeDisplayPictureBox;
        }

        /// <summary>
        /// Builds the graph only once per StartVideo and StopVideo cycle. A second call while a
        /// graph exists just runs it again.
        /// </summary>
        public void StartVideo(bool withPreview)
        {
            if (_filterGraph == null)
            {
                // Get the Capture Graph Builder
                _filterGraph = new FilterGraph() as IFilterGraph2;

                // Get video
                _mediaEvt = (IMediaEventEx)_filterGraph;
                _mediaCtrl = (IMediaControl)_filterGraph;

                if (Debugger.IsAttached)
                {
                    // Disposes any earlier registration first, so only one entry for this control
                    // stays in the table.
                    _rotEntry?.Dispose();

                    _rotEntry = new DsROTEntry(_filterGraph);
                }

                BuildGraph(_filterGraph);
            }

            if (_mediaCtrl != null)
            {
                // A failed Run throws through ThrowExceptionForHR; the method then pauses 100 ms
                // before returning.
                var hr = _mediaCtrl.Run();
                DsError.ThrowExceptionForHR(hr);
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Stops the graph and tears down every object built by StartVideo, clearing each field so
        /// the next StartVideo builds a new graph.
        /// </summary>
        public void StopVideo()
        {
            _mediaCtrl?.StopWhenReady();

            if( _mediaEvt != null )
            {
                // Passing a zero window removes the notification target that BuildGraph set on the
                // picture box.
                _mediaEvt.SetNotifyWindow(IntPtr.Zero, 0xC000, IntPtr.Zero);
                // Clears the event interface held by the picture box before that interface is
                // released below.
                _activeDisplayPictureBox.SetMediaEvt(null);
            }

            _rotEntry?.Dispose();
            _rotEntry = null;

            if (_mediaCtrl != null)
            {
                Marshal.ReleaseComObject(_mediaCtrl);
                _mediaCtrl = null;
            }

            if (_mediaEvt != null)
            {
                Marshal.ReleaseComObject(_mediaEvt);
                _mediaEvt = null;
            }

            if (_filterGraph != null)
            {
                Marshal.ReleaseComObject(_filterGraph);
                _filterGraph = null;
            }

            if (_deckLinkCapture != null)
            {
                Marshal.ReleaseComObject(_deckLinkCapture);
                _deckLinkCapture = null;
            }

            if (_aviDec != null)
            {
                Marshal.ReleaseComObject(_aviDec);
                _aviDec = null;
            }

            // Same release-and-clear pattern as the blocks around it, done through the helper.
            ReleaseComAndNullify(ref _ffdShow);
            ReleaseComAndNullify(ref _ffdShow2);

            if (_infTee != null)
            {
                Marshal.ReleaseComObject(_infTee);
                _infTee = null;
            }

            if (_vmr != null)
            {
                Marshal.ReleaseComObject(_vmr);
                _vmr = null;
            }

            if (_config != null)
            {
                Marshal.ReleaseComObject(_config);
                _config = null;
            }

            if (_mix != null)
            {
                Marshal.ReleaseComObject(_mix);
                _mix = null;
            }

            if (_wc != null)
            {
                Marshal.ReleaseComObject(_wc);
                _wc = null;
            }

            if (_vmr2 != null)
            {
                Marshal.ReleaseComObject(_vmr2);
                _vmr2 = null;
            }

            if (_config2 != null)
            {
                Marshal.ReleaseComObject(_config2);
                _config2 = null;
            }

            if (_wc2 != null)
            {
                Marshal.ReleaseComObject(_wc2);
                _wc2 = null;
            }

            if (_colorSpaceConverter != null)
            {
                Marshal.ReleaseComObject(_colorSpaceConverter);
                _colorSpaceConverter = null;
            }

            if (_colorSpaceConverter2 != null)
            {
                Marshal.ReleaseComObject(_colorSpaceConverter2);
                _colorSpaceConverter2 = null;
            }

            if (_captureGraphBuilder != null)
            {
                Marshal.ReleaseComObject(_captureGraphBuilder);
                _captureGraphBuilder = null;
            }
        }

        /// <summary>
        /// Builds the full graph in a set order. The capture filter is added and joined to the tee,
        /// then both renderers and decoders are added. The first renderer is configured and wired
        /// through Output1, and the second through Output2. Any failed HRESULT logs a message and
        /// throws, leaving the partly built graph in the fields for StopVideo to release.
        /// </summary>
        private void BuildGraph(IGraphBuilder pGraph)
        {
            // The builder is attached to the graph, but every connection below is made directly
            // with ConnectDirect.
            _captureGraphBuilder = (ICaptureGraphBuilder2)new CaptureGraphBuilder2();

            CheckHr(
                _captureGraphBuilder.SetFiltergraph(pGraph),
                "Can't SetFiltergraph");

            // Find the Decklink Video Capture sources
            _deckLinkCapture = CreateFilterByName(
                "Decklink Video Capture",
                ClsidVideoCaptureSources);

            // A filter has to be in the graph before its pins can be connected.
            CheckHr(
                pGraph.AddFilter(
                    _deckLinkCapture,
                    "Decklink Video Capture"),
                "Can't add Decklink Video Capture to graph");

            // Create Infinite Pin Tee
            _infTee = (IBaseFilter)new InfTee();

            CheckHr(
                pGraph.AddFilter(
                    _infTee,
                    "Infinite Pin Tee Filter"),
                "Can't add Infinite Pin Tee Filter to graph");

            // A null media type lets the two pins negotiate the format on their own.
            CheckHr(
                pGraph.ConnectDirect(
                    GetPin(
                        _deckLinkCapture,
                        "Capture"),
                    GetPin(
                        _infTee,
                        "Input"),
                    null),
                "Can't connect Decklink Video Capture and Infinite Pin Tee Filter");

            // Add the Video Mixing Renderer
            _vmr = (IBaseFilter)Activator.CreateInstance(Type.GetTypeFromCLSID(ClsidVideoMixingRenderer9));
            // Both renderers are added under the same display name; the graph accepts this and
            // tells them apart by their filter objects.
            CheckHr(
                pGraph.AddFilter(
                    _vmr,
                    "Video Mixing Renderer 9"),
                "Can't add Video Mixing Renderer 9 to graph");

            // Add ffdshow Video Decoder
            _ffdShow = (IBaseFilter)Activator.CreateInstance(Type.GetTypeFromCLSID(
				ClsidFfdshowVideoDecoder));

            CheckHr(
                pGraph.AddFilter(
                    _ffdShow,
                    "ffdshow Video Decoder"),
                "Can't add ffdshow Video Decoder to graph");

            // Add the VMR-9 filter
            _vmr2 = (IBaseFilter)Activator.CreateInstance(Type.GetTypeFromCLSID(ClsidVideoMixingRenderer9));
            CheckHr(
                pGraph.AddFilter(
                    _vmr2,
                    "Video Mixing Renderer 9"),
                "Can't add Video Mixing Renderer 9 to graph");

            // Add ffdshow Video Decoder
            _ffdShow2 = (IBaseFilter)Activator.CreateInstance(Type.GetTypeFromCLSID(
				ClsidFfdshowVideoDecoder));

            CheckHr(
                pGraph.AddFilter(
                    _ffdShow2,
                    "ffdshow Video Decoder"),
                "Can't add ffdshow Video Decoder to graph");

            // VMR-9 needs its rendering mode and stream count set before its input pin is
            // connected, so this happens ahead of the decoder-to-renderer connection.
            _config = (IVMRFilterConfig9)_vmr;
            DsError.ThrowExceptionForHR(_config.SetRenderingMode(VMR9Mode.Windowless));
            // Setting the stream count puts the renderer in mixing mode, which makes
            // IVMRMixerControl9 available to EnableMixer and _mix.
            DsError.ThrowExceptionForHR(_config.SetNumberOfStreams(1));
            EnableMixer();

            _mix = (IVMRMixerControl9)_vmr;
            _wc = (IVMRWindowlessControl9)_vmr;
            // Gives the picture box the graph's event interface, which StopVideo clears again.
            _activeDisplayPictureBox.SetMediaEvt(_mediaEvt);

            DsError.ThrowExceptionForHR(_wc.SetVideoClippingWindow(_videoWindowHandle));
            // A null source rectangle shows the whole frame, and the destination fills the stored
            // size, e.g. 0,0 to 1280,720 when SetVideoWindow was called with 1280 and 720.
            DsError.ThrowExceptionForHR(
                _wc.SetVideoPosition(
                    null,
                    new DsRect(
                        0,
                        0,
                        _outputWidth,
                        _outputHeight)));

            // With no aspect ratio correction the picture stretches to fill the destination
            // rectangle exactly.
            DsError.ThrowExceptionForHR(_wc.SetAspectRatioMode(VMR9AspectRatioMode.None));

            // The tee offers a new unconnected output pin each time one is connected, so Output1
            // has to be connected before Output2 exists.
            CheckHr(
                pGraph.ConnectDirect(
                    GetPin(
                        _infTee,
                        "Output1"),
                    GetPin(
                        _ffdShow,
                        "In"),
                    null),
                "Can't connect Infinite Pin Tee Filter and ffdshow Video Decoder");

            CheckHr(
                pGraph.ConnectDirect(
                    GetPin(
                        _ffdShow,
                        "Out"),
                    GetPin(
                        _vmr,
                        "VMR Input0"),
                    null),
                "Can't connect ffdshow Video Decoder and Video Mixing Renderer 9");

            // The second renderer gets the same windowless setup but no EnableMixer call, so its
            // mixing preferences stay at their defaults.
            _config2 = (IVMRFilterConfig9)_vmr2;
            DsError.ThrowExceptionForHR(_config2.SetRenderingMode(VMR9Mode.Windowless));

            DsError.ThrowExceptionForHR(_config2.SetNumberOfStreams(1));

            _wc2 = (IVMRWindowlessControl9)_vmr2;
            // The second renderer draws into the picture box window instead of the window passed
            // to SetVideoWindow.
            DsError.ThrowExceptionForHR(_wc2.SetVideoClippingWindow(_activeDisplayPictureBox.GetHandle()));
            DsError.ThrowExceptionForHR(
                _wc2.SetVideoPosition(
                    null,
                    new DsRect(
                        0,
                        0,
                        _outputWidth,
                        _outputHeight)));

            DsError.ThrowExceptionForHR(_wc2.SetAspectRatioMode(VMR9AspectRatioMode.None));

            // Graph events are posted to the picture box only when it already has a window handle.
            if (_mediaEvt != null && _activeDisplayPictureBox.GetHandle() != IntPtr.Zero)
            {
                _mediaEvt.SetNotifyWindow(_activeDisplayPictureBox.GetHandle(), 0xC000, IntPtr.Zero);
            }

            // Connects the tee's second output, created when Output1 was connected, to the second
            // decoder.
            CheckHr(
                pGraph.ConnectDirect(
                    GetPin(
                        _infTee,
                        "Output2"),
                    GetPin(
                        _ffdShow2,
                        "In"),
                    null),
                "Can't connect Infinite Pin Tee Filter and ffdshow Video Decoder");

            CheckHr(
                pGraph.ConnectDirect(
                    GetPin(
                        _ffdShow2,
                        "Out"),
                    GetPin(
                        _vmr2,
                        "VMR Input0"),
                    null),
                "Can't connect ffdshow Video Decoder and Video Mixing Renderer 9");
        }

        /// <summary>
        /// Changes the first renderer's mixing preferences in three steps, each read, changed and
        /// written back. Clearing a mask before setting a value replaces only that field. For the
        /// render target, the mask clears whatever target was chosen and then YUV is set, leaving
        /// the other preference bits as they were.
        /// </summary>
        private void EnableMixer()
        {
            if (_vmr is IVMRMixerControl9 mixer)
            {
                mixer.GetMixingPrefs(out var dwPrefs);

                dwPrefs &= ~VMR9MixerPrefs.RenderTargetMask;
                dwPrefs |= VMR9MixerPrefs.RenderTargetYUV;

                DsError.ThrowExceptionForHR(mixer.SetMixingPrefs(dwPrefs));

                mixer.GetMixingPrefs(out dwPrefs);

                // Adds non-square mixing on top of the YUV target just written.
                dwPrefs |= VMR9MixerPrefs.NonSquareMixing;

                DsError.ThrowExceptionForHR(mixer.SetMixingPrefs(dwPrefs));

                mixer.SetMixingPrefs(dwPrefs);
                mixer.SetMixingPrefs(dwPrefs);

                // Replaces only the filtering field with Gaussian quad filtering, again after
                // reading back the current flags.
                mixer.GetMixingPrefs(out dwPrefs);
                dwPrefs &= ~VMR9MixerPrefs.FilteringMask;
                dwPrefs |= VMR9MixerPrefs.GaussianQuadFiltering;

                DsError.ThrowExceptionForHR(mixer.SetMixingPrefs(dwPrefs));
            }
        }

        /// <summary>
        /// Takes the field by reference so the caller's field itself is set to null after release,
        /// and a null field is ignored.
        /// </summary>
        private void ReleaseComAndNullify(ref IBaseFilter o)
        {
            if (o == null)
            {
                return;
            }

            Marshal.ReleaseComObject(o);
            o = null;
        }

        /// <summary>
        /// Negative HRESULTs are failures, so success codes such as S_FALSE (1) pass. On failure
        /// the message is logged before the exception is thrown.
        /// </summary>
        private static void CheckHr(int hr, string msg)
        {
            if (hr < 0)
            {
                Console.WriteLine(msg);
                DsError.ThrowExceptionForHR(hr);
            }
        }

        /// <summary>
        /// Returns the first device in the category whose friendly name matches exactly, bound to
        /// IBaseFilter through its moniker, or null when no device matches.
        /// </summary>
        private static IBaseFilter CreateFilterByName(string filterName, Guid category)
        {
            foreach (var dev in DsDevice.GetDevicesOfCat(category))
            {
                if (dev.Name == filterName)
                {
                    IBaseFilter baseFilter;
                    IBindCtx bindCtx = null;
                    try
                    {
                        DsError.ThrowExceptionForHR(CreateBindCtx(0, out bindCtx));
                        var guid = typeof(IBaseFilter).GUID;
                        dev.Mon.BindToObject(bindCtx, null, ref guid, out var filterObject);
                        baseFilter = (IBaseFilter)filterObject;
                    }
                    finally
                    {
                        // The bind context is released whether or not binding succeeded; the bound
                        // filter is returned to the caller, who owns it.
                        if (bindCtx != null)
                        {
                            Marshal.ReleaseComObject(bindCtx);
                        }
                    }
                    return baseFilter;
                }
            }

            return null;
        }

        /// <summary>
        /// Pins are matched by exact name. Each pin that does not match is released, and the pin
        /// that does match is returned to the caller, who then owns it.
        /// </summary>
        public static IPin GetPin(IBaseFilter filter, string pinname)
        {
            IEnumPins epins;
            // The enumerator is released on both the found and not-found paths below.
            CheckHr(filter.EnumPins(out epins), "Can't enumerate pins");

            int fetched;
            var pins = new IPin[1];
            // Next returns 0 only when it fetched a pin, so the loop ends when the enumerator runs
            // out.
            while (epins.Next(1, pins, out fetched) == 0)
            {
                PinInfo pinfo;
                pins[0].QueryPinInfo(out pinfo);
                var found = pinfo.name == pinname;
                // PinInfo holds a reference to the owning filter, which FreePinInfo releases
                // before the match is acted on.
                DsUtils.FreePinInfo(pinfo);
                if (found)
                {
                    Marshal.ReleaseComObject(epins);
                    return pins[0];
                }

                Marshal.ReleaseComObject(pins[0]);
            }

            Marshal.ReleaseComObject(epins);

            // CheckHr with -1 logs and throws, so callers get an exception for a missing pin
            // rather than reaching the null return.
            CheckHr(-1, "Pin not found");
            return null;
        }
    }
}
