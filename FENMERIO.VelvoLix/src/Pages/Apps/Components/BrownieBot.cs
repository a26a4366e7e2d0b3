/*
 * Renders a chat page for one bot instance. It has a sidebar of question groups, a list of the
 * most-hit entries for the selected group, a welcome area with an optional persona choice, the
 * message thread with streamed answers and reference cards, and a modal showing one source entry.
 * LoadBot wires the bot's callbacks into this component and loads settings and data. After that,
 * SubmitPrompt sends CurrentPrompt and renders the reply's Markdown through JavaScript. The markup
 * is built by hand in BuildRenderTree from Groups, SelectedQAEntry, IsBusy and the bot's chat
 * session. Script reaches back in through a DotNetObjectReference registered after the first
 * render, which ReferenceClick uses to open the modal for a cited source.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using FENMERIO.TorsaTec.OpenAI.Types;
using FENMERIO.TorsaTec.Workspace;
using FENMERIO.VelvoLix.Components;
using FENMERIO.VelvoLix.Pages.Apps.Types.Brownie;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using FENMERIO.TorsaTec.BlazorCore;
using FENMERIO.TorsaTec.Brownie;
using BlazorBootstrap;
using FENMERIO.TorsaTec;
using FENMERIO.TorsaTec.OpenAI;

namespace FENMERIO.VelvoLix.Pages.Apps.Components
{
    /// <summary>
    /// Groups and SelectedQAEntry are this component's own view state; the conversation itself
    /// lives in Bot, which calls back into the component through delegates assigned in LoadBot.
    /// </summary>
    public class BrownieBot : ComponentBase, IDisposable
    {
        /// <summary>
        /// Pairs a group name from the bot with its sidebar selection flag; SelectGroup keeps at
        /// most one of these selected at a time.
        /// </summary>
        public class GroupSelection
        {
            public string Group { get; set; }
            public bool IsSelected { get; set; }
        }
        /// <summary>
        /// Created up front so the BotName parameter, whose setter writes straight into it, can be
        /// applied before LoadBot runs.
        /// </summary>
        public BrownieBotInstance Bot { get; set; } = new BrownieBotInstance();

        /// <summary>
        /// Created on the first render and released in Dispose; the script side holds it to call
        /// ReferenceClick.
        /// </summary>
        public DotNetObjectReference<BrownieBot>? _thisPage;
        /// <summary>
        /// Passed as Tracker to each TypingText rendered for a streaming answer; StreamingUpdate
        /// pushes tokens into the last one it holds.
        /// </summary>
        protected RefTracker<TypingText> _typingTexts = new RefTracker<TypingText>();
        public List<GroupSelection> Groups { get; private set; } = new List<GroupSelection>();

        /// <summary>
        /// Drives the root's busy class, the spinners and the disabled follow-up box; SubmitPrompt
        /// refuses to start while it is true, and each bot state callback overwrites it with
        /// Bot.IsBusy.
        /// </summary>
        public bool IsBusy { get; set; }

        /// <summary>
        /// Entry shown in the modal; starts as an empty entry so the modal can render before
        /// anything is clicked.
        /// </summary>
        public BrownieKnowledgeEntry SelectedQAEntry { get; set; } = new BrownieKnowledgeEntry() { };
        /// <summary>
        /// Placeholder returned by GetEntryById when a reference cannot be resolved, so the render
        /// code never handles null.
        /// </summary>
        private BrownieKnowledgeEntry _BlankEntry = new BrownieKnowledgeEntry() { Question = "[Error]", Answer = "Question not found" };
        /// <summary>
        /// Set by the host; LoadBot forwards the bot's token requests here, and with no handler the
        /// bot receives a completed task holding null.
        /// </summary>
        public Func<Task<string>>? TokenIsRequired;

        [Inject]
        public IJSRuntime JS { get; set; }

        /// <summary>
        /// JavaScript interop is started only after render, so the reference is created once on the
        /// first render and handed to the script through setDotNetHelper; that call is not awaited.
        /// </summary>
        protected override void OnAfterRender(bool firstRender)
        {
            if (firstRender)
            {
                _thisPage = DotNetObjectReference.Create(this);
                JS.InvokeVoidAsync("setDotNetHelper", _thisPage);
            }
            base.OnAfterRender(firstRender);
        }
        public void Dispose()
        {
            // Releases the reference handed to the script; it is still null if the component never
            // rendered.
            _thisPage?.Dispose();
        }
        [JSInvokable]
        public void ReferenceClick(string id)
        {
            var qa = Bot.ChatSession.KnowledgeSources.FirstOrDefault(qa => qa.SourceId == id);
            if (qa == null) return;
            SetActiveQAEntryFromSource(qa);
            JS.InvokeVoidAsync("eval", "$('#qaModal').modal('toggle')");
        }

        private bool _IsEventBound = false;

        [Parameter]
        public string BotName
        {
            // Stored on the bot itself rather than in a field, so BotName always reads back
            // Bot.Name.
            get => Bot.Name;
            set => Bot.Name = value;
        }

        /// <summary>
        /// Prefers the display name from the loaded settings and falls back to BotName while Bot or
        /// its settings are null.
        /// </summary>
        public string BotDislayName => Bot?.BotSettings?.Name ?? BotName;
        public string FilterGroupKeyword { get; set; }

        public string CurrentPrompt { get; set; }

        /// <summary>
        /// Takes the text before the first " - " of each such group name and removes duplicates, so
        /// "HR - Leave" and "HR - Pay" both yield "HR". It reads all Groups, not FilteredGroup, so
        /// a parent heading stays even when the filter hides all its children.
        /// </summary>
        public IEnumerable<string> GroupParents => Groups.Where(g => g.Group.Contains(" - ")).Select(g => g.Group.Substring(0, g.Group.IndexOf(" - "))).Distinct();
        /// <summary>
        /// Case-insensitive substring match on the group name; selected groups are kept whatever
        /// the keyword, and a null or empty keyword returns every group.
        /// </summary>
        public IEnumerable<GroupSelection> FilteredGroup => string.IsNullOrEmpty(FilterGroupKeyword) ? Groups : Groups.Where(g => g.Group.ToLowerInvariant().Contains(FilterGroupKeyword.ToLowerInvariant()) || g.IsSelected);

        /// <summary>
        /// Returns at most four entries from the bot's knowledge list whose group is selected,
        /// highest HitCount first and, among equal counts, newest Timestamp first. The selected
        /// names are copied to a list before filtering.
        /// </summary>
        public IEnumerable<BrownieKnowledgeEntry> GroupTopEntries
        {
            get
            {
                var selectedGroups = SelectedGroups.Select(g => g.Group).ToList();
                return Bot.BotKnowledgeList.Where(k => selectedGroups.Contains(k.QuestionGroup)).OrderByDescending(k => k.HitCount).ThenByDescending(k => k.Timestamp).Take(4);
            }
        }

        public IEnumerable<GroupSelection> SelectedGroups => Groups.Where(g => g.IsSelected);

        /// <summary>
        /// Wraps a document chunk match in a knowledge entry so the modal and reference cards can
        /// show it like a stored entry. For chunk page 3 of "guide.pdf", Question becomes "Page 3
        /// of guide.pdf" and Url is the document Url with "#page=3" appended. LastCompareScore is
        /// fixed at 0.8, and UserEmail carries "File: " plus the file name, which the modal's
        /// author line then shows.
        /// </summary>
        private BrownieKnowledgeEntry BrownieKnowledgeEntryFromMatch(BrownieBotInstance.FileMatchResult match)
        {
            return new BrownieKnowledgeEntry()
            {
                QuestionGroup = match.Document.DocFileName,
                Question = $"Page {match.Chunk.ContentSourcePage} of {match.Document.DocFileName}",
                Answer = match.Chunk.Chunk,
                UserEmail = "File: " + match.Document.DocFileName,
                Url = $"{match.Document.Url}#page={match.Chunk.ContentSourcePage}",
                LastCompareScore = 0.8,
                Timestamp = match.Document.LastModified
            };
        }
        /// <summary>
        /// Used by the FAQ list: sets the modal entry, requests a rerender and records a click-only
        /// usage against the entry's group and row key on the shared platform instance. The
        /// Bootstrap data attributes on the clicked element open the modal itself.
        /// </summary>
        public void SetActiveQAEntry(BrownieKnowledgeEntry entry)
        {
            SelectedQAEntry = entry;
            StateHasChanged();
            GCOpenAIPlatform.Instance.TrackBrownieKnowledgeUsage("Click Only", BotName, entry.QuestionGroup, entry.RowKey);
        }

        /// <summary>
        /// Handles both origin kinds a session source can carry. A stored knowledge entry is shown
        /// as is; a file match is converted and logged with its file name and a "Page-n" key. Any
        /// other origin type leaves the modal entry unchanged and logs nothing.
        /// </summary>
        public void SetActiveQAEntryFromSource(KnowledgeSource ks)
        {
            if (ks.OriginObject is BrownieKnowledgeEntry m)
            {
                SelectedQAEntry = m;
                StateHasChanged();
                GCOpenAIPlatform.Instance.TrackBrownieKnowledgeUsage("Click Only", BotName, m.QuestionGroup, m.RowKey);
            }
            else if (ks.OriginObject is BrownieBotInstance.FileMatchResult mt)
            {
                SelectedQAEntry = BrownieKnowledgeEntryFromMatch(mt);
                StateHasChanged();
                GCOpenAIPlatform.Instance.TrackBrownieKnowledgeUsage("Click Only", BotName, mt.Document.DocFileName, $"Page-{mt.Chunk.ContentSourcePage}");
            }
        }

        /// <summary>
        /// Must run before bot events reach this component, since the callbacks are wired here. The
        /// steps run in order: wire callbacks, apply the optional workspace, load settings, read
        /// data only when reload is true, rebuild Groups, then restart the session.
        /// </summary>
        public async Task LoadBot(ContainerInfo? workspace = null, bool reload = true)
        {
            IsBusy = true;
            // The bot may raise this from outside the renderer's synchronization context, so the
            // rerender goes through InvokeAsync; IsBusy is copied from the bot on every call.
            Bot.StateHasChanged = () =>
            {
                IsBusy = Bot.IsBusy;
                InvokeAsync(StateHasChanged);
            };
            // Each streamed chunk's first item goes to the most recently tracked TypingText, which
            // the render tree creates only for a message that is still streaming; with none
            // tracked, the chunk is dropped.
            Bot.StreamingUpdate = (resp) =>
            {
                var typer = _typingTexts.Refs.LastOrDefault();
                if (typer != null) typer.PushToken(resp.Item1);
            };
            Bot.TokenIsRequired = () =>
            {
                if (TokenIsRequired != null) return TokenIsRequired.Invoke(); else return Task.FromResult((string)null);
            };
            if (workspace != null) Bot.BotWorkspace = workspace;
            await Bot.InitilizeSettings();
            if(reload)await Bot.ReadBotData();
            // Duplicate names from the bot collapse into one entry, and every rebuilt selection
            // starts unselected, so earlier selections are lost on each load.
            Groups = Bot.Groups.Distinct().Select(s => new GroupSelection() { Group = s }).ToList();
            RestartSession();
            IsBusy = false;
            StateHasChanged();
        }
        /// <summary>
        /// Keeps a single selection: every group is cleared first, then the given one is set. With
        /// selected null it toggles, so clicking the selected group leaves none selected; with a
        /// value it forces that state. Bot.MatchGroups then becomes the selected names, zero or
        /// one, and the bot is asked to ensure hit counts for the clicked group even when it was
        /// just deselected.
        /// </summary>
        public async void SelectGroup(GroupSelection g, bool? selected = null)
        {
            var wasSelected = g.IsSelected;
            foreach (var item in Groups)
            {
                item.IsSelected = false;
            }
            if (selected == null)
            {
                g.IsSelected = !wasSelected;
            }
            else
            {
                g.IsSelected = selected.Value;
            }

            Bot.MatchGroups = SelectedGroups.Select(b => b.Group).ToList();
            StateHasChanged();
            Bot.EnsuresHitCountAvailable(g.Group);
        }
        /// <summary>
        /// Sends CurrentPrompt to the bot. Once the answer is complete, it clears the box, syncs
        /// the sidebar with the groups the bot matched and renders the newest assistant message's
        /// Markdown through the script. Whitespace-only prompts are ignored by the check below.
        /// </summary>
        public async Task SubmitPrompt()
        {
            // Enter and the send button both come here, so neither starts a second answer.
            if (IsBusy || string.IsNullOrEmpty(CurrentPrompt?.Trim()))
            {
                return;
            }
            // Rerendering here lets the spinner and disabled state show before the bot call is
            // awaited.
            IsBusy = true;
            StateHasChanged();
            // While this runs, the StateHasChanged and StreamingUpdate callbacks set in LoadBot
            // keep the view and the typing text current.
            await Bot.SubmitPrompt(CurrentPrompt);
            CurrentPrompt = string.Empty;
            IsBusy = false;
            // Each SelectGroup call with true clears the others and reassigns Bot.MatchGroups, so
            // at most one group ends selected even if the bot matched several.
            foreach (var item in Groups)
            {
                if (Bot.MatchGroups.Contains(item.Group))
                    SelectGroup(item, true);
            }

            // Only the latest assistant message gets RenderedContent here; finished messages show
            // RenderedContent as raw markup, so earlier answers keep the HTML produced when they
            // arrived.
            var prompt = Bot.ChatSession.ChatPrompts.Last(m => m.Role == "assistant");
            prompt.RenderedContent = await JS.InvokeAsync<string>("renderMarkdown", prompt.Content);
            StateHasChanged();
            // Runs after the rerender is requested so the script can act on the assistant message
            // elements; it is not awaited.
            JS.InvokeVoidAsync("hijacklink", "div[role='assistant']");
        }
        /// <summary>
        /// Enter or numpad Enter submits, but with Shift held the key is left alone, so Shift+Enter
        /// can add a line in the textarea. It listens on keyup, after the key's own input has
        /// reached the box.
        /// </summary>
        protected async Task HandleEnterSubmitPrompt(KeyboardEventArgs e)
        {
            if (e.Code == "Enter" || e.Code == "NumpadEnter")
            {
                if (e.ShiftKey) return;
                await SubmitPrompt();
            }
        }

        /// <summary>
        /// Starts a new bot session and clears every sidebar selection; LoadBot also calls it at
        /// the end.
        /// </summary>
        public void RestartSession()
        {
            Bot.RestartSession();
            foreach (var item in Groups)
            {
                item.IsSelected = false;
            }
            StateHasChanged();
        }

        /// <summary>
        /// Resolves a reference id against the current session's knowledge sources. Stored entries
        /// are returned as is, file matches are converted into a new entry on each call, and
        /// unknown ids or other origin types return the shared _BlankEntry.
        /// </summary>
        public BrownieKnowledgeEntry GetEntryById(string id)
        {
            var source = Bot.ChatSession.KnowledgeSources.FirstOrDefault(ks => ks.SourceId == id);
            if (source == null) return _BlankEntry;
            else
            {
                if (source.OriginObject is BrownieKnowledgeEntry m) return m;
                else if (source.OriginObject is BrownieBotInstance.FileMatchResult mt) return BrownieKnowledgeEntryFromMatch(mt);
            }
            return _BlankEntry;
        }

        /// <summary>
        /// Maps score linearly onto 0..1 between min and max and clamps both ends; null gives 0.
        /// With min 0.8 and max 1, a score of 0.9 gives 0.1 / 0.2 = 0.5, 0.7 gives 0 and 1.05 gives
        /// 1.
        /// </summary>
        private double Helper_ScaleValue(double? score, double min, double max)
        {
            if (score == null)
                return 0;

            var range = max - min;
            return Math.Min(Math.Max((score.Value - min), 0) / range, 1);
        }

        /// <summary>
        /// Holds the inner content and closing tag of the send icon. Each use prepends its own
        /// opening svg tag, and the two differ only in scale: 0.8 on the first-message button and
        /// 0.5 on the follow-up button.
        /// </summary>
        private const string SendIconMarkup = "<g clip-path=\"url(#clip0_370_177)\"><path d=\"M31.5 0.196429C31.8929 0.482143 32.0536 0.863095 31.9822 1.33929L27.4107 28.7679C27.3512 29.1131 27.1607 29.381 26.8393 29.5714C26.6727 29.6667 26.4881 29.7143 26.2857 29.7143C26.1548 29.7143 26.0119 29.6845 25.8572 29.625L17.7679 26.3214L13.4465 31.5893C13.2322 31.8631 12.9405 32 12.5715 32C12.4167 32 12.2857 31.9762 12.1786 31.9286C11.9524 31.8452 11.7709 31.7054 11.634 31.5089C11.4971 31.3125 11.4286 31.0952 11.4286 30.8571V24.625L26.8572 5.71429L7.76789 22.2321L0.714317 19.3393C0.273841 19.1726 0.0357453 18.8452 3.10021e-05 18.3571C-0.0237785 17.881 0.166698 17.5298 0.57146 17.3036L30.2857 0.160714C30.4643 0.0535714 30.6548 0 30.8572 0C31.0953 0 31.3096 0.0654762 31.5 0.196429Z\" fill=\"#005EB8\"></path></g>\r\n                        <defs><clipPath id=\"clip0_370_177\"><rect width=\"32\" height=\"32\" fill=\"white\"></rect></clipPath></defs></svg>";

        /// <summary>
        /// Shared label of the outbound link buttons on reference entries and in the modal.
        /// </summary>
        private const string MoreInfoMarkup = "\r\n                                    More Info\r\n                                    <i class=\"bi bi-box-arrow-up-right ms-2\"></i>";

        /// <summary>
        /// Sequence numbers are constant literals so the renderer can diff frames between renders,
        /// and loops reuse the same numbers for each item. The root div holds the sidebar, the chat
        /// area and the modal, in that order.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "id", "app-browniebot");
            builder.AddAttribute(2, "class", "d-flex " + (IsBusy ? "busy" : ""));

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "id", "sidebar");
            // Count > 0 on a null Bot or list is false in C#, so a missing or empty knowledge list
            // hides the sidebar.
            builder.AddAttribute(5, "class", Helper.ShowIf(Bot?.BotKnowledgeList?.Count > 0));
            builder.OpenElement(6, "div");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "group-selection");
            var parents = GroupParents.ToList();
            // Groups with no " - " that are not also a parent name go under the built-in "Others"
            // heading. A group whose name equals a parent is listed under that parent instead.
            var others = FilteredGroup.Where(g => !g.Group.Contains(" - ") && !parents.Contains(g.Group)).ToList();
            foreach (var parent in parents)
            {
                builder.OpenElement(9, "div");
                builder.AddAttribute(10, "class", "parent");
                builder.OpenElement(11, "h3");
                builder.AddContent(12, parent);
                builder.CloseElement();
                // Children are groups equal to the parent or starting with "parent - ", and the
                // label drops that prefix. So "HR - Leave" shows as "Leave", while a group named
                // just "HR" keeps its full name.
                foreach (var item in FilteredGroup.Where(g => g.Group == parent || g.Group.StartsWith(parent + " - ")))
                {
                    builder.OpenElement(13, "div");
                    // Each foreach iteration has its own item variable, so every click handler
                    // selects its own group.
                    builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectGroup(item)));
                    builder.AddAttribute(15, "class", item.IsSelected ? "selected" : "");
                    builder.AddContent(16, item.Group.Replace(parent + " - ", ""));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            if (others.Count > 0)
            {
                builder.OpenElement(17, "div");
                builder.AddAttribute(18, "class", "parent");
                builder.AddMarkupContent(19, "<h3>Others</h3>");
                foreach (var item in others)
                {
                    builder.OpenElement(20, "div");
                    builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectGroup(item)));
                    builder.AddAttribute(22, "class", item.IsSelected ? "selected" : "");
                    builder.AddContent(23, item.Group);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "id", "chatarea");
            // Shown only while a group is selected; the heading lists each selected group followed
            // by a comma span.
            if (SelectedGroups.Count() > 0)
            {
                builder.OpenElement(27, "div");
                builder.AddAttribute(28, "class", "topfaq");
                builder.OpenElement(29, "h1");
                builder.AddMarkupContent(30, "\r\n                    คำถามที่พบบ่อย เกี่ยวกับ\r\n");
                foreach (var group in SelectedGroups)
                {
                    builder.AddContent(31, group.Group ?? "");
                    builder.AddMarkupContent(32, "<span>,</span>");
                }
                builder.CloseElement();
                builder.OpenElement(34, "div");
                builder.AddAttribute(35, "class", "faq");
                foreach (var item in GroupTopEntries)
                {
                    builder.OpenElement(36, "div");
                    // The click only sets the entry and logs usage, and the data attributes open
                    // the modal. The selected class compares by reference with SelectedQAEntry.
                    builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetActiveQAEntry(item)));
                    builder.AddAttribute(38, "class", ReferenceEquals(item, SelectedQAEntry) ? "selected" : "");
                    builder.AddAttribute(39, "data-bs-toggle", "modal");
                    builder.AddAttribute(40, "data-bs-target", "#qaModal");
                    builder.OpenElement(41, "div");
                    builder.AddContent(42, item.Question);
                    builder.CloseElement();
                    builder.OpenElement(44, "small");
                    // The hit-count line is hidden for entries with no hits.
                    builder.AddAttribute(45, "class", Helper.ShowIf(item.HitCount > 0));
                    builder.AddMarkupContent(46, "\r\n                                ✨ ");
                    builder.AddContent(47, item.HitCount);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "id", "welcome");
            // The welcome block stays in the tree and is hidden by class once the user has sent
            // anything; its textarea is the first-message input.
            builder.AddAttribute(50, "class", Bot.HasAnyPromptFromUser ? "hidden" : "");
            builder.OpenElement(51, "img");
            builder.AddAttribute(52, "src", Bot.BotSettings.Icon);
            builder.AddAttribute(53, "class", "logo");
            builder.CloseElement();
            builder.OpenElement(55, "h1");
            // Heading texts come from settings, with built-in fallbacks when H1 or H2 is null.
            builder.AddContent(56, Bot.BotSettings.H1 ?? "Hello! You are chatting with '" + BotDislayName + "'");
            builder.CloseElement();
            builder.OpenElement(58, "h2");
            builder.AddAttribute(59, "class", "mb-4");
            builder.AddContent(60, Bot.BotSettings.H2 ?? "What do you want to know today?");
            builder.CloseElement();
            // The persona choice appears only when more than one persona is configured. Picking
            // one assigns Bot.SelectedPersona, and the toggle shows that persona's title.
            if (Bot?.BotSettings?.Prompt_PersonaList?.Count > 1)
            {
                builder.OpenElement(61, "div");
                builder.AddAttribute(62, "class", "persona d-flex w-50");
                builder.OpenComponent<Dropdown>(63);
                builder.AddComponentParameter(64, "Class", "flex-fill btn btn-outline-primary");
                builder.AddAttribute(65, "ChildContent", (RenderFragment)(dropdown =>
                {
                    dropdown.OpenComponent<DropdownToggleButton>(66);
                    dropdown.AddAttribute(67, "ChildContent", (RenderFragment)(toggle =>
                    {
                        toggle.AddContent(68, Bot?.SelectedPersona?.Title);
                    }));
                    dropdown.CloseComponent();
                    dropdown.OpenComponent<DropdownMenu>(70);
                    dropdown.AddAttribute(71, "ChildContent", (RenderFragment)(menu =>
                    {
                        foreach (var persona in Bot?.BotSettings?.Prompt_PersonaList ?? new List<BrownieSettings.PersonaPrompt>())
                        {
                            menu.OpenComponent<DropdownItem>(72);
                            menu.AddComponentParameter(73, "To", "#");
                            menu.AddComponentParameter(74, "Type", DropdownItemType.Link);
                            menu.AddComponentParameter(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Bot.SelectedPersona = persona; }));
                            menu.AddAttribute(76, "ChildContent", (RenderFragment)(item =>
                            {
                                item.OpenElement(77, "b");
                                item.AddContent(78, persona.Title);
                                item.CloseElement();
                                item.OpenElement(80, "p");
                                item.AddContent(81, persona.Description);
                                item.CloseElement();
                            }));
                            menu.CloseComponent();
                        }
                    }));
                    dropdown.CloseComponent();
                }));
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "class", "firstmessage");
            builder.OpenElement(84, "textarea");
            builder.AddAttribute(85, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleEnterSubmitPrompt));
            builder.AddAttribute(86, "class", "form-control");
            builder.AddAttribute(87, "placeholder", Bot.BotSettings.PromptBox ?? "Your Question. Press ENTER to submit");
            // Two-way binding written out by hand: value shows CurrentPrompt, oninput writes each
            // change back, and SetUpdatesAttributeName marks value as changed by the browser
            // itself.
            builder.AddAttribute(88, "value", BindConverter.FormatValue(CurrentPrompt));
            builder.AddAttribute(89, "oninput", EventCallback.Factory.CreateBinder(this, value => CurrentPrompt = value, CurrentPrompt));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.OpenElement(91, "button");
            builder.AddAttribute(92, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitPrompt));
            // Disabled when the prompt is empty after trimming.
            builder.AddAttribute(93, "class", Helper.DisableIf(string.IsNullOrEmpty(CurrentPrompt?.Trim())));
            builder.AddMarkupContent(94, "<svg width=\"32\" height=\"32\" viewBox=\"0 0 32 32\" fill=\"none\" xmlns=\"http://www.w3.org/2000/svg\" style=\"transform:scale(0.8)\">" + SendIconMarkup);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(96, "div");
            builder.AddAttribute(97, "id", "messages");
            builder.AddAttribute(98, "class", (Bot.HasAnyPromptFromUser ? "" : "hidden") + " message-list");
            // Assistant messages get an avatar, tags, content, images, links, feedback and
            // reference cards; any other role shows its Content as plain text.
            foreach (var message in Bot.ChatSession.ChatPrompts)
            {
                builder.OpenElement(99, "div");
                builder.AddAttribute(100, "role", message.Role);
                builder.AddAttribute(101, "class", message.CustomType);
                if (message.Role == "assistant")
                {
                    builder.OpenElement(102, "div");
                    builder.AddAttribute(103, "class", "beforecontent");
                    builder.OpenElement(104, "div");
                    builder.AddAttribute(105, "class", "avatar");
                    builder.AddAttribute(106, "style", "background-image:url('" + Bot.BotSettings.Icon + "')");
                    builder.CloseElement();
                    builder.OpenElement(108, "div");
                    builder.AddAttribute(109, "class", "tags");
                    foreach (var tag in message.Tags)
                    {
                        builder.OpenElement(110, "span");
                        builder.AddContent(111, tag);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(112, "div");
                    builder.AddAttribute(113, "class", "container");
                    // A finished answer shows RenderedContent as raw markup. While streaming, a
                    // TypingText is shown instead and receives _typingTexts as its Tracker, which
                    // StreamingUpdate reads.
                    if (!message.IsStreaming)
                    {
                        builder.OpenElement(114, "div");
                        builder.AddAttribute(115, "class", "content");
                        builder.AddContent(116, (MarkupString)message.RenderedContent);
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(117, "div");
                        builder.AddAttribute(118, "class", "content");
                        builder.OpenComponent<TypingText>(119);
                        builder.AddComponentParameter(120, "Tracker", _typingTexts);
                        builder.AddComponentParameter(121, "TypingDelay", 5);
                        builder.AddComponentParameter(122, "IsTyping", message.IsStreaming);
                        builder.CloseComponent();
                        builder.CloseElement();
                    }
                    builder.OpenElement(123, "div");
                    builder.AddAttribute(124, "class", "image-list");
                    // References are resolved through GetEntryById, so an unresolved id yields the
                    // blank entry. Images go through the bot's storage URL mapping for both the
                    // link and the thumbnail.
                    foreach (var entry in message.References.Select(m => GetEntryById(m.SourceId)).Where(s => s.Image != null))
                    {
                        builder.OpenElement(125, "a");
                        builder.AddAttribute(126, "href", Bot.GetActualStroageUrl(entry.Image));
                        builder.AddAttribute(127, "target", "_blank");
                        builder.OpenElement(128, "img");
                        builder.AddAttribute(129, "src", Bot.GetActualStroageUrl(entry.Image));
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    foreach (var entry in message.References.Select(m => GetEntryById(m.SourceId)).Where(s => !string.IsNullOrEmpty(s.Url)))
                    {
                        builder.OpenElement(130, "a");
                        builder.AddAttribute(131, "href", entry.Url);
                        builder.AddAttribute(132, "target", "_blank");
                        builder.AddAttribute(133, "class", "btn btn-outline-primary me-2");
                        builder.AddMarkupContent(134, MoreInfoMarkup);
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    // Feedback is offered only once the message has finished streaming.
                    if (!message.IsStreaming)
                    {
                        builder.OpenComponent<CommonFeedback>(135);
                        builder.AddComponentParameter(136, "Session", Bot.ChatSession);
                        builder.AddComponentParameter(137, "Message", message);
                        builder.CloseComponent();
                    }

                    builder.OpenElement(138, "div");
                    builder.AddAttribute(139, "class", "references row");
                    foreach (var source in message.References)
                    {
                        var entry = GetEntryById(source.SourceId);
                        builder.OpenElement(140, "div");
                        builder.AddAttribute(141, "class", "col col-md-3 d-flex flex-column");
                        // A card click assigns the modal entry directly, unlike SetActiveQAEntry,
                        // so no usage is recorded; the data attributes open the modal.
                        builder.AddAttribute(142, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { SelectedQAEntry = entry; }));
                        builder.AddAttribute(143, "data-bs-toggle", "modal");
                        builder.AddAttribute(144, "data-bs-target", "#qaModal");
                        // Certainty 0.8 or lower gives hue 40, 1.0 gives 160, and 0.9 gives 0.5 ×
                        // 120 + 40 = 100. The card background shifts from orange toward green as
                        // certainty rises.
                        var hue = Helper_ScaleValue(source.Certainty, 0.8, 1) * 120 + 40;
                        builder.AddAttribute(145, "style", "background-color: hsl(" + hue.ToString() + ", 100%, 90%)");
                        builder.OpenElement(146, "div");
                        builder.AddAttribute(147, "class", "flex-fill");
                        builder.AddContent(148, entry.Answer);
                        builder.CloseElement();
                        builder.OpenElement(150, "div");
                        builder.AddAttribute(151, "class", "d-flex mt-2");
                        builder.OpenElement(152, "div");
                        builder.AddAttribute(153, "class", "badge bg-success");
                        builder.AddContent(154, entry.QuestionGroup);
                        builder.CloseElement();
                        builder.OpenElement(156, "div");
                        builder.AddAttribute(157, "class", "flex-fill text-right");
                        // Certainty is shown as a percentage with two decimals, so 0.9234 appears
                        // as 92.34%.
                        builder.AddContent(158, $"{source.Certainty * 100:0.00}%");
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(159, "div");
                    builder.AddAttribute(160, "class", "content");
                    builder.AddContent(161, message.Content);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.OpenElement(162, "div");
            builder.AddAttribute(163, "id", "progress");
            builder.OpenElement(164, "div");
            // The spinner is visible only while busy, next to the bot's latest verbose log text.
            builder.AddAttribute(165, "class", "spinner-border spinner-border-sm text-secondary me-1 " + (IsBusy ? "" : "hidden"));
            builder.AddAttribute(166, "role", "status");
            builder.AddAttribute(167, "style", "position: relative; top: 5px");
            builder.AddMarkupContent(168, "<span class=\"sr-only\">Loading...</span>");
            builder.CloseElement();
            builder.AddContent(170, Bot.LatestVerboseLog);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(172, "div");
            builder.AddAttribute(173, "id", "chatsubmit");
            // The follow-up box appears after the first user prompt and gets the disabled class
            // while busy.
            builder.AddAttribute(174, "class", Helper.ShowIf(Bot.HasAnyPromptFromUser) + " " + Helper.DisableIf(IsBusy));
            builder.OpenElement(175, "input");
            builder.AddAttribute(176, "type", "text");
            builder.AddAttribute(177, "class", "form-control");
            builder.AddAttribute(178, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleEnterSubmitPrompt));
            builder.AddAttribute(179, "placeholder", "คำถามต่อไป...");
            builder.AddAttribute(180, "value", BindConverter.FormatValue(CurrentPrompt));
            builder.AddAttribute(181, "oninput", EventCallback.Factory.CreateBinder(this, value => CurrentPrompt = value, CurrentPrompt));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.OpenElement(183, "button");
            builder.AddAttribute(184, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitPrompt));
            // Disabled while busy or when the box is empty. Whitespace-only text leaves the button
            // enabled, and SubmitPrompt's own check then ignores it.
            builder.AddAttribute(185, "class", Helper.DisableIf(IsBusy || string.IsNullOrEmpty(CurrentPrompt)));
            // While busy, the send icon is replaced by a small dots spinner.
            if (!IsBusy)
            {
                builder.AddMarkupContent(186, "<svg width=\"32\" height=\"32\" viewBox=\"0 0 32 32\" fill=\"none\" xmlns=\"http://www.w3.org/2000/svg\" style=\"transform:scale(0.5)\">" + SendIconMarkup);
            }
            else
            {
                builder.OpenComponent<Spinner>(187);
                builder.AddComponentParameter(188, "Type", SpinnerType.Dots);
                builder.AddComponentParameter(189, "Color", SpinnerColor.Primary);
                builder.AddComponentParameter(190, "Size", SpinnerSize.Small);
                builder.CloseComponent();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(192, "div");
            builder.AddAttribute(193, "style", "font-size: 18px; line-height: 120%");
            builder.AddAttribute(194, "class", "mt-4 " + Helper.ShowIf(Bot.HasAnyPromptFromUser) + " ");
            // A null or empty disclaimer in settings falls back to the built-in notice; a set
            // value is inserted as raw markup.
            var disclaimer = Bot.BotSettings.Disclaimer;
            if (string.IsNullOrEmpty(disclaimer))
            {
                builder.AddMarkupContent(195, "<b>อย่าลืมว่า:</b>คำตอบโดย AI อาจมีความผิดพลาด เพราะ AI อาจเข้าใจคำถาม รวมถึงข้อมูลอ้างอิงคลาดเคลื่อน และ AI อาจะไม่ได้ใช้ข้อมูลทั้งหมดเพื่อมาตอบคำถาม ควรพิจารณาข้อมูลเพิ่มเติมร่วมกับคำตอบของ AI เสมอ\r\n                    ");
            }
            else
            {
                builder.AddContent(196, (MarkupString)disclaimer);
            }
            builder.CloseElement();

            builder.OpenElement(198, "div");
            builder.AddAttribute(199, "id", "restart");
            // Shown after the first prompt and hidden while busy; it starts a new session and
            // clears the group selection.
            builder.AddAttribute(200, "class", Helper.ShowIf(Bot.HasAnyPromptFromUser) + " " + Helper.HideIf(IsBusy));
            builder.OpenElement(201, "button");
            builder.AddAttribute(202, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RestartSession));
            builder.AddMarkupContent(203, "<i class=\"bi bi-arrow-clockwise\"></i>\r\n\r\n                เปลี่ยนเรื่องคุย\r\n            ");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // The modal is always in the tree and shows SelectedQAEntry. Its static backdrop and
            // disabled keyboard mean only the close button dismisses it: outside clicks and Escape
            // do not.
            builder.OpenElement(205, "div");
            builder.AddAttribute(206, "class", "modal fade");
            builder.AddAttribute(207, "id", "qaModal");
            builder.AddAttribute(208, "data-bs-backdrop", "static");
            builder.AddAttribute(209, "data-bs-keyboard", "false");
            builder.AddAttribute(210, "tabindex", "-1");
            builder.AddAttribute(211, "aria-labelledby", "qaModalLabel");
            builder.AddAttribute(212, "aria-hidden", "true");
            builder.OpenElement(213, "div");
            builder.AddAttribute(214, "class", "modal-dialog");
            builder.OpenElement(215, "div");
            builder.AddAttribute(216, "class", "modal-content");
            builder.AddMarkupContent(217, "<div class=\"modal-header\"><h5 class=\"modal-title\" id=\"qaModalLabel\">คำถาม-คำตอบ ต้นฉบับ</h5>\r\n                    <button type=\"button\" class=\"btn-close\" data-bs-dismiss=\"modal\" aria-label=\"Close\"></button></div>\r\n                ");
            builder.OpenElement(218, "div");
            builder.AddAttribute(219, "class", "modal-body message-list");
            builder.OpenElement(220, "div");
            builder.AddAttribute(221, "role", "user");
            builder.AddAttribute(222, "style", "padding-top: 0");
            builder.OpenElement(223, "div");
            builder.AddAttribute(224, "class", "content");
            builder.AddContent(225, SelectedQAEntry.Question);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(227, "div");
            builder.AddAttribute(228, "role", "assistant");
            builder.AddAttribute(229, "class");
            builder.OpenElement(230, "div");
            builder.AddAttribute(231, "class", "beforecontent");
            builder.OpenElement(232, "div");
            builder.AddAttribute(233, "class", "avatar");
            builder.AddAttribute(234, "style", "background-image:url('" + Bot.BotSettings.Icon + "')");
            builder.CloseElement();
            builder.OpenElement(236, "div");
            builder.AddAttribute(237, "class", "tags");
            builder.OpenElement(238, "span");
            builder.AddContent(239, SelectedQAEntry.QuestionGroup);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(241, "div");
            builder.AddAttribute(242, "class", "container");
            builder.OpenElement(243, "div");
            builder.AddAttribute(244, "class", "content");
            builder.AddContent(245, SelectedQAEntry.Answer);
            // The attached image is shown only when the entry has one, through the same storage
            // URL mapping as the message thumbnails.
            if (SelectedQAEntry.Image != null)
            {
                builder.OpenElement(246, "img");
                builder.AddAttribute(247, "src", Bot.GetActualStroageUrl(SelectedQAEntry.Image));
                builder.AddAttribute(248, "class", "attached-image");
                builder.CloseElement();
            }
            builder.CloseElement();
            if (!string.IsNullOrEmpty(SelectedQAEntry.Url))
            {
                builder.OpenElement(249, "a");
                builder.AddAttribute(250, "href", SelectedQAEntry.Url);
                builder.AddAttribute(251, "target", "_blank");
                builder.AddAttribute(252, "class", "btn btn-primary me-2");
                builder.AddMarkupContent(253, MoreInfoMarkup);
                builder.CloseElement();
            }
            builder.OpenElement(254, "div");
            builder.AddAttribute(255, "style", "font-size: 18px");
            builder.AddAttribute(256, "class", "mt-2");
            // When CreatorUserEmail is set and differs from UserEmail, both are shown as latest
            // editor and original author; otherwise only UserEmail is shown.
            if (SelectedQAEntry.CreatorUserEmail != null)
            {
                if (SelectedQAEntry.CreatorUserEmail != SelectedQAEntry.UserEmail)
                {
                    builder.OpenElement(257, "span");
                    builder.AddMarkupContent(258, "\r\n                                            ข้อมูลล่าสุดโดย ");
                    builder.AddContent(259, SelectedQAEntry.UserEmail);
                    builder.AddMarkupContent(260, ", ต้นฉบับโดย: ");
                    builder.AddContent(261, SelectedQAEntry.CreatorUserEmail);
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(262, "span");
                    builder.AddMarkupContent(263, "\r\n                                            ข้อมูลโดย ");
                    builder.AddContent(264, SelectedQAEntry.UserEmail);
                    builder.CloseElement();
                }
            }
            else
            {
                builder.OpenElement(265, "span");
                builder.AddMarkupContent(266, "\r\n                                        ข้อมูลโดย ");
                builder.AddContent(267, SelectedQAEntry.UserEmail);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(269, "div");
            builder.AddAttribute(270, "style", "font-size: 18px");
            builder.AddMarkupContent(271, "\r\n                                ปรับปรุงข้อมูลเมื่อวันที่: ");
            // Formats as two-digit day, full month name and four-digit year, using the current
            // culture's month names.
            builder.AddContent(272, $"{SelectedQAEntry.Timestamp:dd MMMM yyyy}");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
