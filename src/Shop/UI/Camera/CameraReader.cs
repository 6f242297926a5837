/*
 * Opens one camera at a time and turns its frames into barcode text. StartAsync first calls
 * StopAsync, then opens the device for exclusive control, picks a colour stream (or any stream)
 * and starts a BGRA8 frame reader. OnFrame handles one frame at a time: it copies the pixels,
 * sends them to Show through the dispatcher for the preview, and decodes with ZXing at most every
 * 120 ms. Repeated reads of the same text are debounced before Read is raised, also through the
 * dispatcher. StopAsync releases the reader and the device and clears the torch state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Windows.Devices.Enumeration;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;
using Windows.Storage.Streams;
using ZXing;
using ZXing.Common;

namespace TellaLor.Shop.UI.Camera;

/// <summary>
/// Reads barcodes from a live camera.
///
/// Windows.Media.Capture does the camera and hands over frames; ZXing.Net reads
/// them.
/// </summary>
public sealed class CameraReader : IAsyncDisposable
{
    /// <summary>
    /// Captured when the reader is built. Both Show and the Read event are invoked through it.
    /// </summary>
    private readonly Dispatcher _ui;
    private MediaCapture? _capture;
    private MediaFrameReader? _reader;
    private WriteableBitmap? _preview;
    /// <summary>
    /// Set to 1 while a frame is being processed and 0 otherwise. A frame that arrives while it is
    /// 1 is dropped, not queued.
    /// </summary>
    private int _busy;
    /// <summary>
    /// Limits decoding to once per 120 ms. Frames in between still update the preview.
    /// </summary>
    private DateTime _lastDecode = DateTime.MinValue;

    // Debounce: the same code in consecutive frames counted once, and once
    // again only after a pause - so holding the scanner raises one event.
    private string _lastText = "";
    /// <summary>
    /// Moved forward on every repeat read, so a code held in view stays suppressed. For example,
    /// reads at 0 s, 2 s and 4 s raise only one event, because each gap is under 2.5 s.
    /// </summary>
    private DateTime _lastAt = DateTime.MinValue;

    // The linear codes found on boxes and labels, plus QR and Data Matrix.
    private readonly BarcodeReaderGeneric _decoder = new()
    {
        AutoRotate = true,
        Options = new DecodingOptions
        {
            TryHarder = true,
            PossibleFormats = new List<BarcodeFormat>
            {
                BarcodeFormat.CODE_128, BarcodeFormat.CODE_39, BarcodeFormat.EAN_13,
                BarcodeFormat.EAN_8, BarcodeFormat.UPC_A, BarcodeFormat.UPC_E,
                BarcodeFormat.ITF, BarcodeFormat.QR_CODE, BarcodeFormat.DATA_MATRIX,
            },
        },
    };

    public ImageSource? Preview => _preview;
    /// <summary>
    /// When set, every non-digit is stripped from the decoded text, and any result with fewer than
    /// 15 digits is ignored.
    /// </summary>
    public bool DigitsOnly { get; set; }
    public event Action<string>? Read;
    public event Action? PreviewReady;

    public bool TorchAvailable { get; private set; }
    public bool TorchOn { get; private set; }

    public CameraReader()
    {
        _ui = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
    }

    /// <summary>
    /// Any failure yields an empty list. A device with a blank name is called "Camera n", counting
    /// from 1.
    /// </summary>
    public static async Task<List<CameraChoice>> ListAsync()
    {
        try
        {
            var all = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);
            return all.Select((d, i) => new CameraChoice(d.Id, string.IsNullOrWhiteSpace(d.Name) ? $"Camera {i + 1}" : d.Name)).ToList();
        }
        catch { return new List<CameraChoice>(); }
    }

    public async Task StartAsync(string deviceId)
    {
        // Releases any previous device first, so calling this twice never holds two cameras open.
        await StopAsync();
        _capture = new MediaCapture();
        await _capture.InitializeAsync(new MediaCaptureInitializationSettings
        {
            VideoDeviceId = deviceId,
            StreamingCaptureMode = StreamingCaptureMode.Video,
            MemoryPreference = MediaCaptureMemoryPreference.Cpu,
            SharingMode = MediaCaptureSharingMode.ExclusiveControl,
        });

        var torch = _capture.VideoDeviceController.TorchControl;
        TorchAvailable = torch.Supported;
        TorchOn = TorchAvailable && torch.Enabled;

        // Prefers the colour stream, then falls back to the first stream, and throws if there is
        // none.
        var source = _capture.FrameSources.Values
            .FirstOrDefault(s => s.Info.SourceKind == MediaFrameSourceKind.Color)
            ?? _capture.FrameSources.Values.FirstOrDefault()
            ?? throw new InvalidOperationException("The camera offered no video stream.");

        _reader = await _capture.CreateFrameReaderAsync(source, MediaEncodingSubtypes.Bgra8);
        _reader.FrameArrived += OnFrame;
        var status = await _reader.StartAsync();
        // If the reader fails to start, the device is released before throwing.
        if (status != MediaFrameReaderStartStatus.Success)
        {
            await StopAsync();
            throw new InvalidOperationException($"The camera would not start ({status}).");
        }
    }

    public void SetTorch(bool on)
    {
        // Does nothing until a camera has started and reports torch support.
        if (_capture is null || !TorchAvailable) return;
        // If switching the torch throws, it is marked unavailable, so later calls return at once.
        try
        {
            var torch = _capture.VideoDeviceController.TorchControl;
            torch.Enabled = on;
            TorchOn = on;
        }
        catch { TorchAvailable = false; }
    }

    private void OnFrame(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        // Exchange returns the old value, so a result of 1 means another frame is still being
        // handled.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            using var frame = sender.TryAcquireLatestFrame();
            var bitmap = frame?.VideoMediaFrame?.SoftwareBitmap;
            if (bitmap is null) return;

            using var work = bitmap.BitmapPixelFormat == BitmapPixelFormat.Bgra8
                ? bitmap
                : SoftwareBitmap.Convert(bitmap, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);

            int w = work.PixelWidth, h = work.PixelHeight;
            // Four bytes per pixel; a 640×480 frame needs 1,228,800 bytes. A new array per frame
            // means the queued Show call keeps its own copy.
            var pixels = new byte[w * h * 4];
            var buffer = new Windows.Storage.Streams.Buffer((uint)pixels.Length);
            work.CopyToBuffer(buffer);
            using (var reader = DataReader.FromBuffer(buffer)) reader.ReadBytes(pixels);

            // BeginInvoke does not wait, so decoding carries on while the preview is drawn.
            _ui.BeginInvoke(() => Show(pixels, w, h));

            var now = DateTime.UtcNow;
            if ((now - _lastDecode).TotalMilliseconds < 120) return;
            _lastDecode = now;

            // The pixels are described as BGRA32 to match the format requested from the reader.
            var result = _decoder.Decode(new RGBLuminanceSource(pixels, w, h, RGBLuminanceSource.BitmapFormat.BGRA32));
            var text = result?.Text?.Trim();
            if (string.IsNullOrEmpty(text)) return;

            if (DigitsOnly)
            {
                text = new string(text.Where(char.IsDigit).ToArray());
                if (text.Length < 15) return;
            }

            // The same text within 2.5 seconds of the last time it was read is treated as the same
            // scan; a different text is reported at once.
            if (text == _lastText && (now - _lastAt).TotalMilliseconds < 2500) { _lastAt = now; return; }
            _lastText = text;
            _lastAt = now;

            // Raised on the dispatcher, so handlers run there and not on the frame's thread.
            _ui.BeginInvoke(() => Read?.Invoke(text));
        }
        catch { }
        finally
        {
            // Cleared in finally, so an early return or a swallowed exception cannot block later
            // frames.
            Interlocked.Exchange(ref _busy, 0);
        }
    }

    private void Show(byte[] pixels, int w, int h)
    {
        // A new bitmap is made on the first frame or whenever the size changes. PreviewReady lets
        // listeners rebind, because Preview now returns a different object.
        if (_preview is null || _preview.PixelWidth != w || _preview.PixelHeight != h)
        {
            _preview = new WriteableBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
            PreviewReady?.Invoke();
        }
        _preview.WritePixels(new Int32Rect(0, 0, w, h), pixels, w * 4, 0);
    }

    public async Task StopAsync()
    {
        // The handler is detached before stopping, so no further frames reach OnFrame during
        // teardown.
        if (_reader is not null)
        {
            _reader.FrameArrived -= OnFrame;
            try { await _reader.StopAsync(); } catch { }
            _reader.Dispose();
            _reader = null;
        }
        _capture?.Dispose();
        _capture = null;
        TorchAvailable = false;
        TorchOn = false;
    }

    public async ValueTask DisposeAsync() => await StopAsync();
}
