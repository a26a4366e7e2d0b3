/*
 * Runs a document question-answering page: users pick or upload PDF documents, ask a question, and
 * get markdown answers with cited knowledge sources. On page load it lists the container's
 * documents and subscribes to session events. Each submitted prompt first downloads missing
 * embeddings for the selected documents, checks their version, and then runs the session search
 * and renders the answers to HTML. Uploads go through local checks, add a placeholder entry, and
 * stream the file to the platform with callbacks for confirmation, thumbnails and progress.
 * Preview and removal of knowledge sources drive a PDF frame and a modal through JavaScript
 * interop.
 */
using System.Linq;
using System.Text.Json;
using FENMERIO.TorsaTec;
using FENMERIO.TorsaTec.BlazorCore;
using FENMERIO.TorsaTec.ConsultMe;
using FENMERIO.TorsaTec.OpenAI;
using FENMERIO.TorsaTec.OpenAI.Types;
using FENMERIO.VelvoLix.Components;
using FENMERIO.VelvoLix.Core.ConsultMe;
using FENMERIO.VelvoLix.Core.ObjectModel;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using Sentry;

namespace FENMERIO.VelvoLix.Pages;

public partial class ConsultMeUnlimited : TorsaTecPage<ConsultMeSession>
{
    public override string SessionKind => "consultme";
    public override string UrlPrefix => "consultme";


    /// <summary>
    /// Tracks the rendered TypingText components; streamed tokens always go to the last one
    /// tracked.
    /// </summary>
    protected RefTracker<TypingText> _typingTexts = new();
    /// <summary>
    /// Documents listed from the container. Entries start without embeddings; an empty Embeddings
    /// list marks a document whose JSON is fetched on its first use in a prompt.
    /// </summary>
    private List<ConsultMeDocument> _AvailableDocuments = new();
    public List<ConsultMeDocument> AvailableDocuments => _AvailableDocuments;
    private List<ConsultMeDocument> _SelectedDocuments = new();
    public List<ConsultMeDocument> SelectedDocuments => _SelectedDocuments;

    bool _IsSearchMore = false;
    bool _IsContinuationSearchRequest = false;
    ConsultMeContainer _container;

    /// <summary>
    /// Colours for knowledge notes, picked by a source's position modulo 4 in GetPostItColor.
    /// </summary>
    string[] _postitColors = ["yellow", "blue", "green", "pink", "blue"];
    /// <summary>
    /// Returns a CSS class that hides an element while the session has no knowledge sources.
    /// </summary>
    public string Helper_HideIfNoNotes
    {
        get
        {
            if (ChatSession.KnowledgeSources.Count != 0)
                return "";
            return "d-none";
        }
    }

    /// <summary>
    /// Returns "disabled" when no document is selected, so the markup can turn off controls that
    /// need one.
    /// </summary>
    public string Helper_DisableIfNoSelectedDocuments
    {
        get
        {
            if (SelectedDocuments.Count == 0)
                return "disabled";
            return "";

        }
    }

    /// <summary>
    /// Set back to false after a document is deleted.
    /// </summary>
    public bool IsInManageBookMode { get; set; }
    protected override void OnInitialized()
    {
        // Registers the page's script module by path; the upload's thumbnail callback reads this
        // same key to call pdfHandling.
        _JSModules["/js/pages/consultmeunlimited.js"] = null;

        base.OnInitialized();
    }


    protected override async Task OnPageLoaded()
    {
        // Each streamed token is appended to the newest TypingText; if none is tracked yet, the
        // token is dropped.
        ChatSession.StreamingResponseReceived += resp =>
        {
            var textContainer = _typingTexts.Refs.LastOrDefault();
            if (textContainer != null)
                textContainer.PushToken(resp.Item1);
        };
        // The page draws the search's progress and the answer's TypingText as the session reports them.
        ChatSession.StateChanged += () => StateHasChangedThreadSafe();
        ChatSession.ChatPromptsChanged += () => StateHasChangedThreadSafe();

        // The selection is cleared before the list is rebuilt, so no stale entries stay selected
        // after a reload.
        _SelectedDocuments.Clear();
        await InitializeDocuments();


    }


    /// <summary>
    /// Builds one entry per document name in the container, with its file, JSON and thumbnail URLs.
    /// The display name is always forced to .pdf, e.g. "report.json" becomes "report.pdf". Only
    /// URLs are set here; the embeddings, page count, title and version come later from the JSON.
    /// </summary>
    private async Task InitializeDocuments()
    {
        _container = await GCOpenAIPlatform.Instance.GetConsultMeContainer();
        _AvailableDocuments.Clear();
        foreach (var doc in _container.Docs)
        {
            ConsultMeDocument cDoc = new();
            cDoc.JsonUrl = _container.GetJsonUrl(doc);
            cDoc.Url = _container.GetFileUrl(doc);
            cDoc.CoverUrl = _container.GetThumbUrl(doc);
            cDoc.DocFileName = Path.GetFileNameWithoutExtension(doc) + ".pdf";
            _AvailableDocuments.Add(cDoc);
        }

        StateHasChanged();
    }



