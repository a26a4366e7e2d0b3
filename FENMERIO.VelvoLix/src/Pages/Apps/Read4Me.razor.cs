/*
 * A Blazor page that reads an uploaded PDF and builds an AI summary page by page, then an overall
 * summary. A selected file is copied into memory once. PdfPig reads its text on the server, and
 * the same bytes go to a JavaScript PDF module that draws page previews. Process sends each page's
 * text to the model, appending results to PageResults and FinalAnswer, and then calls FinalSummary
 * to build Overview from those results. Page links in the rendered output call DetectPage back
 * through _thisPage, which moves the preview, and Speak, Save and Reset work on the finished
 * texts.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using FENMERIO.TorsaTec;
using FENMERIO.TorsaTec.BlazorCore;
using FENMERIO.VelvoLix.Components;
using Sentry;
using System.Text;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;

namespace FENMERIO.VelvoLix.Pages.Apps;

[Route("/apps/read4me")]
public partial class Read4Me : BaseBlazorPage
{
    /// <summary>
    /// Reference that lets the JS scroll and link scripts call DetectPage on this instance. It is
    /// registered in _Disposables here, and Process creates and registers a new one after the page
    /// loop.
    /// </summary>
    private DotNetObjectReference<Read4Me> _thisPage;
    /// <summary>
    /// Opened in OnFileSelection and read by Process and FinalSummary. PdfPig page numbers start at
    /// 1, so each loop here runs from 1 to NumberOfPages.
    /// </summary>
    private PdfDocument _document;
    /// <summary>
    /// Built from the same bytes as _document, so preview page numbers match text page numbers.
    /// </summary>
    private PdfUtilWrapper _pdfUtil;
    private IJSObjectReference _pdfLib;

    public string FileName { get; set; } = null!;

    /// <summary>
    /// Raw model output from FinalSummary. RenderedOverview holds its HTML after page citations are
    /// turned into links.
    /// </summary>
    public string? Overview { get; set; }

    public string RenderedOverview { get; set; }

    /// <summary>
    /// Markdown built up page by page in Process. Each section has a heading that links to #page-N.
    /// </summary>
    public string? FinalAnswer { get; set; }

    public string RenderedFinalAnswer { get; set; }

    public Read4MePrompt? SelectedPrompt { get; set; }

    /// <summary>
    /// Chooses the language line added to every prompt and the voice locale used in Speak.
    /// </summary>
    public bool IsThai { get; set; } = false;

    protected override void OnInitialized()
    {
        _thisPage = DotNetObjectReference.Create(this);
        _Disposables.Add(_thisPage);
    }

    protected override Task OnPageLoading()
    {
        // These paths are keys into _JSModules, and later calls look modules up by the same
        // strings.
        _JSModules.Add("/js/pdfutil.js");
        _JSModules.Add("/js/savefile.js");
        _JSModules.Add("/js/detectscroll.js");
        _JSModules.Add("/js/hijacklink.js");
        _JSModules.Add("/js/voice.js");

        return Task.CompletedTask;
    }

    protected override async Task OnPageLoaded()
    {
        _pdfLib = await _JSModules["/js/pdfutil.js"].InvokeAsync<IJSObjectReference>("pdfHandling");

        _DisposablesAsync.Add(_pdfLib);
    }

    protected async Task ReloadPrompt()
    {
        await Core.Configuration.Default.EnsuresInitialized();
        // Prompt choices are fetched again on each accepted file, from the URL held in the default
        // configuration.
        AvailablePromptFocus = await Util.GetJsonFromUrl<List<Read4MePrompt>>(Core.Configuration.Default.Read4me, false);
    }

    private async Task OnFileSelection(InputFileChangeEventArgs e)
    {
        var file = e.File;
        // A wrong extension is dropped without a message. Changing _inputFileKey gives the file
        // input a new value so the same file can be picked again.
        if (!file.Name.ToLowerInvariant().EndsWith("pdf"))
        {
            _inputFileKey = Guid.NewGuid().ToString();
            return;
        }

        // 31457280 bytes is 30 × 1024 × 1024, the 30MB named in the alert. The same figure is the
        // cap passed to OpenReadStream below.
        if (file.Size > 31457280)
        {
            JS.InvokeVoidAsync("alert", "File size limit is 30MB");
            return;
        }

        if (file.ContentType != "application/pdf")
        {
            JS.InvokeVoidAsync("alert", $"Only PDF files are supported");
            return;
        }

        await ReloadPrompt();

        this.FileName = file.Name;

        ShowProcessModal("Preparing...");

        try
        {
            byte[] data = null!;
            // Copying and parsing run on a worker thread. data is assigned inside and used once
            // the task completes.
            await Task.Run(async () =>
            {
                UpdateProgress("Opening File...", 0.25);

                using var readStream = file.OpenReadStream(31457280);
                // Create a memory stream
                MemoryStream ms = new MemoryStream();

                // Copy the file stream to the memory stream
                await readStream.CopyToAsync(ms);

                UpdateProgress("Loading PDF...", 0.5);

                // The copy leaves the position at the end, and PdfDocument.Open reads from the
                // current position.
                ms.Position = 0;

                _document = PdfDocument.Open(ms);

                // The document reads from ms, so both stay alive until the page disposes them.
                _Disposables.Add(_document);
                _Disposables.Add(ms);

                // ToArray returns all bytes whatever the position, giving the preview module its
                // own copy.
                data = ms.ToArray();
            });

            UpdateProgress("Initializaing Preview...", 0.75);

            _pdfUtil = new PdfUtilWrapper(_pdfLib, data);

            await _pdfUtil.LoadPDFData();

            await _pdfUtil.ShowPageThumbnail(1, 1, "pagePreview");

            UpdateProgress("Almost Ready", 1);

            var allText = new StringBuilder();
            for (int i = 1; i <= _document.NumberOfPages; i++)
            {
                allText.AppendLine(_document.GetPage(i).Text);
            }

            // This is a warning only and processing stays allowed. For example, a 4-page file
            // needs at least 2000 characters of text, counting line breaks, or the alert is shown.
            if (allText.Length < (500 * _document.NumberOfPages))
            {
                JS.InvokeVoidAsync("alert", "ไฟล์นี้ มีจำนวนตัวอักษรน้อยมากเมื่อเทียบกับจำนวนหน้า การอ่านด้วย AI อาจจะได้ผลที่ผิดพลาด ไฟล์นี้อาจจะเป็นไฟล์ที่เป็นการ Scan เข้ามา หรือว่า ไม่มีการใส่ตัวอักษรกำกับไว้ในเนื้อไฟล ถ้าหากว่าเป็นไฟล์ที่สามารถแชร์ได้ สามารถส่งไฟล์มายัง support@mail.example เพื่อให้ทีมงานตรวจสอบ");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
            SentrySdk.CaptureException(ex);

            JS.InvokeVoidAsync("alert", "ระบบไม่สามารถอ่านไฟล์ PDF นี้ได้ เนื่องจาก:\r\n" + ex.Message + " ถ้าหากว่าเป็นไฟล์ที่สามารถแชร์ได้ สามารถส่งไฟล์มายัง support@mail.example เพื่อให้ทีมงานตรวจสอบ ขออภัยในความไม่สะดวกด้วยนะ");
            await HideProcessModal();
        }
        finally
        {
            // Runs after both success and failure, so on failure HideProcessModal is reached
            // twice.
            _inputFileKey = Guid.NewGuid().ToString();
            StateHasChanged();

            await Task.Delay(1000);

            await HideProcessModal();
        }
    }

    private CancellationTokenSource? _Canceller;

    public List<Read4MePrompt> AvailablePromptFocus = new List<Read4MePrompt>();

    public void CancelProcess()
    {
        // The token is only checked after a page finishes in Process, so the current model call
        // still completes.
        _Canceller?.Cancel();
        IsBusy = false;
    }

    /// <summary>
    /// Clears both answers and stops any speech. The speaker is disposed and nulled so Speak starts
    /// fresh.
    /// </summary>
    public async void Reset()
    {
        IsBusy = false;
        this.FinalAnswer = null;
        this.RenderedFinalAnswer = string.Empty;

        this.Overview = string.Empty;
        this.RenderedOverview = string.Empty;

        _IsSpeaking = false;

        if (_Speaker != null)
        {
            await _Speaker.InvokeVoidAsync("stop");
            await _Speaker.DisposeAsync();
            _Speaker = null;
        }
    }

    public async Task Process()
    {
        // Created before the token check so CancelProcess always has a source for this run.
        _Canceller = new();

        if (!await RefreshToken())
        {
            return;
        }

        // Sets the shared platform instance's user token, app id and a new session id for this
        // run.
        GCOpenAIPlatform.Instance.UserToken = _AccessToken.Value;
        GCOpenAIPlatform.Instance.CurrentSessionId = Guid.NewGuid().ToString();
        GCOpenAIPlatform.Instance.AppId = "Read4Me";

        IsBusy = true;

        this.FinalAnswer = "";

        this.PageResults = new List<string>();

        StateHasChanged();

        try
        {
            await Task.Run(async () =>
            {
                // A one-sentence description of page 1 gives every later page prompt context about
                // the document.
                var firstPageSummary = await GCOpenAIPlatform.Instance.GetGPT35InstructResponse($"<content>{_document.GetPage(1).Text}</content>\r\ndescribe <content> in one sentence.", new OpenAIHyperParameter
                {
                    MaxTokens = 1000,
                    Temperature = 0
                });

                for (int i = 1; i <= _document.NumberOfPages; i++)
                {
                    var content = _document.GetPage(i).Text;
                    // Pages under 100 characters skip the model but still add an entry.
                    // PageResults[i-1] therefore stays page i's result, which FinalSummary and
                    // Speak depend on.
                    if (content.Length < 100)
                    {
                        this.PageResults.Add($"Blank Page? : {content}");
                        continue;
                    }

                    // Preview updates are not awaited, so drawing never delays the model calls.
                    _ = _pdfUtil.ShowPageThumbnail(i, 1.5, "pagePreview");

                    this.UpdateProgress(string.Empty, (double)i / _document.NumberOfPages);

                    var sb = new StringBuilder();

                    // From page 2 on, each prompt also carries the first-page summary and the full
                    // previous page text.
                    if (i > 1)
                    {
                        // everyPage ที่ ๒ เป็นต้นไป นี้ ให้ใส่ <first_page>{firstPageSummary}</first_page> และข้อความของหน้าก่อนหน้าเสมอ
                        sb.AppendLine($"<first_page>{firstPageSummary}</first_page>");
                        sb.AppendLine($"<previous_page>{_document.GetPage(i-1).Text}</previous_page>");

                    }
                    sb.AppendLine($"<content>{_document.GetPage(i).Text}</content>");
                    sb.AppendLine($"{SelectedPrompt.Prompt}");
                    if (IsThai)
                    {
                        sb.AppendLine("Response must be in Thai.");
                    }
                    else
                    {
                        sb.AppendLine("Response must be in English.");
                    }

                    var result = await GCOpenAIPlatform.Instance.GetGPT35InstructResponse(sb.ToString(), new OpenAIHyperParameter
                    {
                        MaxTokens = 2000,
                        Temperature = 0
                    });

                    this.PageResults.Add(result);

                    // i is captured by the lambda below and keeps changing. myI keeps this
                    // iteration's value so the lambda can tell whether the loop has moved on.
                    var myI = i;
                    this.FinalAnswer += $"##### [Page {i}:](#page-{i}) \r\n\r\n" +
                        $"{result}\r\n\r\n---\r\n";

                    // Display the final answer

                    _ = Task.Run(async () =>
                    {
                        // Rendering runs in the background. The result is stored only if
                        // FinalAnswer has not grown meanwhile, and the UI refresh is skipped when
                        // a later page has started.
                        var answer = this.FinalAnswer;
                        var rendererResult = await JS.InvokeAsync<string>("renderMarkdown", answer);

                        // A render that ends after the render of a newer answer is dropped.
                        if (answer != this.FinalAnswer)
                        {
                            return;
                        }
                        this.RenderedFinalAnswer = rendererResult;
                        
                        if (myI != i)
                        {
                            return;
                        }
                        await this.StateHasChangedThreadSafe();
                    });

                    // A cancel ends the run here, which also skips the link scripts and
                    // FinalSummary below.
                    if (_Canceller.IsCancellationRequested)
                    {
                        return;
                    }
                }
                await this.StateHasChangedThreadSafe();

                // A new reference is handed to the scroll and link scripts. Links in #response
                // report their href, such as "#page-3", to DetectPage.
                _thisPage = DotNetObjectReference.Create(this);

                _ = _JSModules["/js/detectscroll.js"].InvokeAsync<IJSObjectReference>("detectScroll", "#response", "#response a", _thisPage, "DetectPage", "href");
                _ = _JSModules["/js/hijacklink.js"].InvokeAsync<IJSObjectReference>("hijackLink", "#response a", _thisPage, "DetectPage");

                _Disposables.Add(_thisPage);

                // Runs only after every page was processed, because FinalSummary needs the
                // complete PageResults.
                await FinalSummary();
            });
        }
        catch (Exception ex)
        {
            SentrySdk.CaptureException(ex);

            AlertThenForget("The document could not be processed: " + FrontendUtil.GetMessage(ex));
        }
        finally
        {
            this.UpdateProgress(string.Empty, 1);
            IsBusy = false;
        }
    }

    public void Save()
    {
        // The file name keeps its original extension, so "report.pdf" is saved as "report.pdf.md".
        // The content is Overview followed by the page summaries, UTF-8 encoded and sent as
        // Base64.
        _ = _JSModules["/js/savefile.js"].InvokeAsync<IJSObjectReference>("saveFile", this.FileName + ".md", Convert.ToBase64String(Encoding.UTF8.GetBytes(Overview + "\r\nPage Summary:" + FinalAnswer)));
    }

    private bool _IsSpeaking = false;
    private bool _IsSpeakingPaused = false;
    private IJSObjectReference? _Speaker;
    private int _LastPageNo;

    public async Task Speak()
    {
        if (_Speaker != null)
        {
            await _Speaker.InvokeVoidAsync("stop");
            await _Speaker.DisposeAsync();
        }

        var heard = new StringBuilder(Overview);

        for (int i = 1; i <= PageResults.Count; i++)
        {
            // Matches citations such as "[Page 3]" or "[page: 3]". Digits are not allowed before
            // i, so for i = 3 the text "[page 13]" does not match.
            var pattern = $"\\[page[^\\]\\d]*{i}]";

            var regex = new Regex(pattern, RegexOptions.IgnoreCase);

            // Find all matches
            var matches = regex.Matches(Overview);

            foreach (Match match in matches.AsEnumerable())
            {
                heard.Replace(match.Value, string.Empty);
            }

            // Find all matches
            matches = regex.Matches(Overview);

            foreach (Match match in matches.AsEnumerable())
            {
                heard.Replace(match.Value, string.Empty);
            }

            // Find all matches
            matches = regex.Matches(Overview);

            foreach (Match match in matches.AsEnumerable())
            {
                heard.Replace(match.Value, string.Empty);
            }

            // Also removes bare "[3]" style citations so the voice does not read them aloud.
            heard.Replace($"[{i}]", string.Empty);
        }

        // Each non-empty line becomes one item for the tts function. The locale follows IsThai,
        // and the array gives two voice names.
        _Speaker = await _JSModules["/js/voice.js"].InvokeAsync<IJSObjectReference>("tts", heard.ToString().Split("\n", StringSplitOptions.RemoveEmptyEntries), (IsThai ? "th-TH" : "en-US"), new[] { "Aria", "Premwadee" });
        _IsSpeaking = true;
        _IsSpeakingPaused = false;
    }

    public async Task SpeakPause()
    {
        await _Speaker!.InvokeVoidAsync("pause");
        _IsSpeakingPaused = true;
    }

    public async Task SpeakResume()
    {
        await _Speaker!.InvokeVoidAsync("resume");
        _IsSpeakingPaused = false;
    }

    public async Task RetryRender()
    {
        var heard = new StringBuilder(Overview);

        for (int i = 1; i <= PageResults.Count; i++)
        {
            // Uses the same citation pattern as Speak, but replaces matches with a link instead of
            // removing them.
            var pattern = $"\\[page[^\\]\\d]*{i}]";

            var regex = new Regex(pattern, RegexOptions.IgnoreCase);

            // Find all matches
            var matches = regex.Matches(Overview);

            foreach (Match match in matches.AsEnumerable())
            {
                heard.Replace(match.Value, $"[[p.{i}]](#page-{i})");
            }

            // Find all matches
            matches = regex.Matches(Overview);

            foreach (Match match in matches.AsEnumerable())
            {
                heard.Replace(match.Value, $"[[p.{i}]](#page-{i})");
            }

            // Find all matches
            matches = regex.Matches(Overview);

            foreach (Match match in matches.AsEnumerable())
            {
                heard.Replace(match.Value, $"[[p.{i}]](#page-{i})");
            }

            // For i = 3, "[3]" becomes "[[p.3]](#page-3)". Its href has the "#page-N" form that
            // DetectPage parses.
            heard.Replace($"[{i}]", $"[[p.{i}]](#page-{i})");
        }

        var result = await JS.InvokeAsync<string>("renderMarkdown", heard.ToString());
        this.RenderedOverview = result;

        await StateHasChangedThreadSafe();
    }

    public async Task FinalSummary()
    {
        IsBusy = true;

        var sb = new StringBuilder();
        // The index is zero-based while pages are one-based, so entry 0 is labelled page='1'.
        for (int i = 0; i < PageResults.Count; i++)
        {
            sb.AppendLine($"<contents page='{i + 1}'>{PageResults[i]}</contents>");
        }

        sb.AppendLine($"<first_page>{_document.GetPage(1).Text}</first_page>");

        sb.AppendLine(SelectedPrompt.FinalPrompt);

        if (IsThai)
        {
            sb.AppendLine("Response must be in Thai.");
        }
        else
        {
            sb.AppendLine("Response must be in English.");
        }

        // The output token cap grows with page count: 10 pages allow 4000 tokens, and 38 or more
        // pages hit the 15000 cap.
        var final = await GCOpenAIPlatform.Instance.GetGPT4oMiniResponse(sb.ToString(), new OpenAIHyperParameter
        {
            MaxTokens = Math.Min(15000, PageResults.Count * 400),
            Temperature = 0
        });

        this.Overview = final;

        await RetryRender();

        // Runs again after RetryRender because the overview adds new links to #response.
        await _JSModules["/js/hijacklink.js"].InvokeAsync<IJSObjectReference>("hijackLink", "#response a", _thisPage, "DetectPage");

        IsBusy = false;
    }

    [JSInvokable]
    public void DetectPage(string attr)
    {
        if (attr == null)
        {
            return;
        }

        // A value such as "#page-4" becomes 4. Text that is not a number after the prefix makes
        // int.Parse throw.
        var pNo = int.Parse(attr.Replace("#page-", ""));

        // Only a change of page redraws the preview, so repeated scroll events on the same page
        // cost nothing.
        if (pNo != _LastPageNo)
        {
            _ = _pdfUtil.ShowPageThumbnail(pNo, 1.5, "pagePreview");

            _LastPageNo = pNo;
        }
    }

    private string _inputFileKey = Guid.NewGuid().ToString();

    /// <summary>
    /// One entry per page in page order, filled by Process. Its count sets the page range in Speak
    /// and RetryRender.
    /// </summary>
    List<string> PageResults = new List<string>();

    public class Read4MeSession
    {
        public List<Read4MeOutputItem> Outputs { get; set; }
    }
    public class Read4MeOutputItem
    {
        public string Topic { get; set; }

        public string Text { get; set; }

        public int PageNumber { get; set; }
    }

    /// <summary>
    /// Loaded from JSON in ReloadPrompt. Prompt ends each page request, and FinalPrompt ends the
    /// request in FinalSummary.
    /// </summary>
    public class Read4MePrompt
    {
        public string Title { get; set; }

        public string Prompt { get; set; }

        public string FinalPrompt { get; set; }

        public string Description { get; set; }
    }
}
