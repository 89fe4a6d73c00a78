/*
 * Hosts an offline WebView2 page that plays fragmented MP4 through MediaSource, fed by JSON
 * messages from this control. InitializeAsync must finish first: it locks down the browser, loads
 * the inline page and waits for its ready message, after which Post works. A turn runs as
 * BeginTurn, any number of Append calls and then CompleteTurn, and the page answers with busy and
 * error messages that set IsBusy and Error. StopPlayback tears the stream down so the next turn or
 * chunk starts a fresh one, and Dispose removes the browser profile in the background.
 */
using System.IO;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ANNA;

/// Plays the streamed MP4 avatar video in a locked-down, offline WebView2 page.
public sealed class LiveAvatarView : UserControl, ILiveAvatarPlayback
{
    private readonly WebView2 browser = new() { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(230, 239, 241) };
    /// <summary>
    /// Each instance gets a fresh temporary folder, so browser state is not shared between
    /// instances; Dispose deletes it.
    /// </summary>
    private readonly string profile = Path.Combine(Path.GetTempPath(), "Sytezo-ANNA-Live", Guid.NewGuid().ToString("N"));
    private bool ready, streamStarted;
    public bool IsBusy { get; private set; }
    public string? Error { get; private set; }

    /// <summary>
    /// The page keeps a queue of byte chunks and end-of-turn markers, and pump appends one chunk
    /// per updateend because a SourceBuffer accepts one append at a time. An end marker for the
    /// current turn records the end of buffered time, and a 30 ms timer posts busy false once
    /// playback is within 70 ms of it. The generation counter ignores a sourceopen from a stream
    /// that was already stopped. Every 15 s of playback, data older than 10 s is removed, and more
    /// than 16,000,000 queued bytes posts an error and stops.
    /// </summary>
    internal const string Html = """
<!doctype html><html><head><meta charset="utf-8">
<meta http-equiv="Content-Security-Policy" content="default-src 'none'; script-src 'unsafe-inline'; style-src 'unsafe-inline'; media-src blob:; connect-src 'none'">
<style>html,body{margin:0;height:100%;overflow:hidden;background:#e6eff1}video{width:100%;height:100%;object-fit:contain}</style></head>
<body><video id="avatar" autoplay playsinline></video><script>
const video=document.getElementById('avatar');let media=null,source=null,url=null,queue=[],stopped=false,generation=0,turn=0,mark=null,queuedBytes=0,lastTrim=0;
const tell=x=>chrome.webview.postMessage(x);
function stop(){generation++;stopped=true;queue=[];queuedBytes=0;mark=null;video.pause();video.removeAttribute('src');video.load();if(url)URL.revokeObjectURL(url);url=null;source=null;media=null;tell({busy:false});}
function pump(){if(stopped||!source||source.updating)return;
  try{if(video.currentTime-lastTrim>15&&source.buffered.length){lastTrim=video.currentTime;source.remove(0,Math.max(0,video.currentTime-10));return;}
    while(queue.length){const next=queue.shift();if(next.bytes){queuedBytes-=next.bytes.length;source.appendBuffer(next.bytes);return;}
      if(next.turn===turn)mark={turn,time:source.buffered.length?source.buffered.end(source.buffered.length-1):video.currentTime};}
  }catch(e){tell({error:'buffer '+e.message});stop();}}
function begin(){stop();stopped=false;lastTrim=0;const own=generation;
  media=new MediaSource();url=URL.createObjectURL(media);video.src=url;
  media.addEventListener('sourceopen',()=>{if(own!==generation)return;
    try{source=media.addSourceBuffer('video/mp4; codecs="avc1.640028,mp4a.40.2"');source.addEventListener('updateend',pump);pump();}
    catch(e){tell({error:'source '+e.message});stop();}},{once:true});}
video.addEventListener('canplay',()=>{if(!stopped)video.play().catch(e=>{if(e.name!=='AbortError')tell({error:'play '+e.message});});});
setInterval(()=>{if(mark&&mark.turn===turn&&video.currentTime>=mark.time-.07){mark=null;tell({busy:false});}},30);
video.addEventListener('error',()=>{if(!stopped)tell({error:'media '+video.error?.code+' '+video.error?.message});});
chrome.webview.addEventListener('message',e=>{const m=e.data;
  if(m.type==='begin')begin();else if(m.type==='stop')stop();
  else if(m.type==='turn'){turn++;mark=null;tell({busy:true});}
  else if(m.type==='end'){queue.push({turn});pump();}
  else if(m.type==='chunk'&&!stopped){const raw=atob(m.data);const bytes=new Uint8Array(raw.length);for(let i=0;i<raw.length;i++)bytes[i]=raw.charCodeAt(i);queuedBytes+=bytes.length;if(queuedBytes>16000000){tell({error:'Wiedergabepuffer überlastet'});stop();return;}queue.push({bytes});pump();}});
tell({ready:true});
</script></body></html>
""";