    protected override async Task OnSubmittingPrompt(string userPrompt)
    {
        // Counts the selected documents that still lack embeddings; only these are downloaded.
        var needsDownload = _SelectedDocuments.Count(d => d.Embeddings.Count == 0);
        if (needsDownload > 0)
        {
            await ShowProcessModal("Downloading Documents...");
            var completed = 1;
            foreach (var doc in _SelectedDocuments.Where(d => d.Embeddings.Count == 0))
            {
                // Progress is set before each download starts, counting from 1: with two documents
                // it shows 0.5, then 1.0 while the second is fetched.
                CurrentProgress.Progress = (double)completed / needsDownload;
                StateHasChanged();
                var remoteDoc = await Util.GetJsonFromUrl<ConsultMeDocument>(doc.JsonUrl, false);
                doc.Embeddings = remoteDoc.Embeddings;
                doc.TotalPages = remoteDoc.TotalPages;
                doc.Title = remoteDoc.Title;
                doc.Version = remoteDoc.Version;
                completed++;
            }
            await HideProcessModal();
        }

        foreach (var doc in _SelectedDocuments)
        {
            // A single selected document whose version is not "2" stops the whole submission
            // before any search is run.
            if (doc.Version != "2")
            {
                Uri u = new Uri(doc.Url);
                JS.InvokeVoidAsync("alert", $"เอกสาร {Path.GetFileName(u.AbsolutePath)} ถูกสร้างด้วย AI Model เวอร์ชั่นเก่า ไม่สามารถใช้งานได้กับ AI Model ใหม่ได้ กรุณาลบ และอัพโหลดใหม่อีกครั้ง");
                return;
            }
        }
        await ChatSession.PerformSearch(userPrompt, _SelectedDocuments);
        await RenderAnswers();
    }

    /// <summary>
    /// Answers are markdown, and their citations are markdown links, so they are shown as HTML.
    /// RenderedContent is not saved, so a reopened session is rendered again.
    /// </summary>
    private async Task RenderAnswers()
    {
        foreach (var answer in ChatSession.ChatPrompts.Where(p => p.Role == "assistant"))
        {
            answer.RenderedContent = await JS.InvokeAsync<string>("renderMarkdown", answer.Content);
        }
    }

    /// <summary>
    /// A loaded session has no RenderedContent, so its answers are rendered again here.
    /// </summary>
    protected override Task OnSessionLoaded() => RenderAnswers();





    protected override Task<ConsultMeSession> OnSessionCreating() 
        => Task.FromResult(new ConsultMeSession(GCOpenAIPlatform.Instance, "gpt-35-turbo"));
        



    private KnowledgeSource? _selectedKnowledge;
    /// <summary>
    /// Shows a knowledge source's PDF page in the #referencePDF frame. When the container has a SAS
    /// token and the stored URL has a query, that query is replaced with the token and written back
    /// to both SourceDocument and SourceScope. The frame is blanked, then after one second given
    /// the new URL, so it loads again even when the URL is the same.
    /// </summary>
    public async void Preview(KnowledgeSource knowledge)
    {
        _selectedKnowledge = knowledge;

        if (_selectedKnowledge.SourceDocument["Url"] != null)
        {
            if (!string.IsNullOrEmpty(_container.SASToken))
            {
                Uri uri = new Uri(_selectedKnowledge?.SourceDocument["Url"].ToString());
                if (!string.IsNullOrEmpty(uri.Query))
                {
                    var urlWithToken = uri.OriginalString.Replace(uri.Query, _container.SASToken ?? "");
                    _selectedKnowledge.SourceDocument["Url"] = urlWithToken;
                    _selectedKnowledge.SourceScope = urlWithToken;
                }
            }
        }


        StateHasChanged();
        // The stored page is zero-based and the #page fragment is one-based: Page 4 becomes
        // "#page=5".
        var url = $"{_selectedKnowledge?.SourceDocument["Url"]}#page={(int)_selectedKnowledge?.SourceDocument["Page"] + 1}";
        await JS.InvokeVoidAsync("eval", $$$"""$('#referencePDF').attr('src', "about:blank" ); """);

        await Task.Delay(1000);
        // The URL is JSON-serialised so it goes into the evaluated script as a quoted string
        // literal.
        await JS.InvokeVoidAsync("eval", $$$"""$('#referencePDF').attr('src', {{{JsonSerializer.Serialize(url)}}} ); """);
    }

