/*
 * Runs a small HTTP server on this machine that serves a phone camera page at "/" and takes image
 * uploads as POST bodies at "/upload". Start tries a fixed list of ports, first binding every IPv4
 * address of the host plus loopback, then loopback alone if nothing binds. A background loop
 * accepts connections and hands each one to HandleRequestAsync on the thread pool, so several
 * requests can run at once. Each upload is saved under the temp directory and re-encoded to PNG
 * with SkiaSharp when it decodes. It is then passed to OnImageUploaded, whose tuple becomes the
 * JSON reply the page shows. _listener and _cts are shared by Start, Stop and the loop, and Stop
 * clears both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.IO;
using System.Threading;
using SkiaSharp;
using System.Threading.Tasks;

namespace TORLANIX.Services
{
    public class MobileScannerService
    {
        /// <summary>
        /// Null whenever the server is stopped or no port could be bound. IsRunning and the listen
        /// loop both read this field.
        /// </summary>
        private HttpListener? _listener;
        /// <summary>
        /// Created fresh on each successful start. Its token is what Stop cancels to end the listen
        /// loop.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Set only after a successful bind. Until the first start it reports 8080 even though
        /// nothing is listening.
        /// </summary>
        private int _port = 8080;

        /// <summary>
        /// Receives the path of the file to process and returns a success flag, a message, a roll
        /// and a score, all echoed to the phone. It is invoked from a thread-pool thread once per
        /// upload, and several calls may overlap. If it is null, each upload is answered with
        /// success false.
        /// </summary>
        public Func<string, Task<(bool success, string message, string roll, string score)>>? OnImageUploaded;

        public int Port => _port;

        /// <summary>
        /// Raised from Start and Stop on the caller's thread, and from the listen loop on a
        /// background thread when it reports an error.
        /// </summary>
        public event Action<string>? OnStatusChanged;

        public bool IsRunning => _listener != null && _listener.IsListening;

        /// <summary>
        /// Resolves the host name and keeps only InterNetwork (IPv4) addresses, so IPv6 addresses
        /// never get a prefix. The order is whatever DNS returns.
        /// </summary>
        public List<string> GetLocalIPAddresses()
        {
            return Dns.GetHostEntry(Dns.GetHostName())
                .AddressList
                .Where(ip => ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                .Select(ip => ip.ToString())
                .ToList();
        }

        /// <summary>
        /// Does nothing if the server is already listening. With loopbackOnly set, no network
        /// address prefixes are registered.
        /// </summary>
        public void Start(bool loopbackOnly = false)
        {
            if (IsRunning) return;

            var ips = loopbackOnly ? new List<string>() : GetLocalIPAddresses();
            // Tried in order, and the first port whose Start succeeds is kept. Example: if 8080
            // and 8081 are busy, the server ends up on 8082.
            int[] portsToTry = new int[] { 8080, 8081, 8082, 8083, 8084, 8888 };

            foreach (int p in portsToTry)
            {
                // A new listener per port, because a listener whose Start failed is closed and
                // discarded below.
                _listener = new HttpListener();
                foreach (var ip in ips)
                {
                    try
                    {
                        _listener.Prefixes.Add($"http://{ip}:{p}/");
                    }
                    catch { /* access denied for non-loopback */ }
                }

                try
                {
                    // The loopback prefixes are added on every attempt, so a running server can
                    // always be reached from this machine.
                    _listener.Prefixes.Add($"http://localhost:{p}/");
                    _listener.Prefixes.Add($"http://127.0.0.1:{p}/");
                }
                catch { }

                try
                {
                    // Start binds all registered prefixes together. Any failure, such as a busy
                    // port or a network prefix the process may not use, drops to the catch and the
                    // next port is tried.
                    _listener.Start();
                    _port = p;
                    _cts = new CancellationTokenSource();
                    OnStatusChanged?.Invoke($"Server started on port {_port}.");
                    // The loop runs detached. The token is read from _cts now, so a later Stop
                    // that cancels this source reaches the loop.
                    _ = Task.Run(() => ListenLoopAsync(_cts.Token));
                    return;
                }
                catch
                {
                    // Closing releases the failed prefixes before the next port is tried. Setting
                    // the field to null keeps IsRunning false.
                    try { _listener.Close(); } catch { }
                    _listener = null;
                    continue;
                }
            }

            // Without a URL reservation the network addresses are refused at Start: serve this machine alone
            if (!loopbackOnly && ips.Count > 0)
            {
                // The inner call gets an empty address list, so its own fallback condition is
                // false and the recursion goes only one level deep. Example: all six ports fail
                // with network prefixes, then all six are retried with loopback only. If those
                // fail too, the inner call reports the failure once and this call returns
                // silently.
                Start(true);
                return;
            }

            // Reached only when a loopback-only attempt fails on every port. This includes a
            // normal start on a host with no IPv4 address, where no retry is made.
            OnStatusChanged?.Invoke("Failed to start server on any port.");
        }

        /// <summary>
        /// Cancels the token first so the loop's condition fails. Stopping the listener then makes
        /// its pending GetContextAsync fault, which ends the wait.
        /// </summary>
        public void Stop()
        {
            try
            {
                _cts?.Cancel();
                _listener?.Stop();
                _listener?.Close();
            }
            catch { }
            finally
            {
                // Runs even if Stop or Close throws, so the state is always cleared. The stopped
                // message is raised even when nothing was running.
                _listener = null;
                _cts = null;
                OnStatusChanged?.Invoke("Server stopped.");
            }
        }

        /// <summary>
        /// Reads the _listener field on each pass rather than a captured copy, so once Stop sets it
        /// to null the loop ends at its next check.
        /// </summary>
        private async Task ListenLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested && _listener != null && _listener.IsListening)
            {
                try
                {
                    // Waits for one connection at a time. Handling is pushed to the thread pool so
                    // the next accept starts at once.
                    var context = await _listener.GetContextAsync();
                    // The token only keeps a handler from starting after cancellation. A handler
                    // already running is not stopped.
                    _ = Task.Run(() => HandleRequestAsync(context), token);
                }
                catch (HttpListenerException)
                {
                    // Treated as the listener having been stopped, so the loop ends. Any other
                    // exception is reported and the loop keeps accepting.
                    break;
                }
                catch (Exception ex)
                {
                    OnStatusChanged?.Invoke("Error in listen loop: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Routes the request. OPTIONS on any path returns an empty 200, GET "/" returns the page,
        /// and POST "/upload" processes a scan. Every other path or method gets a 404, and any
        /// exception thrown along the way becomes a 500 with the exception message as plain text.
        /// </summary>
        private async Task HandleRequestAsync(HttpListenerContext context)
        {
            var req = context.Request;
            var response = context.Response;

            try
            {
                // CORS Headers
                response.Headers.Add("Access-Control-Allow-Origin", "*");
                response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                response.Headers.Add("Access-Control-Allow-Headers", "Content-Type");

                // The preflight is answered before any path check, so it succeeds for every path.
                // The CORS headers above are already set on it.
                if (req.HttpMethod == "OPTIONS")
                {
                    response.StatusCode = 200;
                    response.Close();
                    return;
                }

                if (req.HttpMethod == "GET")
                {
                    if (req.Url?.AbsolutePath == "/")
                    {
                        // The page is built and encoded on every request. Setting ContentLength64
                        // before writing sends the exact length instead of chunked output.
                        byte[] buffer = Encoding.UTF8.GetBytes(GetHtmlContent());
                        response.ContentType = "text/html; charset=utf-8";
                        response.ContentLength64 = buffer.Length;
                        await response.OutputStream.WriteAsync(buffer, 0, buffer.Length);
                        response.Close();
                        return;
                    }
                }
                else if (req.HttpMethod == "POST")
                {
                    if (req.Url?.AbsolutePath == "/upload")
                    {
                        // All uploads share one fixed subfolder of the temp directory.
                        // CreateDirectory does nothing when the folder already exists.
                        string tempDir = Path.Combine(Path.GetTempPath(), "pridavio_mobile_scans");
                        Directory.CreateDirectory(tempDir);
                        
                        // One GUID per request gives each upload its own pair of names, so
                        // concurrent uploads never overwrite each other's files.
                        string guid = Guid.NewGuid().ToString();
                        // The raw body is saved under a .jpg name whatever format the client sent.
                        // The page sends either a canvas JPEG or a gallery file as picked.
                        string jpgPath = Path.Combine(tempDir, $"scan_{guid}.jpg");
                        string tempFilePath = Path.Combine(tempDir, $"scan_{guid}.png");

                        using (var fileStream = File.Create(jpgPath))
                        {
                            // The whole body is written to disk before any decoding starts.
                            await req.InputStream.CopyToAsync(fileStream);
                        }

                        // Convert to PNG for cleaner OMR
                        try
                        {
                            // SKBitmap.Decode returns null for data it cannot decode, which the
                            // else branch handles.
                            using (var skBitmap = SKBitmap.Decode(File.ReadAllBytes(jpgPath)))
                            {
                                if (skBitmap != null)
                                {
                                    using (var pngStream = File.Create(tempFilePath))
                                    {
                                        skBitmap.Encode(pngStream, SKEncodedImageFormat.Png, 100);
                                    }
                                }
                                else
                                {
                                    tempFilePath = jpgPath; // Use as is
                                }
                            }
                        }
                        catch
                        {
                            // After this block, tempFilePath names the file handed to the
                            // callback. It is the PNG when conversion succeeded and the raw upload
                            // otherwise.
                            tempFilePath = jpgPath;
                        }

                        // These defaults become the reply when no callback is attached.
                        bool processedSuccess = false;
                        string message = "No exam processor active.";
                        string roll = "";
                        string score = "";

                        if (OnImageUploaded != null)
                        {
                            // Awaited before replying, so the phone waits for processing to
                            // finish. If the callback throws, control goes to the outer catch, the
                            // client gets a 500 and both files stay on disk.
                            var result = await OnImageUploaded(tempFilePath);
                            processedSuccess = result.success;
                            message = result.message;
                            roll = result.roll;
                            score = result.score;
                        }

                        // The JSON is built by hand. success is a bare literal and the other three
                        // values are escaped strings. Example: a message of Bad "set" is sent as
                        // "Bad \"set\"".
                        string jsonResp = $@"{{
  ""success"": {(processedSuccess ? "true" : "false")},
  ""message"": ""{EscapeJson(message)}"",
  ""roll"": ""{EscapeJson(roll)}"",
  ""score"": ""{EscapeJson(score)}""
}}";

                        // The response is closed before cleanup, so the phone gets its answer
                        // without waiting for the file deletions.
                        byte[] respBuffer = Encoding.UTF8.GetBytes(jsonResp);
                        response.ContentType = "application/json";
                        response.ContentLength64 = respBuffer.Length;
                        await response.OutputStream.WriteAsync(respBuffer, 0, respBuffer.Length);
                        response.Close();

                        try 
                        { 
                            // On success both paths are removed. When no PNG was made they are the
                            // same path, and the File.Exists guard skips the second delete.
                            if (processedSuccess)
                            {
                                if (File.Exists(jpgPath)) File.Delete(jpgPath);
                                if (File.Exists(tempFilePath)) File.Delete(tempFilePath);
                            }
                            // A rejected scan keeps only the file it was processed from: its error row shows that one
                            else if (tempFilePath != jpgPath && File.Exists(jpgPath)) File.Delete(jpgPath);
                        } 
                        catch { }
                        // Returning here keeps a handled upload from falling through to the 404
                        // below.
                        return;
                    }
                }

                // Reached for GET on any path but "/", POST on any path but "/upload", and every
                // other method.
                response.StatusCode = 404;
                response.Close();
            }
            catch (Exception ex)
            {
                try
                {
                    // Wrapped in its own try because the response may already be partly written or
                    // closed. Any failure while reporting the error is dropped.
                    response.StatusCode = 500;
                    byte[] errBuffer = Encoding.UTF8.GetBytes(ex.Message);
                    await response.OutputStream.WriteAsync(errBuffer, 0, errBuffer.Length);
                    response.Close();
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns "" for null or empty input. Backslashes are doubled first so the backslashes
        /// added by the later replacements are not doubled again. Example: C:\a"b becomes C:\\a\"b.
        /// </summary>
        private string EscapeJson(string val)
        {
            if (string.IsNullOrEmpty(val)) return "";
            return val.Replace("\\", "\\\\")
                      .Replace("\"", "\\\"")
                      .Replace("\n", "\\n")
                      .Replace("\r", "\\r");
        }

        /// <summary>
        /// Returns one page with inline style and script. On load it lists the cameras, selects the
        /// last one, and streams it rear-facing at an ideal 1920x1080. The Scan button, or an
        /// auto-scan timer every 1.8 s, draws a frame to a hidden canvas and posts it as JPEG at
        /// quality 0.85 to /upload. The auto-scan is on by default, and each tick runs only while
        /// the box is checked, the video is ready and no upload is pending.
        /// </summary>
        private string GetHtmlContent()
        {
            // The reply is shown in the status bar with a beep: a short 880 Hz tone for success, a
            // longer 220 Hz tone for failure. Browsers expose mediaDevices only in secure
            // contexts, so over plain HTTP from another device the page falls back to a file
            // picker that uploads the chosen photo unchanged. isUploading is the only guard
            // against overlapping uploads, and every result path resets it. A screen wake lock is
            // requested when the camera starts and requested again when the page becomes visible.
            return @"<!DOCTYPE html>
<html lang=""en"">
<head>
    <meta charset=""UTF-8"">
    <meta name=""viewport"" content=""width=device-width, initial-scale=1.0, maximum-scale=1.0, user-scalable=no"">
    <title>PRIDAVIO Mobile Scanner</title>
    <style>
        * {
            box-sizing: border-box;
            margin: 0;
            padding: 0;
            user-select: none;
            -webkit-user-select: none;
        }
        body {
            background-color: #121212;
            color: #EEEEEE;
            font-family: -apple-system, BlinkMacSystemFont, ""Segoe UI"", Roboto, Helvetica, Arial, sans-serif;
            display: flex;
            flex-direction: column;
            align-items: center;
            height: 100vh;
            overflow: hidden;
        }
        .header {
            width: 100%;
            padding: 15px;
            background-color: #1E1E1E;
            text-align: center;
            font-size: 18px;
            font-weight: bold;
            color: #4CAF50;
            border-bottom: 2px solid #2E2E2E;
            box-shadow: 0 4px 6px rgba(0,0,0,0.3);
            z-index: 10;
        }
        .camera-container {
            position: relative;
            flex: 1;
            width: 100%;
            background-color: #000;
            display: flex;
            justify-content: center;
            align-items: center;
            overflow: hidden;
        }
        video {
            width: 100%;
            height: 100%;
            object-fit: cover;
        }
        .guide-box {
            position: absolute;
            border: 3px dashed rgba(76, 175, 80, 0.7);
            border-radius: 8px;
            width: 85%;
            height: 70%;
            pointer-events: none;
            box-shadow: 0 0 0 9999px rgba(0, 0, 0, 0.5);
            display: flex;
            justify-content: center;
            align-items: center;
        }
        .guide-text {
            color: #4CAF50;
            background-color: rgba(0,0,0,0.7);
            padding: 8px 12px;
            border-radius: 4px;
            font-size: 12px;
            text-align: center;
        }
        .control-panel {
            width: 100%;
            padding: 20px;
            background-color: #1E1E1E;
            border-top: 2px solid #2E2E2E;
            display: flex;
            flex-direction: column;
            align-items: center;
            gap: 15px;
            z-index: 10;
        }
        .controls-row {
            display: flex;
            width: 100%;
            justify-content: space-between;
            align-items: center;
            gap: 10px;
        }
        select {
            flex: 1;
            background-color: #2D2D2D;
            color: #FFF;
            border: 1px solid #444;
            padding: 10px;
            border-radius: 6px;
            font-size: 14px;
            outline: none;
        }
        .checkbox-container {
            display: flex;
            align-items: center;
            gap: 8px;
            font-size: 14px;
            cursor: pointer;
        }
        input[type=""checkbox""] {
            width: 18px;
            height: 18px;
            accent-color: #4CAF50;
        }
        .capture-btn {
            background-color: #4CAF50;
            color: white;
            border: none;
            border-radius: 50px;
            padding: 15px 40px;
            font-size: 18px;
            font-weight: bold;
            box-shadow: 0 4px 10px rgba(76, 175, 80, 0.4);
            cursor: pointer;
            transition: transform 0.1s;
        }
        .capture-btn:active {
            transform: scale(0.95);
        }
        .status-bar {
            width: 100%;
            padding: 12px;
            text-align: center;
            font-size: 14px;
            font-weight: 500;
            background-color: #2A2A2A;
            border-radius: 6px;
            min-height: 42px;
            display: flex;
            align-items: center;
            justify-content: center;
            word-break: break-all;
        }
        .status-valid {
            color: #4CAF50;
            background-color: rgba(76, 175, 80, 0.1);
        }
        .status-error {
            color: #FF5252;
            background-color: rgba(255, 82, 82, 0.1);
        }
        .status-loading {
            color: #FFC107;
        }
        .fallback-container {
            display: none;
            flex-direction: column;
            justify-content: center;
            align-items: center;
            flex: 1;
            width: 100%;
            gap: 20px;
            padding: 30px;
            text-align: center;
            background-color: #1A1A1A;
        }
        .fallback-icon {
            font-size: 80px;
        }
        .fallback-btn {
            background-color: #4CAF50;
            color: white;
            border: none;
            border-radius: 8px;
            padding: 18px 40px;
            font-size: 20px;
            font-weight: bold;
            box-shadow: 0 4px 12px rgba(76,175,80,0.4);
            cursor: pointer;
            width: 85%;
            max-width: 320px;
        }
    </style>
</head>
<body>
    <div class=""header"">🔬 PRIDAVIO Offline Mobile Scanner</div>
    
    <div class=""camera-container"" id=""liveVideoContainer"">
        <video id=""webcam"" autoplay playsinline></video>
        <div class=""guide-box"">
            <div class=""guide-text"">Align OMR Sheet Inside Box</div>
        </div>
    </div>

    <div class=""fallback-container"" id=""nativePhotoContainer"">
        <div class=""fallback-icon"">📷</div>
        <div style=""font-size: 18px; font-weight: bold; color: #4CAF50;"">Camera Stream Blocked (HTTP)</div>
        <div style=""font-size: 13px; color: #AAA; line-height: 1.5; max-width: 300px;"">
            Chrome blocks live camera feeds over plain HTTP.<br>
            Please choose a photo from your gallery or take one!
        </div>
        <button class=""fallback-btn"" id=""nativeScanBtn"">📸 Select Photo / Capture</button>
        <input type=""file"" accept=""image/*"" id=""nativeInput"" style=""display:none;"">
    </div>
    
    <div class=""control-panel"">
        <div class=""status-bar"" id=""statusBar"">Ready to Scan. Select an exam on PC first.</div>
        
        <div class=""controls-row"" id=""controlsRow"">
            <select id=""cameraSelect"">
                <option value="""">Loading cameras...</option>
            </select>
            
            <label class=""checkbox-container"">
                <input type=""checkbox"" id=""chkAutoScan"" checked>
                Auto-Scan Mode
            </label>
        </div>
        
        <button class=""capture-btn"" id=""captureBtn"">📸 Scan Sheet</button>
    </div>

    <canvas id=""captureCanvas"" style=""display:none;""></canvas>

    <script>
        const video = document.getElementById('webcam');
        const cameraSelect = document.getElementById('cameraSelect');
        const captureBtn = document.getElementById('captureBtn');
        const statusBar = document.getElementById('statusBar');
        const chkAutoScan = document.getElementById('chkAutoScan');
        const canvas = document.getElementById('captureCanvas');

        const liveVideoContainer = document.getElementById('liveVideoContainer');
        const nativePhotoContainer = document.getElementById('nativePhotoContainer');
        const nativeScanBtn = document.getElementById('nativeScanBtn');
        const nativeInput = document.getElementById('nativeInput');
        const controlsRow = document.getElementById('controlsRow');

        let isNativeMode = false;
        let wakeLock = null;
        let isUploading = false;
        let autoScanTimer = null;
        let currentStream = null;

        // Wake Lock
        async function requestWakeLock() {
            try {
                if ('wakeLock' in navigator) {
                    wakeLock = await navigator.wakeLock.request('screen');
                }
            } catch (err) {
                console.log('Wake Lock Error: ' + err.message);
            }
        }

        document.addEventListener('visibilitychange', () => {
            if (wakeLock !== null && document.visibilityState === 'visible') {
                requestWakeLock();
            }
        });

        // Synthesize Beep Sound
        function playBeep(success) {
            try {
                const ctx = new (window.AudioContext || window.webkitAudioContext)();
                const osc = ctx.createOscillator();
                osc.onended = () => ctx.close();
                const gain = ctx.createGain();
                osc.connect(gain);
                gain.connect(ctx.destination);
                
                if (success) {
                    osc.frequency.value = 880;
                    gain.gain.setValueAtTime(0.1, ctx.currentTime);
                    osc.start(ctx.currentTime);
                    osc.stop(ctx.currentTime + 0.15);
                } else {
                    osc.frequency.value = 220;
                    gain.gain.setValueAtTime(0.1, ctx.currentTime);
                    osc.start(ctx.currentTime);
                    osc.stop(ctx.currentTime + 0.3);
                }
            } catch (e) {
                console.error(e);
            }
        }

        // Initialize Devices
        async function setupCameras() {
            if (!navigator.mediaDevices || !navigator.mediaDevices.enumerateDevices) {
                isNativeMode = true;
                liveVideoContainer.style.display = 'none';
                controlsRow.style.display = 'none';
                captureBtn.style.display = 'none';
                nativePhotoContainer.style.display = 'flex';
                
                nativeScanBtn.onclick = () => nativeInput.click();
                nativeInput.onchange = handleNativeCapture;
                return;
            }

            try {
                const devices = await navigator.mediaDevices.enumerateDevices();
                const videoDevices = devices.filter(d => d.kind === 'videoinput');
                cameraSelect.innerHTML = '';
                
                if (videoDevices.length === 0) {
                    statusBar.innerText = 'No camera found.';
                    return;
                }

                videoDevices.forEach((device, index) => {
                    const option = document.createElement('option');
                    option.value = device.deviceId;
                    option.text = device.label || `Camera ${index + 1}`;
                    cameraSelect.appendChild(option);
                });

                // Pick last camera (usually back/main camera on mobiles)
                cameraSelect.selectedIndex = videoDevices.length - 1;
                
                cameraSelect.onchange = () => startCamera(cameraSelect.value);
                startCamera(cameraSelect.value);
            } catch (e) {
                statusBar.innerText = 'Error listing cameras: ' + e.message;
            }
        }

        async function handleNativeCapture(e) {
            const file = e.target.files[0];
            if (!file) return;

            if (isUploading) return;
            isUploading = true;

            statusBar.className = 'status-bar status-loading';
            statusBar.innerText = '📤 Uploading sheet...';

            try {
                const response = await fetch('/upload', {
                    method: 'POST',
                    body: file
                });

                if (!response.ok) throw new Error('Server error');
                const res = await response.json();
                
                isUploading = false;
                playBeep(res.success);

                if (res.success) {
                    statusBar.className = 'status-bar status-valid';
                    statusBar.innerText = `✅ Roll: ${res.roll} | Score: ${res.score}`;
                } else {
                    statusBar.className = 'status-bar status-error';
                    statusBar.innerText = `❌ Error: ${res.message}`;
                }
            } catch (err) {
                isUploading = false;
                playBeep(false);
                statusBar.className = 'status-bar status-error';
                statusBar.innerText = '❌ Upload failed: ' + err.message;
            }
        }

        async function startCamera(deviceId) {
            if (currentStream) {
                currentStream.getTracks().forEach(t => t.stop());
            }

            const constraints = {
                video: {
                    deviceId: deviceId ? { exact: deviceId } : undefined,
                    width: { ideal: 1920 },
                    height: { ideal: 1080 },
                    facingMode: 'environment'
                }
            };

            try {
                currentStream = await navigator.mediaDevices.getUserMedia(constraints);
                video.srcObject = currentStream;
                requestWakeLock();
            } catch (e) {
                statusBar.innerText = 'Error accessing camera: ' + e.message;
            }
        }

        async function captureAndUpload() {
            if (isUploading) return;
            isUploading = true;
            
            statusBar.className = 'status-bar status-loading';
            statusBar.innerText = '📤 Uploading sheet...';

            try {
                // Prepare Canvas
                canvas.width = video.videoWidth || 1280;
                canvas.height = video.videoHeight || 720;
                const ctx = canvas.getContext('2d');
                ctx.drawImage(video, 0, 0, canvas.width, canvas.height);

                canvas.toBlob(async (blob) => {
                    if (!blob) {
                        isUploading = false;
                        return;
                    }

                    try {
                        const response = await fetch('/upload', {
                            method: 'POST',
                            body: blob
                        });

                        if (!response.ok) throw new Error('Server error');
                        const res = await response.json();
                        
                        isUploading = false;
                        playBeep(res.success);

                        if (res.success) {
                            statusBar.className = 'status-bar status-valid';
                            statusBar.innerText = `✅ Roll: ${res.roll} | Score: ${res.score}`;
                        } else {
                            statusBar.className = 'status-bar status-error';
                            statusBar.innerText = `❌ Error: ${res.message}`;
                        }
                    } catch (err) {
                        isUploading = false;
                        playBeep(false);
                        statusBar.className = 'status-bar status-error';
                        statusBar.innerText = '❌ Upload failed: ' + err.message;
                    }
                }, 'image/jpeg', 0.85);

            } catch (e) {
                isUploading = false;
                statusBar.className = 'status-bar status-error';
                statusBar.innerText = 'Error: ' + e.message;
            }
        }

        // Setup Event Listeners
        captureBtn.onclick = captureAndUpload;

        // Auto-Scan interval logic
        function startAutoScan() {
            if (isNativeMode) return;
            if (autoScanTimer) clearInterval(autoScanTimer);
            autoScanTimer = setInterval(() => {
                if (chkAutoScan.checked && !isUploading && video.readyState === 4) {
                    captureAndUpload();
                }
            }, 1800); // 1.8 seconds interval to prevent overlap
        }

        chkAutoScan.onchange = () => {
            if (chkAutoScan.checked) {
                startAutoScan();
            } else {
                if (autoScanTimer) clearInterval(autoScanTimer);
            }
        };

        // On Load
        window.onload = () => {
            setupCameras();
            startAutoScan();
        };
    </script>
</body>
</html>";
        }
    }
}
