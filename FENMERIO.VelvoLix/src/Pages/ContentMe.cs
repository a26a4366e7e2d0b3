/*
 * A Blazor page where the user picks knowledge sources, asks questions over them and reads
 * streamed, cited answers, kept as a session that can be reopened by id. While loading, it fetches
 * the list of available sources. Once loaded, it subscribes to the session's events, so streamed
 * tokens reach the live TypingText and any progress redraws the page. A submitted prompt becomes
 * either a new search or a follow-up question, depending on whether the session already has an
 * answer and on a one-shot search-more flag; afterwards every assistant reply is turned from
 * markdown into HTML through a JavaScript call. The render tree draws the chat, the session list,
 * the input box and two modals, which share the selected reference and the chosen sources as their
 * state.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Newtonsoft.Json.Linq;
using FENMERIO.TorsaTec;
using FENMERIO.TorsaTec.BlazorCore;
using FENMERIO.TorsaTec.Cube;
using FENMERIO.TorsaTec.OpenAI;
using FENMERIO.TorsaTec.OpenAI.Types;
using FENMERIO.VelvoLix.Components;
using FENMERIO.VelvoLix.Core;
using FENMERIO.VelvoLix.Core.ObjectModel;
using FENMERIO.VelvoLix.Core.Search;
using FENMERIO.VelvoLix.Core.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace FENMERIO.VelvoLix.Pages
{
    [Route("/contentme")]
    [Route("/contentme/{SessionId}")]
    public class ContentMe : TorsaTecPage<VectorIndexSearchSession>
    {

        /// <summary>
        /// Collects TypingText instances that receive this tracker as a parameter in the render
        /// tree; the streaming handler reads only its last entry.
        /// </summary>
        protected RefTracker<TypingText> _typingTexts = new RefTracker<TypingText>();

        /// <summary>
        /// Runs once the session exists. The handler pushes each streamed token into the most
        /// recent TypingText. Only a prompt that is still streaming renders a TypingText, so the
        /// last tracked one belongs to the reply in progress. If none is tracked yet, the token is
        /// dropped. The page draws again whenever the session reports progress, so the answer's
        /// TypingText exists before its tokens arrive.
        /// </summary>
        protected override async Task OnPageLoaded()
        {
            ChatSession.StreamingResponseReceived += ((string, bool) resp) =>
             {
                 // Only the text half of the tuple is forwarded; the bool is ignored here. Each
                 // call pushes one token, so an answer streamed as "Hel", "lo" arrives in two
                 // pushes.
                 _typingTexts.Refs.LastOrDefault()?.PushToken(resp.Item1);
             };
            // Both handlers only ask for a redraw; the page reads everything it shows from
            // ChatSession at render time, so no data is copied here.
            ChatSession.StateChanged += () => StateHasChangedThreadSafe();
            ChatSession.ChatPromptsChanged += () => StateHasChangedThreadSafe();
            return;
        }

        /// <summary>
        /// Answers are markdown, and their citations are markdown links, so they are shown as
        /// HTML. RenderedContent is not saved, so a reopened session is rendered again.
        /// </summary>
        private async Task RenderAnswers()
        {
            // User prompts are skipped. Every assistant reply is converted again on each call,
            // even one already converted, so a chat with five answers costs five sequential
            // JavaScript round trips.
            foreach (var answer in ChatSession.ChatPrompts.Where(p => p.Role == "assistant"))
            {
                // The JavaScript function receives the raw markdown and its returned string is
                // stored as HTML, which the render tree later emits unescaped through
                // MarkupString.
                answer.RenderedContent = await JS.InvokeAsync<string>("renderMarkdown", answer.Content);
            }
        }

        /// <summary>
        /// Replies restored with a saved session carry only Content, so they are converted here
        /// before the chat shows them.
        /// </summary>
        protected override Task OnSessionLoaded() => RenderAnswers();

        protected override async Task OnPageLoading()
        {
            // Configuration must finish initializing before CubeList is read, otherwise the URL
            // below would not be ready.
            await Core.Configuration.Default.EnsuresInitialized();
            // The fetched list replaces the empty default. The source-selection modal, Preview and
            // IsSelectedKnowledgeIsDocumining all look sources up in it by Scope.
            _AvailableCubes = await Util.GetJsonFromUrl<List<CubeInfo>>(Core.Configuration.Default.CubeList, false);
        }



        /// <summary>
        /// Starts empty, so a render before the fetch completes shows an empty source modal instead
        /// of failing on null.
        /// </summary>
        List<CubeInfo> _AvailableCubes = new List<CubeInfo>();

        /// <summary>
        /// Both values equal the route segment; the session list below also builds
        /// "/contentme/{id}" links from the same text by hand, so the three must stay in step.
        /// </summary>
        public override string SessionKind => "contentme";
        public override string UrlPrefix => "contentme";

        /// <summary>
        /// Yields the CSS class "disabled" while no source is chosen; the text box, the send button
        /// and both search-more buttons add it to their class strings.
        /// </summary>
        public string Helper_DisableIfNoSource => (ChatSession.Scopes.Count == 0 ? "disabled" : "");

        /// <summary>
        /// Decision table: before any answer, always search; after an answer with the flag set,
        /// clear the flag and search; after an answer without the flag, try a follow-up and search
        /// only if that returns false.
        /// </summary>
        protected override async Task OnSubmittingPrompt(string userPrompt)
        {
            if (ChatSession.IsAlreadyAnswered)
            {
                if (_IsSearchMore)
                {
                    // The flag is cleared before the awaited search, so a second submission made
                    // during the search already takes the follow-up path.
                    _IsSearchMore = false;
                    await ChatSession.PerformSearch(userPrompt);
                }
                else
                {
                    // A false result from the follow-up falls back to a fresh search with the same
                    // prompt text, so the user still gets an answer.
                    if (!await ChatSession.FollowupQuestion(userPrompt))
                        await ChatSession.PerformSearch(userPrompt);
                }
            }
            else
            {
                await ChatSession.PerformSearch(userPrompt);
            }
            // Runs after either path so the newly finished reply, which so far has only Content,
            // gets its HTML form.
            await RenderAnswers();
        }

        protected override Task<VectorIndexSearchSession> OnSessionCreating()
        {
            // Every new session is bound to the shared platform instance and a fixed model name;
            // changing the model means changing this string.
            return Task.FromResult(new VectorIndexSearchSession(GCOpenAIPlatform.Instance, "gpt-35-turbo"));
        }


        /// <summary>
        /// Runs from a click on a reference's search icon, while Bootstrap opens the modal through
        /// the data attributes on the same element.
        /// </summary>
        public async void Preview(KnowledgeSource knowledge)
        {
            _selectedKnowledge = knowledge;
            // Redraw first, so the modal switches to the selected item, and its iframe exists,
            // before the script below sets the iframe's source.
            StateHasChanged();
            if (IsSelectedKnowledgeIsDocumining())
            {
                // The lookup matches the reference's SourceScope against the fetched list; a
                // reference whose source has left the list gets no preview link.
                var cube = _AvailableCubes.FirstOrDefault(c => c.Scope == _selectedKnowledge.SourceScope);
                if (cube == null)
                    return;

                // The container is fetched once and cached on the CubeInfo in _AvailableCubes, so
                // later previews of the same source skip the call.
                if (cube.DocuminingContainer == null)
                {
                    cube.DocuminingContainer = await GCOpenAIPlatform.Instance.GetDocuminingDeploymentContainer();
                }

                var link = cube.GenerateLinkAndTitle(_selectedKnowledge);
                // Blanking the frame first and waiting one second makes the frame leave the
                // previous document before the new link is set, even when the new link equals the
                // old one.
                await JS.InvokeVoidAsync("eval", $"$('#referencePDF').attr('src', \"about:blank\" ); ");
                await Task.Delay(1000);
                // JsonSerializer.Serialize turns the link into a quoted, escaped JavaScript string
                // literal, so quotes inside the link cannot end the script string early.
                await JS.InvokeVoidAsync("eval", $"$('#referencePDF').attr('src', {JsonSerializer.Serialize(link.Link)} ); ");
            }
        }



        /// <summary>
        /// Null until the first Preview; the modal markup reads it through ?. throughout, so an
        /// empty modal renders without errors.
        /// </summary>
        private KnowledgeSource? _selectedKnowledge;

        /// <summary>
        /// False when nothing is selected or the selected reference's source is not in the fetched
        /// list; the modal then shows the plain text view instead of the document frame.
        /// </summary>
        public bool IsSelectedKnowledgeIsDocumining()
        {
            if (_selectedKnowledge == null)
                return false;
            var cube = _AvailableCubes.FirstOrDefault(c => c.Scope == _selectedKnowledge.SourceScope);
            if (cube == null)
                return false;
            return cube.IsDocumining;
        }

        /// <summary>
        /// Matches by Scope, not by reference, because ToggleCube stores copies in
        /// ChatSession.Scopes, so the instances in _AvailableCubes are never themselves in that
        /// list.
        /// </summary>
        public bool IsCubeSelected(CubeInfo c)
        {
            if (ChatSession == null)
                return false;
            return ChatSession.Scopes.FirstOrDefault(s => s.Scope == c.Scope) != null;
        }

        /// <summary>
        /// One-shot request to search instead of asking a follow-up; set by both search-more
        /// buttons and cleared by OnSubmittingPrompt.
        /// </summary>
        private bool _IsSearchMore;

        /// <summary>
        /// Called from the source modal with an entry from _AvailableCubes and from the
        /// chosen-source list with a scope itself; both resolve to the same scope through Scope, so
        /// one call adds and the next removes.
        /// </summary>
        public async void ToggleCube(CubeInfo c)
        {
            var cube = ChatSession.Scopes.FirstOrDefault(s => s.Scope == c.Scope);
            if (cube != null)
            {
                ChatSession.Scopes.Remove(cube);
            }
            else
            {
                // The JSON round trip makes a new CubeInfo, so changes made to the session's
                // scope, such as the container below, do not touch the entry in _AvailableCubes.
                ChatSession.Scopes.Add(JObject.FromObject(c).ToObject<CubeInfo>());
            }

            // Fetched on every toggle and assigned to every current scope, including ones restored
            // with the session, so each scope holds the same container afterwards.
            var container = await GCOpenAIPlatform.Instance.GetDocuminingDeploymentContainer();
            foreach (var scope in ChatSession.Scopes)
            {
                scope.DocuminingContainer = container;
            }
            // Needed because this handler is async void: the redraw runs only after the awaited
            // container call, showing the new selection state.
            StateHasChanged();
        }

        /// <summary>
        /// Used by the offer-search button: it re-submits that message's text with the flag set, so
        /// OnSubmittingPrompt takes the search path.
        /// </summary>
        public void Continuation(OpenAIChatMessage message)
        {
            _IsSearchMore = true;
            SubmitPrompt(message.Content);
        }

        /// <summary>
        /// Sequence numbers are literal constants tied to each call site, not to runtime order;
        /// calls inside loops reuse the same numbers on each pass. When editing, keep every call
        /// site's number unique and increasing so the renderer's diffing stays correct.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "id", "search");
            // Static header with a back link to the root and the page title; as raw markup it is
            // emitted verbatim and never diffed.
            builder.AddMarkupContent(2, "<header><h1><a href=\"/\" class=\"back\"><svg fill=\"#000000\" height=\"40px\" width=\"40px\" version=\"1.1\" id=\"Layer_1\" xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\" viewBox=\"0 0 512 512\" xml:space=\"preserve\" stroke=\"#ffffff\"><g id=\"SVGRepo_bgCarrier\" stroke-width=\"0\"></g><g id=\"SVGRepo_tracerCarrier\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></g><g id=\"SVGRepo_iconCarrier\"><g><g><g><path d=\"M256,0C114.618,0,0,114.618,0,256s114.618,256,256,256s256-114.618,256-256S397.382,0,256,0z M256,469.333 c-117.818,0-213.333-95.515-213.333-213.333S138.182,42.667,256,42.667S469.333,138.182,469.333,256S373.818,469.333,256,469.333 z\"></path> <path d=\"M384,234.667H179.503l48.915-48.915c8.331-8.331,8.331-21.839,0-30.17s-21.839-8.331-30.17,0l-85.333,85.333 c-0.008,0.008-0.014,0.016-0.021,0.023c-0.488,0.49-0.952,1.004-1.392,1.54c-0.204,0.248-0.38,0.509-0.571,0.764 c-0.226,0.302-0.461,0.598-0.671,0.913c-0.204,0.304-0.38,0.62-0.566,0.932c-0.17,0.285-0.349,0.564-0.506,0.857 c-0.17,0.318-0.315,0.646-0.468,0.971c-0.145,0.306-0.297,0.607-0.428,0.921c-0.13,0.315-0.236,0.637-0.35,0.957 c-0.121,0.337-0.25,0.669-0.354,1.013c-0.097,0.32-0.168,0.646-0.249,0.969c-0.089,0.351-0.187,0.698-0.258,1.055 c-0.074,0.375-0.118,0.753-0.173,1.13c-0.044,0.311-0.104,0.617-0.135,0.933c-0.138,1.4-0.138,2.811,0,4.211 c0.031,0.315,0.09,0.621,0.135,0.933c0.054,0.377,0.098,0.756,0.173,1.13c0.071,0.358,0.169,0.704,0.258,1.055 c0.081,0.324,0.152,0.649,0.249,0.969c0.104,0.344,0.233,0.677,0.354,1.013c0.115,0.32,0.22,0.642,0.35,0.957 c0.13,0.314,0.283,0.615,0.428,0.921c0.153,0.325,0.297,0.653,0.468,0.971c0.157,0.293,0.336,0.572,0.506,0.857 c0.186,0.312,0.363,0.628,0.566,0.932c0.211,0.315,0.445,0.611,0.671,0.913c0.191,0.255,0.368,0.516,0.571,0.764 c0.439,0.535,0.903,1.05,1.392,1.54c0.007,0.008,0.014,0.016,0.021,0.023l85.333,85.333c8.331,8.331,21.839,8.331,30.17,0 c8.331-8.331,8.331-21.839,0-30.17l-48.915-48.915H384c11.782,0,21.333-9.551,21.333-21.333S395.782,234.667,384,234.667z\"></path></g></g></g></g></svg></a>\r\n\r\n            <img src=\"/images/newtemplate/services_documining.svg\" class=\"mode\">\r\n            <span style=\"white-space: nowrap\">\r\n                ค้น - Content Me\r\n            </span></h1></header>\r\n\r\n    ");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "id", "workarea");
            builder.OpenElement(5, "section");
            builder.AddAttribute(6, "id", "chatmessage");

            // Prompts marked as hidden or as the persona stay in the session but never reach the
            // chat view.
            var visiblePrompts = ChatSession.ChatPrompts.Where(p => p.CustomType != "custom-hide-from-ui" && p.CustomType != "persona");
            foreach (var item in visiblePrompts)
            {
                builder.OpenElement(7, "div");
                // Role and custom type become attributes so styling can tell user, assistant and
                // special messages apart without extra classes.
                builder.AddAttribute(8, "role", item.Role);
                builder.AddAttribute(9, "data-custom-type", item.CustomType);
                builder.AddMarkupContent(10, "<div class=\"image-container\"><div></div></div>");

                // A reply still streaming renders an empty TypingText that receives tokens from
                // the session event; after streaming ends it switches to the stored HTML.
                if (item.IsStreaming)
                {
                    builder.OpenElement(11, "div");
                    builder.AddAttribute(12, "class", "message");
                    builder.OpenComponent<TypingText>(13);
                    builder.AddComponentParameter(14, "IsTyping", item.IsStreaming);
                    builder.AddComponentParameter(15, "Tracker", _typingTexts);
                    builder.AddComponentParameter(16, "TypingDelay", 15);
                    builder.CloseComponent();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(17, "div");
                    builder.AddAttribute(18, "class", "message");
                    // MarkupString inserts RenderedContent as HTML without escaping; this is what
                    // lets the markdown links rendered by RenderAnswers become clickable.
                    builder.AddContent(19, new MarkupString(item.RenderedContent));
                    builder.CloseElement();
                }

                // Feedback controls appear under assistant replies only, bound to that specific
                // message.
                if (item.Role == "assistant")
                {
                    builder.OpenComponent<CommonFeedback>(20);
                    builder.AddComponentParameter(21, "Session", ChatSession);
                    builder.AddComponentParameter(22, "Message", item);
                    builder.CloseComponent();
                }

                // The offer appears only when the offer-search message is the session's newest
                // prompt; once anything else follows it, the button disappears.
                if (item.CustomType == "offer-search" && ChatSession.ChatPrompts.Last() == item)
                {
                    builder.OpenElement(23, "div");
                    builder.AddAttribute(24, "class", "offer-search");
                    builder.OpenElement(25, "button");
                    builder.AddAttribute(26, "class", $"btn btn-outline-dark text-nowrap {Helper_DisableIfBusy}  {Helper_DisableIfNoSource} {Helper_ShowIf(ChatSession.IsAlreadyAnswered)}");
                    // The lambda captures the loop's item, so each button resubmits its own
                    // message's text through Continuation.
                    builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Continuation(item)));
                    builder.AddMarkupContent(28, "<i class=\"bi bi-binoculars-fill icon-shift-1\"></i> ค้นหาข้อมูลเพิ่ม เพื่อตอบคำถาม\r\n                            ");
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // References are listed under the message that cited them, in the order they are
                // stored.
                if (item.References.Count > 0)
                {
                    builder.OpenElement(29, "div");
                    builder.AddAttribute(30, "class", "knowledgelist");
                    foreach (var knowledge in item.References)
                    {
                        builder.OpenElement(31, "div");
                        // Adds "useful" when IsUseful is true and a "usefulness-N" class for
                        // styling; for a Usefulness of 2 the class is "usefulness-2".
                        builder.AddAttribute(32, "class", $"knowledgeitem {(knowledge.IsUseful ? "useful" : "")} usefulness-{knowledge.Usefulness}");

                        builder.OpenElement(33, "div");
                        builder.AddAttribute(34, "class", "content");
                        builder.AddContent(35, knowledge.Knowledge);
                        builder.AddMarkupContent(36, "\r\n\r\n                                        ");
                        builder.OpenElement(37, "img");
                        builder.AddAttribute(38, "src", "/images/scanning_animate.png");
                        // The scanning image stays visible while that reference is still being
                        // processed.
                        builder.AddAttribute(39, "class", "scanning_animation " + Helper_ShowIf(knowledge.IsProcessing));
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(40, "\r\n\r\n                                    ");

                        // Maps certainty onto a hue: 0 gives 55, 0.5 gives 115 and 1 gives 175, so
                        // higher certainty shifts the badge colour further along the wheel.
                        var hue = knowledge.Certainty * 120d + 55d;
                        builder.OpenElement(41, "h4");
                        builder.AddAttribute(42, "style", $"background-color: hsl( {hue}, 100%, 40%)");
                        builder.AddAttribute(43, "data-bs-toggle", "modal");
                        builder.AddAttribute(44, "data-bs-target", "#knowledgeModal");
                        // The Blazor handler selects the reference while the Bootstrap data
                        // attributes open the knowledge modal; default action is suppressed so the
                        // click does nothing else.
                        builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Preview(knowledge)));
                        builder.AddEventPreventDefaultAttribute(46, "onclick", true);
                        builder.AddMarkupContent(47, "<i class=\"bi bi-search\"></i>");
                        builder.CloseElement();
                        builder.AddMarkupContent(48, "\r\n\r\n                                    ");

                        builder.OpenElement(49, "div");
                        builder.AddAttribute(50, "class", "stars");
                        builder.AddMarkupContent(51, "<div class=\"bg\"><span></span>\r\n                                            <span></span>\r\n                                            <span></span></div>\r\n                                        ");
                        builder.OpenElement(52, "div");
                        builder.OpenElement(53, "span");
                        // Three star slots: a Usefulness of 2 shows the first two and hides the
                        // third; 0 hides all three.
                        builder.AddAttribute(54, "class", knowledge.Usefulness >= 1 ? "" : "hidden");
                        builder.CloseElement();
                        builder.AddMarkupContent(55, "\r\n                                            ");
                        builder.OpenElement(56, "span");
                        builder.AddAttribute(57, "class", knowledge.Usefulness >= 2 ? "" : "hidden");
                        builder.CloseElement();
                        builder.AddMarkupContent(58, "\r\n                                            ");
                        builder.OpenElement(59, "span");
                        builder.AddAttribute(60, "class", knowledge.Usefulness >= 3 ? "" : "hidden");
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(61, "\r\n                                    ");

                        builder.OpenElement(62, "div");
                        // Certainty 0.8234 is shown as "82.34%".
                        builder.AddContent(63, $"{knowledge.Certainty * 100d:0.00}%");
                        builder.CloseElement();

                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "role", "assistant");
            // The loader bubble at the end of the chat is visible only while the session is busy.
            builder.AddAttribute(66, "class", Helper_ShowIfBusy);
            builder.AddMarkupContent(67, "<div class=\"custom-loader\"></div>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(68, "\r\n\r\n    ");

            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "id", "previousSession");
            builder.AddMarkupContent(71, "<a href=\"/\" class=\"back\"><svg fill=\"#ffffff\" height=\"200px\" width=\"200px\" version=\"1.1\" id=\"Layer_1\" xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\" viewBox=\"0 0 512 512\" xml:space=\"preserve\" stroke=\"#ffffff\"><g id=\"SVGRepo_bgCarrier\" stroke-width=\"0\"></g><g id=\"SVGRepo_tracerCarrier\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></g><g id=\"SVGRepo_iconCarrier\"><g><g><g><path d=\"M256,0C114.618,0,0,114.618,0,256s114.618,256,256,256s256-114.618,256-256S397.382,0,256,0z M256,469.333 c-117.818,0-213.333-95.515-213.333-213.333S138.182,42.667,256,42.667S469.333,138.182,469.333,256S373.818,469.333,256,469.333 z\"></path> <path d=\"M384,234.667H179.503l48.915-48.915c8.331-8.331,8.331-21.839,0-30.17s-21.839-8.331-30.17,0l-85.333,85.333 c-0.008,0.008-0.014,0.016-0.021,0.023c-0.488,0.49-0.952,1.004-1.392,1.54c-0.204,0.248-0.38,0.509-0.571,0.764 c-0.226,0.302-0.461,0.598-0.671,0.913c-0.204,0.304-0.38,0.62-0.566,0.932c-0.17,0.285-0.349,0.564-0.506,0.857 c-0.17,0.318-0.315,0.646-0.468,0.971c-0.145,0.306-0.297,0.607-0.428,0.921c-0.13,0.315-0.236,0.637-0.35,0.957 c-0.121,0.337-0.25,0.669-0.354,1.013c-0.097,0.32-0.168,0.646-0.249,0.969c-0.089,0.351-0.187,0.698-0.258,1.055 c-0.074,0.375-0.118,0.753-0.173,1.13c-0.044,0.311-0.104,0.617-0.135,0.933c-0.138,1.4-0.138,2.811,0,4.211 c0.031,0.315,0.09,0.621,0.135,0.933c0.054,0.377,0.098,0.756,0.173,1.13c0.071,0.358,0.169,0.704,0.258,1.055 c0.081,0.324,0.152,0.649,0.249,0.969c0.104,0.344,0.233,0.677,0.354,1.013c0.115,0.32,0.22,0.642,0.35,0.957 c0.13,0.314,0.283,0.615,0.428,0.921c0.153,0.325,0.297,0.653,0.468,0.971c0.157,0.293,0.336,0.572,0.506,0.857 c0.186,0.312,0.363,0.628,0.566,0.932c0.211,0.315,0.445,0.611,0.671,0.913c0.191,0.255,0.368,0.516,0.571,0.764 c0.439,0.535,0.903,1.05,1.392,1.54c0.007,0.008,0.014,0.016,0.021,0.023l85.333,85.333c8.331,8.331,21.839,8.331,30.17,0 c8.331-8.331,8.331-21.839,0-30.17l-48.915-48.915H384c11.782,0,21.333-9.551,21.333-21.333S395.782,234.667,384,234.667z\"></path></g></g></g></g></svg></a>\r\n\r\n        ");
            builder.AddMarkupContent(72, "<h1><img src=\"/images/newtemplate/services_documining.svg\" class=\"mode\">\r\n            <span style=\"white-space: nowrap\">\r\n                ค้น - Content Me\r\n            </span></h1>\r\n\r\n        ");

            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "space");
            builder.OpenElement(75, "button");
            builder.AddAttribute(76, "class", "btn btn-outline-light d-block w-100 " + Helper_DisableIfBusy);
            // Starts a new session; the button is disabled while busy so a running search is not
            // abandoned mid-answer.
            builder.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewSession));
            builder.AddMarkupContent(78, "\r\n                ตั้งคำถามใหม่\r\n            ");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(79, "\r\n\r\n\r\n        ");

            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "class", "session-list " + Helper_DisableIfBusy);
            // Each stored session links to the second route template, which reopens it by id.
            foreach (var session in AvailableSession)
            {
                builder.OpenElement(82, "div");
                builder.OpenElement(83, "a");
                builder.AddAttribute(84, "href", "/contentme/" + session.Id);
                builder.AddContent(85, session.Title);
                builder.CloseElement();
                builder.AddMarkupContent(86, "\r\n\r\n                    ");
                builder.OpenElement(87, "a");
                // The empty href keeps the anchor styled as a link, and the suppressed default
                // stops the click from navigating, so only DeleteSession runs.
                builder.AddAttribute(88, "deletebutton");
                builder.AddAttribute(89, "href");
                builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteSession(session)));
                builder.AddEventPreventDefaultAttribute(91, "onclick", true);
                builder.AddMarkupContent(92, "<i class=\"bi bi-trash3\"></i>");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(93, "\r\n\r\n        ");
            builder.AddMarkupContent(94, "<div class=\"logo d-flex justify-content-center align-items-center\"><img src=\"/brand/gcme-white.png\" class=\"img-fluid\" alt=\"Logo\"></div>");
            builder.CloseElement();
            builder.AddMarkupContent(95, "\r\n\r\n    ");

            builder.OpenElement(96, "div");
            builder.AddAttribute(97, "id", "inputbox");
            builder.OpenElement(98, "div");
            builder.AddAttribute(99, "class", "inner-container d-block");

            // The warning appears when at least one chosen source is marked as preview.
            if (ChatSession.Scopes.Any(s => s.IsPreview))
            {
                builder.AddMarkupContent(100, "<div class=\"bg-warning p-1 text-center mb-2\">\r\n                    ในการค้นหาข้อมูลนี้ มีแหล่งข้อมูลที่อยู่ในสถานะ Preview ทีมงาน dEX แนะนำให้พี่ๆ ตรวจสอบข้อมูลอย่างระมัดระวังเป็นพิเศษ ก่อนนำไปอ้างอิง/ใช้งาน\r\n                </div>");
            }

            builder.OpenElement(101, "div");
            builder.AddAttribute(102, "id", "messagelist");
            builder.AddAttribute(103, "class", Helper_ShowIf(IsBusy));
            // Shows only the latest status message; with no messages LastOrDefault yields null and
            // nothing is added.
            builder.AddContent(104, ChatSession.Messages.LastOrDefault());
            builder.AddMarkupContent(105, "\r\n                <img src=\"/images/thinking.gif\">");
            builder.CloseElement();
            builder.AddMarkupContent(106, "\r\n\r\n            ");

            builder.OpenElement(107, "div");
            builder.OpenElement(108, "div");
            builder.AddAttribute(109, "class", "referenceBox");
            // With no sources chosen, the box asks for one first; together with
            // Helper_DisableIfNoSource this blocks asking without a source.
            if (ChatSession.Scopes.Count == 0)
            {
                builder.AddMarkupContent(110, "\r\n                            กรุณาเลือกแหล่งข้อมูลอ้างอิงก่อน:\r\n                            <i class=\"bi bi-box\"></i>");
            }
            else
            {
                builder.AddMarkupContent(111, "<i class=\"bi bi-box\"></i>");
            }

            builder.OpenElement(112, "span");
            builder.AddAttribute(113, "class", "cubelist");
            builder.OpenElement(114, "button");
            builder.AddAttribute(115, "data-bs-toggle", "modal");
            builder.AddAttribute(116, "data-bs-target", "#cubeSelectionModal");
            builder.AddAttribute(117, "addbutton");
            // The add button opens the source modal and is hidden while busy so sources cannot
            // change mid-search.
            builder.AddAttribute(118, "class", Helper_HideIf(IsBusy));
            builder.AddEventPreventDefaultAttribute(119, "onclick", true);
            builder.AddMarkupContent(120, "<i class=\"bi bi-plus-circle\"></i>");
            builder.CloseElement();

            foreach (var cube in ChatSession.Scopes)
            {
                builder.OpenElement(121, "span");
                builder.AddMarkupContent(122, "<i class=\"bi bi-box\"></i>\r\n                                ");
                builder.AddContent(123, cube.Title);
                builder.AddContent(124, " (");
                // The "#,#" format inserts group separators, so 12345 becomes "12,345", and a
                // count of zero becomes an empty string.
                builder.AddContent(125, $"{cube.TotalItems:#,#}");
                builder.AddMarkupContent(126, " items)\r\n                                ");
                builder.OpenElement(127, "button");
                // The lambda captures that scope, so the remove button toggles it off through
                // ToggleCube's Scope match.
                builder.AddAttribute(128, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleCube(cube)));
                builder.AddAttribute(129, "class", Helper_HideIf(IsBusy));
                builder.AddEventPreventDefaultAttribute(130, "onclick", true);
                builder.AddMarkupContent(131, "<i class=\"bi bi-x-circle\"></i>");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(132, "\r\n\r\n                ");

            // Builds content for signed-in users only, with its own builder and sequence numbers;
            // AuthorizeView renders nothing here for anonymous users because no other fragment is
            // given.
            RenderFragment<AuthenticationState> authorizedContent = context => userBuilder =>
            {
                userBuilder.AddMarkupContent(135, "<svg style=\"width: 20px\" viewBox=\"0 0 1024 1024\" class=\"icon\" version=\"1.1\" xmlns=\"http://www.w3.org/2000/svg\" fill=\"#000000\"><g id=\"SVGRepo_bgCarrier\" stroke-width=\"0\"></g><g id=\"SVGRepo_tracerCarrier\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></g><g id=\"SVGRepo_iconCarrier\"><path d=\"M512 661.3c-117.6 0-213.3-95.7-213.3-213.3S394.4 234.7 512 234.7 725.3 330.4 725.3 448 629.6 661.3 512 661.3z m0-341.3c-70.6 0-128 57.4-128 128s57.4 128 128 128 128-57.4 128-128-57.4-128-128-128z\" fill=\"#5F6379\"></path><path d=\"M837 862.9c-15.7 0-30.8-8.7-38.2-23.7C744.3 729.5 634.4 661.3 512 661.3s-232.3 68.1-286.8 177.9c-10.5 21.1-36.1 29.7-57.2 19.2s-29.7-36.1-19.2-57.2C217.8 662.3 357 576 512 576s294.2 86.3 363.2 225.2c10.5 21.1 1.9 46.7-19.2 57.2-6.1 3-12.6 4.5-19 4.5z\" fill=\"#5F6379\"></path><path d=\"M512 1002.7c-270.6 0-490.7-220.1-490.7-490.7S241.4 21.3 512 21.3s490.7 220.1 490.7 490.7-220.1 490.7-490.7 490.7z m0-896c-223.5 0-405.3 181.8-405.3 405.3S288.5 917.3 512 917.3 917.3 735.5 917.3 512 735.5 106.7 512 106.7z\" fill=\"#3688FF\"></path></g></svg>\r\n\r\n                        ");
                userBuilder.OpenElement(136, "span");
                userBuilder.AddAttribute(137, "class", "text-muted");
                userBuilder.AddAttribute(138, "style", "font-size: 80%");
                // Shows the signed-in identity's name before the input, taken from the
                // authentication state AuthorizeView supplies.
                userBuilder.AddContent(139, context.User.Identity.Name);
                userBuilder.AddMarkupContent(140, ":\r\n                        ");
                userBuilder.CloseElement();
            };

            builder.OpenComponent<AuthorizeView>(133);
            builder.AddAttribute(134, "Authorized", authorizedContent);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(141, "\r\n            ");

            builder.OpenElement(142, "div");
            builder.AddAttribute(143, "class", "d-flex");
            builder.OpenElement(144, "textarea");
            builder.AddAttribute(145, "class", $"form-control {Helper_DisableIfBusy} {Helper_DisableIfNoSource}");
            builder.AddAttribute(146, "placeholder", "What do you want to know?");
            builder.AddAttribute(147, "style", "max-height:100px; min-height:100%");
            builder.AddAttribute(148, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleEnter));
            // Manual two-way binding: value is written from CurrentUserPrompt, onchange writes
            // back through the binder, and SetUpdatesAttributeName tells the renderer that the
            // browser changes "value" itself.
            builder.AddAttribute(149, "value", BindConverter.FormatValue(CurrentUserPrompt));
            builder.AddAttribute(150, "onchange", EventCallback.Factory.CreateBinder(this, value => CurrentUserPrompt = value, CurrentUserPrompt));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(151, "\r\n\r\n                ");

            builder.OpenElement(152, "div");
            builder.AddAttribute(153, "class", "ms-2");
            builder.OpenElement(154, "button");
            builder.AddAttribute(155, "class", $"btn mb-1 btn-outline-primary w-100 text-nowrap {Helper_DisableIfBusy}  {Helper_DisableIfNoSource}");
            // Both send buttons carry the busy and no-source classes, so they look disabled in
            // those states.
            builder.AddAttribute(156, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitPrompt));
            builder.AddMarkupContent(157, "<i class=\"bi bi-send-fill icon-shift-1\"></i> ส่งคำถาม\r\n                    ");
            builder.CloseElement();
            builder.AddMarkupContent(158, "\r\n\r\n                    ");
            builder.OpenElement(159, "button");
            builder.AddAttribute(160, "class", $"btn btn-outline-dark w-100 text-nowrap {Helper_DisableIfBusy}  {Helper_DisableIfNoSource} {Helper_ShowIf(ChatSession.IsAlreadyAnswered)}");
            // Sets the one-shot flag before submitting, so the next OnSubmittingPrompt searches
            // again instead of asking a follow-up; the button is shown only after an answer
            // exists.
            builder.AddAttribute(161, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                _IsSearchMore = true;
                SubmitPrompt();
            }));
            builder.AddMarkupContent(162, "<i class=\"bi bi-binoculars-fill icon-shift-1\"></i> หาข้อมูลเพิ่ม\r\n                    ");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(163, "\r\n\r\n\r\n");

            // Knowledge modal shared by every reference; its content follows _selectedKnowledge,
            // which Preview sets just before it opens.
            builder.OpenElement(164, "div");
            builder.AddAttribute(165, "class", "modal fade");
            builder.AddAttribute(166, "id", "knowledgeModal");
            builder.AddAttribute(167, "tabindex", "-1");
            builder.AddAttribute(168, "role", "dialog");
            builder.AddAttribute(169, "aria-labelledby", "knowledgeModalTitle");
            builder.AddAttribute(170, "aria-hidden", "true");
            builder.OpenElement(171, "div");
            builder.AddAttribute(172, "class", "modal-dialog modal-xl");
            builder.AddAttribute(173, "role", "document");
            builder.OpenElement(174, "div");
            builder.AddAttribute(175, "class", "modal-content");

            // Two layouts: sources flagged IsDocumining get an iframe that Preview fills with the
            // document link; all others show the reference's raw text.
            if (IsSelectedKnowledgeIsDocumining())
            {
                builder.OpenElement(176, "div");
                builder.AddAttribute(177, "class", "modal-body");
                builder.OpenElement(178, "div");
                builder.AddAttribute(179, "class", "d-flex mb-4");
                builder.OpenElement(180, "div");
                builder.AddAttribute(181, "class", "me-4");
                builder.AddMarkupContent(182, "<b>\r\n                                ความเกี่ยวข้องจากการค้นหา:\r\n                            </b>\r\n                            ");
                builder.OpenElement(183, "h3");
                builder.AddAttribute(184, "class", "mt-1");
                // With nothing selected the lifted null formats as empty, so the heading reads
                // just "%".
                builder.AddContent(185, $"{_selectedKnowledge?.Certainty * 100:0.00}%");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(186, "\r\n                        ");
                builder.OpenElement(187, "div");
                builder.AddAttribute(188, "class", "ms-4");
                builder.AddMarkupContent(189, "<b>\r\n                                ความเห็นของ AI:\r\n                            </b>\r\n                            ");
                builder.OpenElement(190, "div");
                builder.AddAttribute(191, "class", "stars");
                builder.AddMarkupContent(192, "<div class=\"bg\"><span></span>\r\n                                    <span></span>\r\n                                    <span></span></div>\r\n                                ");
                builder.OpenElement(193, "div");
                builder.OpenElement(194, "span");
                // Comparisons on a null selection are false, so all three stars stay hidden until
                // something is selected.
                builder.AddAttribute(195, "class", _selectedKnowledge?.Usefulness >= 1 ? "" : "hidden");
                builder.CloseElement();
                builder.AddMarkupContent(196, "\r\n                                    ");
                builder.OpenElement(197, "span");
                builder.AddAttribute(198, "class", _selectedKnowledge?.Usefulness >= 2 ? "" : "hidden");
                builder.CloseElement();
                builder.AddMarkupContent(199, "\r\n                                    ");
                builder.OpenElement(200, "span");
                builder.AddAttribute(201, "class", _selectedKnowledge?.Usefulness >= 3 ? "" : "hidden");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(202, "\r\n                        ");
                builder.OpenElement(203, "div");
                builder.AddAttribute(204, "class", "ms-4 flex-fill doclink");
                // GenerateLink receives the possibly null selection; the modal is drawn even
                // before any reference is chosen.
                builder.AddContent(205, ChatSession.GenerateLink(_selectedKnowledge));
                builder.CloseElement();
                builder.AddMarkupContent(206, "\r\n                        ");
                builder.AddMarkupContent(207, "<div class=\"ms-4\"><button type=\"button\" class=\"btn-close\" data-bs-dismiss=\"modal\" aria-label=\"Close\"></button></div>");
                builder.CloseElement();
                builder.AddMarkupContent(208, "\r\n\r\n                    ");

                builder.OpenElement(209, "div");
                builder.AddMarkupContent(210, "<b>เหตุผลของ AI ในการใช้/ไม่ใช้ ข้อมูลนี้:</b>\r\n                        ");
                builder.OpenElement(211, "p");
                builder.AddContent(212, _selectedKnowledge?.Rationale);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(213, "\r\n\r\n\r\n                    ");

                builder.OpenElement(214, "div");
                builder.AddAttribute(215, "class", "d-flex");
                builder.OpenElement(216, "div");
                builder.AddAttribute(217, "class", "w-25 me-4");
                builder.OpenElement(218, "div");
                builder.AddAttribute(219, "class", Helper_ShowIf(_selectedKnowledge?.KnowledgeSummary != null));
                builder.AddMarkupContent(220, "<b>ข้อมูลที่ AI นำมาใช้:</b>\r\n                                ");
                builder.OpenElement(221, "p");
                builder.AddContent(222, _selectedKnowledge?.KnowledgeSummary);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(223, "\r\n\r\n                        ");
                builder.OpenElement(224, "div");
                builder.AddAttribute(225, "id", "iframeContainer");
                builder.AddAttribute(226, "class", "flex-fill");
                // The iframe exists only once a reference is selected, which Preview ensures by
                // redrawing before it sets the frame's source by its id.
                if (_selectedKnowledge != null)
                {
                    builder.AddMarkupContent(227, "<iframe id=\"referencePDF\" style=\"min-height: 500px\"></iframe>");
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(228, "div");
                builder.AddAttribute(229, "class", "modal-body");
                builder.OpenElement(230, "div");
                builder.AddAttribute(231, "class", "d-flex mb-4");
                builder.OpenElement(232, "div");
                builder.AddAttribute(233, "class", "me-4");
                builder.AddMarkupContent(234, "<b>\r\n                                ความเกี่ยวข้องจากการค้นหา:\r\n                            </b>\r\n                            ");
                builder.OpenElement(235, "h3");
                builder.AddAttribute(236, "class", "mt-1");
                builder.AddContent(237, $"{_selectedKnowledge?.Certainty * 100:0.00}%");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(238, "\r\n                        ");
                builder.OpenElement(239, "div");
                builder.AddAttribute(240, "class", "ms-4");
                builder.AddMarkupContent(241, "<b>\r\n                                ความเห็นของ AI:\r\n                            </b>\r\n                            ");
                builder.OpenElement(242, "div");
                builder.AddAttribute(243, "class", "stars");
                builder.AddMarkupContent(244, "<div class=\"bg\"><span></span>\r\n                                    <span></span>\r\n                                    <span></span></div>\r\n                                ");
                builder.OpenElement(245, "div");
                builder.OpenElement(246, "span");
                builder.AddAttribute(247, "class", _selectedKnowledge?.Usefulness >= 1 ? "" : "hidden");
                builder.CloseElement();
                builder.AddMarkupContent(248, "\r\n                                    ");
                builder.OpenElement(249, "span");
                builder.AddAttribute(250, "class", _selectedKnowledge?.Usefulness >= 2 ? "" : "hidden");
                builder.CloseElement();
                builder.AddMarkupContent(251, "\r\n                                    ");
                builder.OpenElement(252, "span");
                builder.AddAttribute(253, "class", _selectedKnowledge?.Usefulness >= 3 ? "" : "hidden");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(254, "\r\n                        ");
                builder.OpenElement(255, "div");
                builder.AddAttribute(256, "class", "ms-4 flex-fill doclink");
                builder.AddContent(257, ChatSession.GenerateLink(_selectedKnowledge));
                builder.CloseElement();
                builder.AddMarkupContent(258, "\r\n                        ");
                builder.AddMarkupContent(259, "<div class=\"ms-4\"><button type=\"button\" class=\"btn-close\" data-bs-dismiss=\"modal\" aria-label=\"Close\"></button></div>");
                builder.CloseElement();
                builder.AddMarkupContent(260, "\r\n\r\n                    ");

                builder.OpenElement(261, "div");
                builder.AddMarkupContent(262, "<b>เหตุผลของ AI ในการใช้/ไม่ใช้ ข้อมูลนี้:</b>\r\n                        ");
                builder.OpenElement(263, "p");
                builder.AddContent(264, _selectedKnowledge?.Rationale);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(265, "\r\n\r\n                    ");

                builder.OpenElement(266, "div");
                // The summary block is hidden when there is no selection or the reference has no
                // summary.
                builder.AddAttribute(267, "class", Helper_ShowIf(_selectedKnowledge?.KnowledgeSummary != null));
                builder.AddMarkupContent(268, "<b>ข้อมูลที่ AI นำมาใช้:</b>\r\n                        ");
                builder.OpenElement(269, "p");
                builder.AddContent(270, _selectedKnowledge?.KnowledgeSummary);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(271, "\r\n\r\n                    ");
                builder.AddMarkupContent(272, "<b>ข้อมูลต้นฉบับ:</b>\r\n                    ");

                // The raw reference text goes in a pre element so its line breaks and spacing are
                // kept.
                builder.OpenElement(273, "div");
                builder.OpenElement(274, "pre");
                builder.AddContent(275, _selectedKnowledge?.Knowledge);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(276, "\r\n\r\n");

            // Source-selection modal, listing every fetched source as a card that toggles on
            // click.
            builder.OpenElement(277, "div");
            builder.AddAttribute(278, "class", "modal fade");
            builder.AddAttribute(279, "id", "cubeSelectionModal");
            builder.AddAttribute(280, "tabindex", "-1");
            builder.AddAttribute(281, "role", "dialog");
            builder.AddAttribute(282, "aria-labelledby", "cubeSelectionModalTitle");
            builder.AddAttribute(283, "aria-hidden", "true");
            builder.OpenElement(284, "div");
            builder.AddAttribute(285, "class", "modal-dialog modal-lg");
            builder.AddAttribute(286, "role", "document");
            builder.OpenElement(287, "div");
            builder.AddAttribute(288, "class", "modal-content");
            builder.AddMarkupContent(289, "<div class=\"modal-header\"><h5 class=\"modal-title\" id=\"cubeSelectionModalTitle\">\r\n                    แหล่งข้อมูลอ้างอิง\r\n                </h5>\r\n\r\n                <button type=\"button\" class=\"btn-close\" data-bs-dismiss=\"modal\" aria-label=\"Close\"></button></div>\r\n            ");
            builder.OpenElement(290, "div");
            builder.AddAttribute(291, "class", "modal-body");

            // The whole card toggles the source. The select button inside it has no handler of its
            // own: its click bubbles up to the card, so one click flips the state once.
            foreach (var available in _AvailableCubes)
            {
                builder.OpenElement(292, "div");
                builder.AddAttribute(293, "class", "cubeItem");
                builder.AddAttribute(294, "style", "cursor: pointer");
                builder.AddAttribute(295, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleCube(available)));
                builder.AddEventPreventDefaultAttribute(296, "onclick", true);

                builder.OpenElement(297, "div");
                // Disabled sources get a "disabled" class on the card; the card's click handler is
                // the same for every source.
                builder.AddAttribute(298, "class", "card " + (available.IsEnabled ? "" : "disabled"));
                builder.OpenElement(299, "div");
                builder.AddAttribute(300, "class", "card-img-top");
                builder.AddAttribute(301, "style", $"background-image: url('{available.CoverImage}')");

                builder.OpenElement(302, "button");
                builder.AddAttribute(303, "selectbutton");
                // The icon reflects IsCubeSelected, so after ToggleCube's redraw the check mark
                // follows the session's current scopes.
                if (IsCubeSelected(available))
                {
                    builder.AddMarkupContent(306, "<i class=\"bi bi-check-circle-fill\"></i>");
                }
                else
                {
                    builder.AddMarkupContent(307, "<i class=\"bi bi-circle\"></i>");
                }
                builder.CloseElement();
                builder.AddMarkupContent(308, "\r\n\r\n                                ");

                builder.OpenElement(309, "div");
                builder.AddAttribute(310, "class", "img-title");
                builder.OpenElement(311, "div");
                builder.AddAttribute(312, "class", "itemCount");
                builder.AddMarkupContent(313, "<i class=\"bi bi-box\"></i>\r\n                                        ");
                builder.AddContent(314, $"{available.TotalItems:#,#}");
                builder.CloseElement();
                builder.CloseElement();

                // Sources marked as preview get a corner ribbon, matching the warning shown above
                // the input box when one is chosen.
                if (available.IsPreview)
                {
                    builder.AddMarkupContent(315, "<div class=\"ribbon ribbon-top-left\"><span>Preview</span></div>");
                }
                builder.CloseElement();
                builder.AddMarkupContent(316, "\r\n                            ");

                builder.OpenElement(317, "div");
                builder.AddAttribute(318, "class", "card-body");
                builder.OpenElement(319, "h4");
                builder.AddAttribute(320, "class", "card-title");
                builder.AddContent(321, available.Title);
                builder.CloseElement();
                builder.AddMarkupContent(322, "\r\n                                ");
                builder.AddContent(323, available.Description);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