    [JSInvokable]
    public async void PreviewFromJS(string knowledgeKey)
    {
        var knowledge = ChatSession.KnowledgeSources.FirstOrDefault(k => k.SourceId == knowledgeKey);
        if (knowledge == null)
            return;
        Preview(knowledge);


    }



    /// <summary>
    /// Asks for confirmation, hides the knowledge modal and waits a second before removing the
    /// source, then saves the session.
    /// </summary>
    public async void RemoveKnowledge(KnowledgeSource knowledge)
    {
        var confirm = await JS.InvokeAsync<bool>("confirm", $"Discard this knowledge?");
        if (!confirm) return;

        await JS.InvokeVoidAsync("eval", "bootstrap.Modal.getOrCreateInstance(document.getElementById('knowledgeModal')).hide()");
        await Task.Delay(1000);
        _selectedKnowledge = null;
        ChatSession.KnowledgeSources.Remove(knowledge);
        StateHasChanged();
        SaveSession();

    }


    /// <summary>
    /// Runs the search again with the prompt placed just before the given message, found by
    /// reference. It does nothing when no document is selected, when the message is first or not
    /// found, or when that prompt is empty. Both search flags are set before resubmitting.
    /// </summary>
    public void Continuation(OpenAIChatMessage message)
    {
        if (_SelectedDocuments.Count == 0)
            return;
        var prevQuery = string.Empty;
        for (int i = 0; i < ChatSession.ChatPrompts.Count - 1; i++)
        {
            if (ReferenceEquals(ChatSession.ChatPrompts[i + 1], message))
            {
                prevQuery = ChatSession.ChatPrompts[i].Content;
                break;
            }
        }

        if (string.IsNullOrEmpty(prevQuery))
            return;

        _IsSearchMore = true;
        _IsContinuationSearchRequest = true;
        SubmitPrompt(prevQuery);
    }

    public string GetPostItColor(KnowledgeSource k)
        => _postitColors[ChatSession.KnowledgeSources.IndexOf(k) % 4];



    public void ToggleSelectedDocument(ConsultMeDocument doc)
    {
        if (_SelectedDocuments.Contains(doc))
        {
            _SelectedDocuments.Remove(doc);
            StateHasChanged();
            return;
        }
        _SelectedDocuments.Add(doc);
        StateHasChanged();
    }

    /// <summary>
    /// After confirmation, asks the platform to delete the file with progress reporting. Only then
    /// is it removed from both lists and manage mode turned off.
    /// </summary>
    public async Task DeleteDocument(ConsultMeDocument doc)
    {
        var confirm = await JS.InvokeAsync<bool>("confirm", "Do you want want to delete " + doc.DocFileName);
        if (!confirm) return;

        await ShowProcessModal("Preparing...");
        await FENMERIO.TorsaTec.GCOpenAIPlatform.Instance.DeleteConsultMeDocument(doc.DocFileName, UpdateProgress);
        await Task.Delay(1000);
        _SelectedDocuments.Remove(doc);
        _AvailableDocuments.Remove(doc);
        IsInManageBookMode = false;
        await HideProcessModal();
        StateHasChanged();
    }
    public string Helper_IsDocumentSelected(ConsultMeDocument doc)
    {
        if (_SelectedDocuments.Contains(doc))
            return "selected";
        return "";
    }



    #region Upload  

    /// <summary>
    /// Regenerated after each completed upload attempt and after a file whose name does not end in
    /// "pdf".
    /// </summary>
    string _inputFileKey = Guid.NewGuid().ToString();