    public LiveAvatarView()
    {
        Dock = DockStyle.Fill; Name = "geminiLiveAvatar"; Controls.Add(browser);
    }

    public async Task InitializeAsync(CancellationToken token)
    {
        if (ready) return;
        // These must be set before EnsureCoreWebView2Async creates the environment; private mode
        // and tiny cache sizes limit what the browser writes to disk.
        browser.CreationProperties = new CoreWebView2CreationProperties
        {
            UserDataFolder = profile, IsInPrivateModeEnabled = true,
            AdditionalBrowserArguments = "--autoplay-policy=no-user-gesture-required --disk-cache-size=1 --media-cache-size=1 --disable-gpu-shader-disk-cache"
        };
        // Cancellation passes through unchanged, while a timeout after 20 s or any other startup
        // failure becomes an IOException.
        try { await browser.EnsureCoreWebView2Async().WaitAsync(TimeSpan.FromSeconds(20), token); }
        catch (Exception exception) when (exception is not OperationCanceledException)
        { throw new IOException("Der Live-Avatar benötigt Microsoft Edge WebView2. Bitte die WebView2 Runtime installieren.", exception); }
        var core = browser.CoreWebView2;
        core.Settings.AreDevToolsEnabled = false; core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsStatusBarEnabled = false; core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
        core.NewWindowRequested += (_, e) => e.Handled = true;
        core.DownloadStarting += (_, e) => e.Cancel = true;
        core.NavigationStarting += (_, e) =>
        { if (e.Uri.StartsWith("http", StringComparison.OrdinalIgnoreCase) || e.Uri.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) e.Cancel = true; };
        // The wildcard filter routes every request to the handler below, which answers any http or
        // https request with an empty 403.
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, e) =>
        { if (e.Request.Uri.StartsWith("http", StringComparison.OrdinalIgnoreCase)) e.Response = core.Environment.CreateWebResourceResponse(Stream.Null, 403, "Blocked", ""); };
        // The page's ready message completes this task; continuations run asynchronously, so
        // InitializeAsync does not resume inside the message handler.
        var loaded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        core.WebMessageReceived += (sender, e) =>
        {
            using var message = System.Text.Json.JsonDocument.Parse(e.WebMessageAsJson);
            var root = message.RootElement;
            if (root.TryGetProperty("ready", out _)) loaded.TrySetResult();
            if (root.TryGetProperty("busy", out var busy)) IsBusy = busy.GetBoolean();
            // An error also clears IsBusy, so a failed turn no longer reads as busy.
            if (root.TryGetProperty("error", out var failure)) { Error = "Der Live-Avatar konnte nicht wiedergegeben werden: " + failure; IsBusy = false; }
        };
        core.NavigateToString(Html);
        // Throws a TimeoutException if the page does not report ready within 10 s, which leaves
        // ready false.
        await loaded.Task.WaitAsync(TimeSpan.FromSeconds(10), token);
        ready = true;
    }

    private void Post(object message)
    {
        if (!ready || IsDisposed) throw new InvalidOperationException("Live-Avatar ist nicht bereit.");
        browser.CoreWebView2.PostWebMessageAsJson(System.Text.Json.JsonSerializer.Serialize(message));
    }
    /// <summary>
    /// IsBusy is set locally right away instead of waiting for the page's busy reply.
    /// </summary>
    public void BeginTurn() { Error = null; IsBusy = true; EnsureStream(); Post(new { type = "turn" }); }
    /// <summary>
    /// streamStarted ensures that only one begin is sent per stream until StopPlayback resets it.
    /// </summary>
    private void EnsureStream() { if (!streamStarted) { Post(new { type = "begin" }); streamStarted = true; } }
    public void Append(byte[] mp4)
    {
        // The limit is 6,291,456 bytes, and base64 enlarges the chunk by a third before posting.
        if (mp4.Length == 0 || mp4.Length > 6_291_456) throw new InvalidDataException("Der Live-Avatar-Datenstrom ist zu umfangreich.");
        EnsureStream(); Post(new { type = "chunk", data = Convert.ToBase64String(mp4) });
    }
    public void CompleteTurn() => Post(new { type = "end" });
    /// <summary>
    /// Unlike Post, this skips sending when the page is not ready or the control is disposed, so it
    /// does not throw in those cases.
    /// </summary>
    public void StopPlayback() { IsBusy = false; streamStarted = false; if (ready && !IsDisposed) Post(new { type = "stop" }); }
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            StopPlayback();
            browser.Dispose();
            // Deletion runs in the background: IO and access errors are swallowed and retried up
            // to 8 times, 1 s apart, and if the last attempt fails the folder stays.
            _ = Task.Run(async () =>
            {
                for (var attempt = 0; attempt < 8; attempt++)
                {
                    try { if (Directory.Exists(profile)) Directory.Delete(profile, true); break; }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                    await Task.Delay(1000);
                }
            });
        }
        base.Dispose(disposing);
    }
}
