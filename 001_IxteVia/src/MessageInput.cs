/*
 * Hosts a WebView2 page holding a textarea, a row of attachment chips and a 📎 button, and keeps
 * the typed text and the saved attachments on the .NET side. The page talks to the host with
 * prefixed string messages (text:, send:, image:, file:, remove:, tall:, pick), and HostMessage
 * routes each one to its handler. The host talks back by running script through Run. Scripts run
 * before the page has finished loading are queued in _waiting and flushed once navigation
 * completes. Pictures and files arrive as base64 data URLs, are written into AttachmentFolder
 * under a stamped name, and are tracked in _items by the page's id so that a later remove message
 * deletes the right file.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace IxteVia;
/// <summary>What you type: a live web box that turns pasted tables into Markdown and takes pictures and files by paste, drag or the 📎 button.</summary>
internal sealed class MessageInput : UserControl
{
    /// <summary>
    /// Both limits come from Attachments, so the Open dialog and the save handlers apply the same
    /// caps on count and size.
    /// </summary>
    private const int MaxPictures = IxteVia.Attachments.MaxPerMessage;
    private const long MaxBytes = IxteVia.Attachments.MaxBytes;
    /// <summary>
    /// Page styling: #pics and #note stay hidden until the script adds the on class, and a chip
    /// whose save failed gets the failed class, which dims it.
    /// </summary>
    private const string Style = """
        html,body{height:100%;margin:0;overflow:hidden;background:var(--surface)}
        /* 3px all round: the focus ring is drawn 2px outside the box, and was cut off on the right and bottom. */
        #wrap{display:flex;flex-direction:column;height:100%;box-sizing:border-box;padding:3px}
        #pics{display:none;gap:8px;padding:6px 0 4px 2px} /* compact: chips and the box share 96px without scrolling */
        #pics.on{display:flex}
        .pic{position:relative}
        .pic img{display:block;height:30px;max-width:120px;object-fit:cover;border:1px solid var(--border);border-radius:3px}
        .pic button{position:absolute;top:-6px;right:-6px;width:18px;height:18px;padding:0;border-radius:9px;border:1px solid var(--border);
                    background:var(--alt);color:var(--text);font:12px/16px "Segoe UI",sans-serif;cursor:pointer}
        .pic.failed img,.pic.failed .chip{opacity:.35}
        .chip{display:flex;align-items:center;height:28px;max-width:200px;padding:0 10px;border:1px solid var(--border);border-radius:3px;
              background:var(--alt);color:var(--text);font:12px "Segoe UI",sans-serif;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}
        #note{display:none;color:var(--muted);font:12px "Segoe UI",sans-serif;padding:0 0 4px 2px}
        #note.on{display:block}
        #row{flex:1;display:flex;gap:6px;min-height:0}
        #clip{display:flex;align-items:center;justify-content:center;width:34px;flex:none;border:1px solid color-mix(in srgb,var(--border) 55%,var(--muted));border-radius:10px;
              background:var(--window);color:var(--text);font-size:16px;padding:0;cursor:pointer}
        #clip:hover{border-color:var(--accent)}
        textarea{flex:1;box-sizing:border-box;width:100%;min-height:36px;margin:0;resize:none;border:1px solid color-mix(in srgb,var(--border) 55%,var(--muted));border-radius:10px;
                 background:var(--window);color:var(--text);font:14px/1.45 "Segoe UI",sans-serif;padding:9px 12px;outline:none}
        textarea:focus{border-color:var(--accent);box-shadow:0 0 0 2px color-mix(in srgb,var(--accent) 25%,transparent)}
        textarea::placeholder{color:var(--muted)}
        """;
    /// <summary>
    /// Page logic: each keystroke posts text: so the host holds the current value, and Enter
    /// without Shift (and not mid-composition) posts send: instead of a newline. Pictures are
    /// shrunk before posting. One within 2000 px each way whose data URL is under 4,500,000
    /// characters is sent as read. Otherwise it is scaled by 2000 over its longer side (4000×3000
    /// becomes 2000×1500) and re-encoded as PNG, falling back to JPEG at 0.85 if still too long.
    /// Other files must end in an accepted extension and fit the byte limit. Pasted HTML tables or
    /// tab-separated lines become Markdown tables.
    /// </summary>
    private const string Script = """
        const box=document.getElementById('box'),pics=document.getElementById('pics');
        const post=m=>window.chrome.webview.postMessage(m);
        let next=0;
        box.addEventListener('input',()=>post('text:'+box.value));
        box.addEventListener('keydown',e=>{if(e.key==='Enter'&&!e.shiftKey&&!e.isComposing){e.preventDefault();post('send:'+box.value);}});
        function shrink(file){return new Promise((done,fail)=>{const r=new FileReader();r.onerror=fail;r.onload=()=>{const im=new Image();im.onerror=fail;im.onload=()=>{
          const max=2000;if(im.width<=max&&im.height<=max&&r.result.length<4500000){done(r.result);return;}
          const k=Math.min(1,max/Math.max(im.width,im.height)),c=document.createElement('canvas');c.width=Math.round(im.width*k);c.height=Math.round(im.height*k);
          c.getContext('2d').drawImage(im,0,0,c.width,c.height);let out=c.toDataURL('image/png');if(out.length>4500000)out=c.toDataURL('image/jpeg',0.85);done(out);};im.src=r.result;};r.readAsDataURL(file);});}
        let tall=false;
        function show(){const on=pics.children.length>0;pics.classList.toggle('on',on);if(on!==tall){tall=on;post('tall:'+(on?1:0));}}
        const accepted=new Set(ACCEPTED.split(',')),note=document.getElementById('note');let noteTimer;
        function say(t){note.textContent=t;note.classList.add('on');clearTimeout(noteTimer);noteTimer=setTimeout(()=>note.classList.remove('on'),8000);}
        // The accepted extension a name ends with, two-part ones such as .env.example included.
        const ext=n=>{n=(n||'').toLowerCase();return [...accepted].find(e=>n.endsWith(e))||'';};
        function item(id,inner,name){
          const d=document.createElement('div'),x=document.createElement('button');
          d.className='pic';d.id=id;x.textContent='×';x.title='Remove '+name;
          x.onclick=()=>{d.remove();post('remove:'+id);show();box.focus();};
          d.append(inner,x);pics.append(d);show();
        }
        async function add(file){
          if(!file)return;
          if(pics.children.length>=MAXPICS){say('Not attached: '+(file.name||'that')+' (up to MAXPICS pictures and files a message).');return;}
          if(file.type.startsWith('image/')){
            let url;try{url=await shrink(file);}catch{say('Not attached: '+(file.name||'that picture')+' (not a picture this box can read).');return;}
            const id='p'+(++next),img=document.createElement('img');img.src=url;img.title=file.name||'Pasted picture';
            item(id,img,'this picture');post('image:'+id+'|'+url);box.focus();return;
          }
          if(!accepted.has(ext(file.name))){say('Not attached: '+file.name+' (pictures, PDFs, text and code files, Word and Excel files only).');return;}
          if(file.size>MAXBYTES){say('Not attached: '+file.name+' (over 25 MB).');return;}
          const r=new FileReader();
          r.onload=()=>{const id='p'+(++next),chip=document.createElement('div');chip.className='chip';chip.textContent='📎 '+file.name;chip.title=file.name;
            item(id,chip,file.name);post('file:'+id+'|'+file.name.replace(/\|/g,'-')+'|'+r.result);box.focus();};
          r.readAsDataURL(file);
        }
        function clearPics(){pics.replaceChildren();show();}
        function failPic(id){const d=document.getElementById(id);if(d){d.classList.add('failed');d.title='This picture could not be saved';}}
        // Tables: HTML <table> (Excel, Word, web pages) or tab-separated lines (Excel, Sheets) become Markdown.
        const cell=t=>t.replace(/\s+/g,' ').trim().replace(/\|/g,'\\|');
        function grid(rows){
          rows=rows.filter(r=>r.some(c=>c.length));if(!rows.length)return '';
          const n=Math.max(...rows.map(r=>r.length));rows=rows.map(r=>r.concat(Array(n-r.length).fill('')));
          const line=r=>'| '+r.map(c=>c||' ').join(' | ')+' |';
          return [line(rows[0]),'|'+Array(n).fill('---').join('|')+'|',...rows.slice(1).map(line)].join('\n');
        }
        function tableRows(t){return [...t.rows].map(tr=>{const r=[];for(const c of tr.cells){r.push(cell(c.textContent));for(let k=1;k<(c.colSpan||1);k++)r.push('');}return r;});}
        const BLOCK=/^(P|DIV|H[1-6]|LI|UL|OL|BR|TR|SECTION|ARTICLE|BLOCKQUOTE|PRE)$/;
        function walk(node,out){
          if(node.nodeType===3){out.push(node.textContent);return;}
          if(node.nodeType!==1)return;
          if(node.tagName==='TABLE'){out.push('\n\n'+grid(tableRows(node))+'\n\n');return;}
          if(node.tagName==='SCRIPT'||node.tagName==='STYLE')return;
          for(const child of node.childNodes)walk(child,out);
          if(BLOCK.test(node.tagName))out.push('\n');
        }
        function fromHtml(html){
          const doc=new DOMParser().parseFromString(html,'text/html');
          if(!doc.querySelector('table'))return null;
          const out=[];walk(doc.body,out);
          return out.join('').replace(/[ \t]+\n/g,'\n').replace(/\n{3,}/g,'\n\n').trim();
        }
        function fromTabs(text){
          const lines=text.replace(/\r/g,'').replace(/\n+$/,'').split('\n');
          if(lines.length<2||!lines.every(l=>l.includes('\t')))return null;
          return grid(lines.map(l=>l.split('\t').map(cell)));
        }
        function insertTable(md){
          const at=box.selectionStart,before=box.value.slice(0,at);
          const lead=at===0||before.endsWith('\n\n')?'':before.endsWith('\n')?'\n':'\n\n';
          box.setRangeText(lead+md+'\n',at,box.selectionEnd,'end');box.dispatchEvent(new Event('input'));
        }
        // Ctrl+Shift+V (or Shift+Insert) pastes as typed: no table conversion for that one paste.
        let plain=false;
        box.addEventListener('keydown',e=>{plain=(e.ctrlKey&&e.shiftKey&&(e.key==='V'||e.key==='v'))||(e.shiftKey&&e.key==='Insert');});
        box.addEventListener('paste',e=>{
          const data=e.clipboardData,asTyped=plain;plain=false;if(!data||asTyped)return;
          const md=(data.types.includes('text/html')&&fromHtml(data.getData('text/html')))||fromTabs(data.getData('text/plain')||'');
          if(md){e.preventDefault();insertTable(md);return;} // a table wins over Excel's picture of the same cells
          const files=[...data.items].filter(i=>i.kind==='file').map(i=>i.getAsFile());
          if(files.length){e.preventDefault();files.forEach(add);}});
        // 📎: ZenrilioAI's own Open dialog (the page's file picker didn't open here); each file chosen
        // comes back through hostFile and is added the same as a file dropped on the box.
        document.getElementById('clip').addEventListener('click',()=>post('pick'));
        function hostFile(name,type,b64){const s=atob(b64),a=new Uint8Array(s.length);for(let i=0;i<s.length;i++)a[i]=s.charCodeAt(i);add(new File([a],name,{type}));}
        document.addEventListener('dragover',e=>e.preventDefault());
        document.addEventListener('drop',e=>{e.preventDefault();[...e.dataTransfer.files].forEach(add);});
        box.focus();
        """;
    /// <summary>
    /// The browser control fills the whole user control, so everything visible is page content.
    /// </summary>
    private readonly WebView2 _web = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Colours for the control's own background and the page that is built from them.
    /// </summary>
    private readonly Palette _p;
    /// <summary>
    /// Scripts handed to Run before _ready is set, kept in call order and executed once navigation
    /// completes.
    /// </summary>
    private readonly List<string> _waiting = [];
    /// <summary>
    /// ClientId is the page's "p1", "p2"… id used by remove messages, File is the saved file name,
    /// and Name is the name shown.
    /// </summary>
    private readonly List<(string ClientId, string File, string Name, bool Picture)> _items = [];
    /// <summary>
    /// Last text reported by the page through text: or send:, or set through Text; the Text getter
    /// reads it without asking the page.
    /// </summary>
    private string _text = "";
    /// <summary>
    /// Set once the page has finished loading; from then on Run executes at once, and
    /// NavigationStarting cancels any further navigation.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// A running count added to saved file names, so two saves within the same second still get
    /// different names.
    /// </summary>
    private int _saved;
    public event Action? SendRequested;
    /// <summary>
    /// Raised when WebView2 fails to initialise or the page cannot be started.
    /// </summary>
    public event Action? Failed;
    /// <summary><c>true</c> while pictures or files are attached, so the window can grow to show them</summary>
    public event Action<bool>? TallChanged;
    /// <summary>Where attached pictures and files are saved</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public required string AttachmentFolder { get; init; }
    /// <summary>The attached files: the saved file, the name shown, and whether it is a picture</summary>
    public IReadOnlyList<(string File, string Name, bool Picture)> Attachments => _items.Select(p => (p.File, p.Name, p.Picture)).ToList();
    /// <summary>
    /// The web view cannot start before the control has a window handle, so startup waits for
    /// HandleCreated; focus given to the control is passed on to the textarea.
    /// </summary>
    public MessageInput(Palette palette)
    {
        _p = palette;
        BackColor = _p.Surface;
        _web.DefaultBackgroundColor = _p.Surface;
        Controls.Add(_web);
        HandleCreated += async (_, _) => await StartAsync();
        GotFocus += (_, _) => FocusBox();
    }
    /// <summary>What has been typed</summary>
    public override string Text
    {
        get => _text;
        // Setting the value runs script that replaces the page's text. Assigning box.value fires
        // no input event, so _text is stored here directly.
        [param: AllowNull]
        set { _text = value ?? ""; Run("box.value=" + Web.Json(_text)); }
    }
    /// <summary>Wipe the box (after a send): text, pictures and the web box both</summary>
    public void ClearText()
    {
        // Only the list of attachments is emptied; the saved files stay in AttachmentFolder,
        // unlike RemovePicture, which deletes them.
        Text = "";
        _items.Clear();
        Run("clearPics()");
    }
    /// <summary>Put text in at the caret</summary>
    public void Insert(string text)
    {
        // The dispatched input event makes the page post text:, so _text picks up the inserted
        // text.
        Run("box.setRangeText(" + Web.Json(text) + ",box.selectionStart,box.selectionEnd,'end');box.dispatchEvent(new Event('input'));box.focus()");
        _web.Focus();
    }
    /// <summary>Add this talker's @mention to the leading mentions if it isn't there yet</summary>
    public void Mention(string name)
    {
        // Leading mentions are the run of @words at the start, and the tag is added after them
        // only if no word there matches it case-insensitively. With "@ann hi" and bob, lead is
        // "@ann ", so "@bob " goes in at index 5, giving "@ann @bob hi". The caret moves to the
        // end of the insertion only when the box was empty.
        Run($$"""
            (function(){
              var tag='@'+{{Web.Json(name)}}, v=box.value;
              var lead=v.match(/^(?:\s*@\S+(?:\s+|$))*/)[0];
              var has=lead.split(/\s+/).some(function(w){return w.toLowerCase()===tag.toLowerCase();});
              if(!has){
                var at=lead.length, ins=(at>0&&!/\s$/.test(lead)?' ':'')+tag+' ';
                box.setRangeText(ins,at,at,v.trim().length===0?'end':'preserve');
                box.dispatchEvent(new Event('input'));
              }
              box.focus();
            })()
            """);
        _web.Focus();
    }
    public void FocusBox()
    {
        // The control must hold focus before the textarea inside the page can take keyboard input.
        _web.Focus();
        Run("box.focus()");
    }
    private async Task StartAsync()
    {
        // Handlers are attached only on success. NavigationStarting cancels every navigation after
        // the first page has loaded, and new window requests are swallowed, so the box stays on
        // its own page.
        _web.CoreWebView2InitializationCompleted += (_, e) =>
        {
            if (e.IsSuccess)
            {
                _web.CoreWebView2.WebMessageReceived += HostMessage;
                _web.CoreWebView2.NavigationStarting += (_, e) => e.Cancel = _ready;
                _web.CoreWebView2.NewWindowRequested += (_, e) => e.Handled = true;
                _web.CoreWebView2.NavigationCompleted += (_, _) =>
                {
                    // Queued scripts run in the order they were handed to Run, then the queue is
                    // cleared.
                    _ready = true;
                    foreach (string s in _waiting) _web.CoreWebView2.ExecuteScriptAsync(s);
                    _waiting.Clear();
                };
            }
            else Failed?.Invoke();
        };
        try
        {
            // Web.Environment is awaited first, then the control is bound to it; any exception
            // here is reported through Failed.
            await _web.EnsureCoreWebView2Async(await Web.Environment);
            _web.NavigateToString(Web.Page(_p, Style, Script));
        }
        catch { Failed?.Invoke(); }
    }
    /// <summary>Keep an image sent from JavaScript as a file in the attachment folder</summary>
    private void SavePicture(string message)
    {
        int cut = message.IndexOf('|'), comma = message.IndexOf(',');
        // An id is needed before the first '|', with a data-URL comma after it. For
        // "p3|data:image/jpeg;base64,AAAA", cut is 2 and the comma follows base64, giving id p3
        // and extension .jpg. Any other header gives .png, matching the PNG or JPEG output of the
        // page's shrink step.
        if (cut <= 0 || comma < cut || _items.Count >= MaxPictures) return;      // eleven would be one over what the UI lets in
        string id = message[..cut];
        string ext = message[(cut + 1)..comma].Contains("image/jpeg", StringComparison.OrdinalIgnoreCase) ? ".jpg" : ".png";
        try
        {
            byte[] bytes = Convert.FromBase64String(message[(comma + 1)..]);
            Directory.CreateDirectory(AttachmentFolder);
            // The name is a local date-time stamp, a dash, the running count and the extension;
            // the name shown is the same string.
            string name = $"{DateTime.Now:yyyyMMdd-HHmmss}-{++_saved}{ext}";
            File.WriteAllBytes(Path.Combine(AttachmentFolder, name), bytes);
            _items.Add((id, name, name, true));
        }
        catch (Exception e) when (e is FormatException or IOException or UnauthorizedAccessException)
        {
            Run("failPic(" + Web.Json(id) + ")");
        }
    }
    /// <summary>Keep a dropped or pasted file in the message's folder, where every model that takes files can reach it</summary>
    private void SaveFile(string message)
    {
        // The message is id|name|data URL, and the page swaps any '|' in the name for '-', so the
        // second '|' ends the name. For "p4|notes.txt|data:text/plain;base64,QQ==", a is 2 and b
        // is 12. The comma is searched for after b, so a comma inside the name cannot cut it
        // short.
        int a = message.IndexOf('|'), b = a < 0 ? -1 : message.IndexOf('|', a + 1), comma = b < 0 ? -1 : message.IndexOf(',', b);
        if (a <= 0 || b < 0 || comma < 0 || _items.Count >= MaxPictures) return;
        string id = message[..a], name = message[(a + 1)..b];
        try
        {
            byte[] bytes = Convert.FromBase64String(message[(comma + 1)..]);
            Directory.CreateDirectory(AttachmentFolder);
            // The stored name goes through Attachments.SafeName, while _items keeps the original
            // name for display.
            string file = $"{DateTime.Now:yyyyMMdd-HHmmss}-{++_saved}-{IxteVia.Attachments.SafeName(name)}";
            File.WriteAllBytes(Path.Combine(AttachmentFolder, file), bytes);
            _items.Add((id, file, name, false));
        }
        catch (Exception e) when (e is FormatException or IOException or UnauthorizedAccessException)
        {
            Run("failPic(" + Web.Json(id) + ")");
        }
    }
    private void RemovePicture(string id)
    {
        // Unknown ids are ignored; a chip whose save failed was never added, so removing it
        // changes nothing here.
        int i = _items.FindIndex(p => p.ClientId == id);
        if (i < 0) return;
        // When the delete throws IOException, the entry is still dropped from the list.
        try { File.Delete(Path.Combine(AttachmentFolder, _items[i].File)); } catch (IOException) { }
        _items.RemoveAt(i);
    }
    private void Run(string script)
    {
        // Before the page loads, scripts are queued rather than lost, so Text, ClearText and the
        // others can be called right after construction.
        if (_ready) _web.CoreWebView2.ExecuteScriptAsync(script);
        else _waiting.Add(script);
    }
    /// <summary>📎: the app's own Open dialog; each file chosen is handed to the page through hostFile</summary>
    private void PickFiles()
    {
        var ext = IxteVia.Attachments.Accepted.ToList();
        // The filter pattern puts a star before each accepted extension and joins them with
        // semicolons; for example, .pdf and .txt give *.pdf;*.txt.
        string pattern = string.Join(";", ext.Select(e => "*" + e));
        using var dialog = new OpenFileDialog
        {
            Title = "Attach pictures or files",
            Multiselect = true,
            Filter = $"Pictures and files ({string.Join(", ", ext)})|{pattern}|All files (*.*)|*.*",
        };
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
        // At most MaxPictures files are taken from one pick, and the page checks its count again
        // as each file arrives.
        foreach (string file in dialog.FileNames.Take(MaxPictures))
        {
            string name = Path.GetFileName(file);
            byte[] bytes;
            try
            {
                // The size is checked before reading, so an oversized file is never loaded; the
                // note appears through the page's say.
                if (new FileInfo(file).Length > MaxBytes)
                {
                    Run("say(" + Web.Json($"Not attached: {name} (over 25 MB).") + ")");
                    continue;
                }
                bytes = File.ReadAllBytes(file);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Run("say(" + Web.Json($"Not attached: {name} ({e.Message})") + ")");
                continue;
            }
            // Only the common picture types get an image MIME type, so the page shrinks them and
            // posts image:. Everything else is posted as a file and must pass the page's extension
            // check.
            string type = Path.GetExtension(file).ToLowerInvariant() switch
            {
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".gif" => "image/gif",
                ".webp" => "image/webp",
                _ => "application/octet-stream",
            };
            // hostFile turns the base64 back into bytes and a File, then sends it down the same
            // add path as a dropped file.
            Run($"hostFile({Web.Json(name)},{Web.Json(type)},{Web.Json(Convert.ToBase64String(bytes))})");
        }
    }
    private void HostMessage(object? _, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // A non-string message becomes empty and matches no branch.
        string m = e.TryGetWebMessageAsString() ?? "";
        // send: carries the final text, which is stored before SendRequested fires so that
        // handlers can read it through Text. Each slice skips exactly its prefix, for example 5
        // characters for send:.
        if (m.StartsWith("send:", StringComparison.Ordinal)) { _text = m[5..]; SendRequested?.Invoke(); }
        else if (m.StartsWith("text:", StringComparison.Ordinal)) _text = m[5..];
        else if (m.StartsWith("image:", StringComparison.Ordinal)) SavePicture(m[6..]);
        else if (m.StartsWith("file:", StringComparison.Ordinal)) SaveFile(m[5..]);
        else if (m.StartsWith("remove:", StringComparison.Ordinal)) RemovePicture(m[7..]);
        else if (m.StartsWith("tall:", StringComparison.Ordinal)) TallChanged?.Invoke(m == "tall:1");
        else if (m == "pick") BeginInvoke(PickFiles);                  // the dialog after the message, off the web control
    }
}