    private async Task OnFileSelection(InputFileChangeEventArgs e)
    {
        var file = e.File;

        // The extension check ignores case, so "REPORT.PDF" passes.
        if (!file.Name.ToLowerInvariant().EndsWith("pdf"))
        {
            _inputFileKey = Guid.NewGuid().ToString();
            return;
        }

        // 31457280 bytes is 30 × 1024 × 1024, the 30MB given in the alert; the same limit is
        // passed to OpenReadStream.
        if (file.Size > 31457280L)
        {
            JS.InvokeVoidAsync("alert", "File size limit is 30MB");
            return;
        }

        if (file.ContentType != "application/pdf")
        {
            JS.InvokeVoidAsync("alert", "Only PDF files are supported");
            return;
        }

        // File names may hold only ASCII letters, digits, '_', '-', space and '.'.
        if (!file.Name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_' || c == '-' || c == ' ' || c == '.'))
        {
            JS.InvokeVoidAsync("alert", "ชื่อไฟล์ ไม่สามารถมีตัวอักษรพิเศษได้ กรุณา Rename ชื่อไฟล์ ก่อนอัพโหลด");
            return;
        }

        await ShowProcessModal("Prepaing...");


        var previewDataUri = string.Empty;
        ConsultMeDocument newDoc = new ConsultMeDocument();
        // The JSON name is built from the file name, e.g. "a b.pdf" becomes "a b.json"; Url and
        // JsonUrl both come from it.
        var embeeddingFile = Path.GetFileNameWithoutExtension(file.Name) + ".json";

        newDoc.Url = _container.GetFileUrl(embeeddingFile);
        newDoc.JsonUrl = _container.GetJsonUrl(embeeddingFile);
        newDoc.DocFileName = file.Name;
        newDoc.CoverUrl = "/images/thinking.gif";
        newDoc.Version = "2";

        StateHasChanged();
        // The placeholder, with the thinking gif as its cover, shows in the list during the upload
        // and is removed on failure.
        _AvailableDocuments.Add(newDoc);


        try
        {
            // The file is copied into memory in full before the upload, inside Task.Run.
            await Task.Run(async () =>
            {
                using var readStream = file.OpenReadStream(31457280L);
                using MemoryStream ms = new MemoryStream();
                await readStream.CopyToAsync(ms);
                await GCOpenAIPlatform.Instance.UploadConsultMeDocument(
                    file.Name, ms,
                    confirmContinue: async message => await JS.InvokeAsync<bool>("confirm", message),
                    renderThumbnail: async url =>
                    {
                        var c = await GCOpenAIPlatform.Instance.GetConsultMeContainer();
                        var fileurl = c.GetFileUrl(file.Name);
                        // The page module's pdfHandling object renders a thumbnail of the uploaded
                        // file and returns it as a data URI.
                        previewDataUri = await (await _JSModules["/js/pages/consultmeunlimited.js"].InvokeAsync<IJSObjectReference>("pdfHandling")).InvokeAsync<string>("generateThumbnail", fileurl);
                        // Skips past ";base64,". If the marker is missing, IndexOf gives -1, so
                        // imgBase is 7 and decoding starts at the eighth character.
                        int imgBase = previewDataUri.IndexOf($";base64,") + $";base64,".Length;
                        var imageData = new byte[0];
                        try
                        {
                            imageData = Convert.FromBase64String(previewDataUri.Substring(imgBase));
                        }
                        catch (Exception)
                        {
                            // When decoding fails, the start of the data URI (at most 50
                            // characters) is logged and an empty byte array is returned instead of
                            // a cover.
                            SentrySdk.AddBreadcrumb("Cover data", data: Util.GetDict(
                                    (imgBase, previewDataUri.Substring(0, Math.Min(50, previewDataUri.Length)))
                                ));
                            SentrySdk.CaptureMessage("Could not generate cover");
                        }
                        return imageData;
                    },
                    progressUpdate: UpdateProgress
                );
            });


            // The cover is set only after the upload completes, to the data URI from the thumbnail
            // callback.
            newDoc.CoverUrl = previewDataUri;
        }
        catch (Exception ex)
        {
            _AvailableDocuments.Remove(newDoc);
            StateHasChanged();
            Console.WriteLine(ex.Message);
            SentrySdk.CaptureException(ex);
            JS.InvokeVoidAsync("alert", $"ระบบไม่สามารถอ่านไฟล์ PDF นี้ได้ เนื่องจาก:\r\n{ex.Message} ถ้าหากว่าเป็นไฟล์ที่สามารถแชร์ได้ สามารถส่งไฟล์มายัง docsupport@company.example เพื่อให้ทีมงานตรวจสอบ ขออภัยในความไม่สะดวกด้วยนะ");
            await HideProcessModal();
        }
        finally
        {
            _inputFileKey = Guid.NewGuid().ToString();
            // A failure reported through progress, rather than thrown, also removes the
            // placeholder.
            if (CurrentProgress.IsError)
                _AvailableDocuments.Remove(newDoc);
            StateHasChanged();
            await HideProcessModal();
        }
    }

    #endregion



    /// <summary>
    /// Counts tokens for each knowledge source's summary, or its full text when there is no
    /// summary, plus user prompts only; assistant replies are not counted.
    /// </summary>
    public int CountTokens()
    {
        var promptTokens = ChatSession.KnowledgeSources.Sum(k => GenAI.CountTokens(k.KnowledgeSummary ?? k.Knowledge));
        var chatTokens = ChatSession.ChatPrompts.Where(p => p.Role == "user").Sum(p => GenAI.CountTokens(p.Content));
        return promptTokens + chatTokens;
    }

    /// <summary>
    /// Returns a fraction, not a percentage: 13107 tokens gives 13107 / 131072 = 0.1. It returns 0
    /// when the session has no model.
    /// </summary>
    public double TokenPercentage()
    {
        var usedTokens = CountTokens();
        if (string.IsNullOrEmpty(ChatSession.Model)) return 0;
        return usedTokens / 131072d;
    }


}
