/*
 * Backs a Blazor admin page that lists chatbots from a gatekeeper service and lets the user
 * create, join and share them. Once a bot is chosen, the page loads its settings, the user's role,
 * its knowledge entries and its embedded PDF documents. Knowledge entries are checked, given a
 * generated story and embedding, and written to a storage table through a SAS-scoped TableClient.
 * Every bulk action (re-embed, Excel import, save dirty, group rename and rerun) goes through
 * UpsertEntry. SelectBot must run before most other methods, because it sets APP_ID, the session
 * id, BotSettings, BotAdminInfo, _botTable and BrownieInstance, which they all read.
 */
using Azure;
using Azure.Data.Tables;
using BlazorBootstrap;
using ExcelDataReader;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Sections;
using Microsoft.JSInterop;
using Newtonsoft.Json.Linq;
using FENMERIO.TorsaTec;
using FENMERIO.TorsaTec.BlazorCore;
using FENMERIO.TorsaTec.Brownie;
using FENMERIO.TorsaTec.DocumentEmbedding;
using FENMERIO.TorsaTec.OpenAI;
using FENMERIO.TorsaTec.OpenAI.Types;
using FENMERIO.TorsaTec.PromptTemplate;
using FENMERIO.VelvoLix.Components;
using FENMERIO.VelvoLix.Core;
using FENMERIO.VelvoLix.Pages.Apps.Components;
using FENMERIO.VelvoLix.Pages.Apps.Types.Brownie;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using static FENMERIO.TorsaTec.Brownie.BrownieSettings;
using static FENMERIO.TorsaTec.DocumentEmbedding.DocEmbed;
using static FENMERIO.VelvoLix.Pages.Apps.Types.Brownie.BrownieBotInstance;

namespace FENMERIO.VelvoLix.Pages.Apps
{

    [Route("/apps/brownie")]
    [Route("/apps/brownie/{SelectedBot}")]
    public partial class Brownie : BaseBlazorPage
    {

        /// <summary>
        /// Group name that UpsertEntry exempts from story and embedding generation, so entries in
        /// this group are stored without a generated vector.
        /// </summary>
        const string GROUP_JARGONS = "Jargons";

        /// <summary>
        /// Bots returned by the gatekeeper's find-bot call; ListBot clears and refills this list on
        /// each call.
        /// </summary>
        List<BrownieBotListItem> _bots = new List<BrownieBotListItem>();

        /// <summary>
        /// Tab set reference; SelectBot checks it for null because a bot can be selected during
        /// page load, before the tabs are bound.
        /// </summary>
        Tabs _tabsRef = null!;

        // Admin infos
        string APP_ID = "brownie-admin";
        /// <summary>
        /// Session id sent with every gatekeeper and platform call. SelectBot replaces it with a
        /// fresh GUID, and sets APP_ID to "brownieadmin-" plus the bot name, so each opened bot
        /// runs under its own session.
        /// </summary>
        string _currentUserSessionId = Guid.NewGuid().ToString();

        public BrownieKnowledgeEntry CurrentEntry { get; set; } = new BrownieKnowledgeEntry();
        /// <summary>
        /// Entry being composed in the add form. SelectGroup pre-fills its group, and AddEntry
        /// saves it and then swaps in a fresh instance.
        /// </summary>
        public BrownieKnowledgeEntry NewItem { get; set; } = new BrownieKnowledgeEntry();

        public List<string> CheckMatchGroups { get; set; } = new List<string>() { };
        public BrownieSettings BotSettings { get; set; } = new BrownieSettings(); // default settings
        /// <summary>
        /// Filled from the admin response in SelectBot; supplies the user role, the SAS URL for the
        /// table and the workspace used for files, images and documents.
        /// </summary>
        public BrownieAdminInfo BotAdminInfo { get; set; } = new BrownieAdminInfo();
        public BotShareInfo CurrentShareInfo { get; set; } = new BotShareInfo();
        MatchResult LastMatchResult { get; set; } = new MatchResult();
        /// <summary>
        /// Runtime bot object holding the knowledge list, documents and chat session; SelectBot
        /// replaces it with the instance for the chosen bot.
        /// </summary>
        BrownieBotInstance BrownieInstance { get; set; } = new BrownieBotInstance();
        /// <summary>
        /// Table client built only from the SAS URL; it is null until a bot is selected and is
        /// dropped again by UnselectBot, so saving and deleting entries need a selected bot.
        /// </summary>
        TableClient _botTable;
        Regex _MatchUrl = new Regex("(?:http(s)?://)(?:www\\.)?([a-zA-Z0-9-]+(\\.[a-zA-Z0-9-]+)+)(/[a-zA-Z0-9-._~:/?#[\\]@!$&'()*+,;=]*)?");
        /// <summary>
        /// JavaScript module imported on the first thumbnail request and reused by later ones.
        /// </summary>
        IJSObjectReference? _pdfScript;

        /// <summary>
        /// Flipped by ToggleDeleteMode, which re-renders the page after each flip.
        /// </summary>
        bool _IsDeleteMode = false;
        public bool IsDebugBot { get; set; } = false;

        /// <summary>
        /// Role checks compare against the literal role strings; a null BotAdminInfo makes both
        /// false.
        /// </summary>
        public bool IsUserIsMember => BotAdminInfo?.UserRole == "member";
        public bool IsUserIsOwner => BotAdminInfo?.UserRole == "owner";
        /// <summary>
        /// True only when the user is not the owner and the bot's read-only flag is set, so owners
        /// can always edit. With no admin info loaded, the flag alone decides.
        /// </summary>
        public bool IsReadonlyForUser => BotAdminInfo?.UserRole != "owner" && BotSettings.Flag_ReadOnly;
        public void ToggleDebug()
        {
            IsDebugBot = !IsDebugBot;
        }

        // ROUTES
        [Parameter]
        public string? SelectedBot { get; set; }

        /// <summary>
        /// Proxies the current BrownieInstance's knowledge list, so after SelectBot swaps the
        /// instance, every reader sees the new bot's entries.
        /// </summary>
        public List<BrownieKnowledgeEntry> BotQAList
        {
            get => BrownieInstance.BotKnowledgeList;
            set => BrownieInstance.BotKnowledgeList = value;
        }


        /// <summary>
        /// Distinct, non-empty group names. Sorting comes before Distinct, and Distinct keeps first
        /// occurrences in order, so the result stays sorted.
        /// </summary>
        public IEnumerable<string> Groups => BotQAList.Where(row => !string.IsNullOrEmpty(row.QuestionGroup)).Select(row => row.QuestionGroup).OrderBy(qg => qg).Distinct();
        /// <summary>
        /// Text before the first " - " of each group name, for example "HR" from "HR - Leave";
        /// names without that separator contribute nothing.
        /// </summary>
        public IEnumerable<string> GroupParents => Groups.Where(g => g.Contains(" - ")).Select(g => g.Substring(0, g.IndexOf(" - "))).Distinct();
        public bool IsSelectDeletedGroup { get; set; } = false;
        public string? SelectedGroup { get; set; }

        /// <summary>
        /// Leaves the deleted view and also sets the add form's group, so the next added entry
        /// lands in the group being viewed.
        /// </summary>
        public void SelectGroup(string? group)
        {
            IsSelectDeletedGroup = false;
            NewItem.QuestionGroup = group;
            SelectedGroup = group;
        }

        /// <summary>
        /// FilteredEntries checks IsSelectDeletedGroup first, so this view lists disabled entries
        /// from every group.
        /// </summary>
        public void ShowDeletedGroup()
        {
            SelectedGroup = null;
            IsSelectDeletedGroup = true;
        }

        /// <summary>
        /// Unlike SelectGroup, this leaves NewItem's group and the deleted-view flag untouched; if
        /// the deleted view is active, FilteredEntries keeps showing disabled entries.
        /// </summary>
        public void SetJargonsGroup()
        {
            SelectedGroup = GROUP_JARGONS;
            StateHasChanged();
        }

        public string? LatestPrompt { get; set; }

        // Override loadpage
        protected override async Task OnPageLoaded()
        {
            // Stops when the token refresh fails. Otherwise it pushes the app id, session and
            // token into both shared client singletons before any call, lists the bots, and opens
            // the bot named in the route if there is one.
            if (!await RefreshToken())
            {
                return;
            }

            GCOpenAIPlatform.Instance.AppId = APP_ID;
            GCOpenAIPlatform.Instance.CurrentSessionId = _currentUserSessionId;
            GCOpenAIPlatform.Instance.UserToken = _AccessToken!.Value;
            AskMeXGateKeeperClient.Instance.AccessToken = _AccessToken!.Value;

            await ListBot();
            if (SelectedBot != null)
            {
                await SelectBot(SelectedBot);
            }
        }

        async Task ListBot()
        {
            // Each item of the response's "bots" array is converted to a list item; the list is
            // cleared first, so repeated calls do not duplicate bots.
            var botList = await AskMeXGateKeeperClient.Instance.Get("/api/askmegatekeeper_botnoy_findbot", APP_ID, _currentUserSessionId);
            _bots.Clear();
            _bots.AddRange((botList["bots"] as JArray).Select(item => item.ToObject<BrownieBotListItem>()));
            StateHasChanged();
        }

        async Task ShareBot()
        {
            IsBusy = true;
            // Fetches the share key of the currently selected bot and shows it in the share modal.
            var shareInfo = await AskMeXGateKeeperClient.Instance.Get($"/api/askmegatekeeper_botnoy_getsharekey?bot={SelectedBot}", APP_ID, _currentUserSessionId);
            CurrentShareInfo = shareInfo.ToObject<BotShareInfo>();
            ShowModal("shareModal");
            IsBusy = false;
        }

        async Task NewBot()
        {
            // A cancelled prompt returns null and stops the method.
            var name = await JSPrompt("กรุณาตั้งชื่อให้บอท เป็นภาษาอังกฤษตัวพิมพ์เล็ก");
            if (name == null)
            {
                return;
            }

            // Keeps only ASCII letters and lowercases them, so "My Bot2" becomes "mybot". When
            // that differs from the input, the user must confirm the changed name before the bot
            // is created.
            var newName = new string(name.Where(c => char.IsAsciiLetter(c)).Select(c => char.ToLower(c)).ToArray());
            if (newName != name)
            {
                if (!await Confirm($"ชื่อของน้องบอทจะเป็น: {newName} พี่ยืนยันหรือไม่?"))
                {
                    return;
                }
            }

            IsBusy = true;
            await AskMeXGateKeeperClient.Instance.PostJsonAsync("/api/askmegatekeeper_botnoy_createbot", new
            { name = newName },
            APP_ID, _currentUserSessionId);
            // The bot list is reloaded after creation so the new bot appears.
            await ListBot();
            IsBusy = false;
        }

        async Task JoinBot()
        {
            var inviteCode = await JSPrompt("กรุณาใส่ Share Token ที่พี่ได้รับมา");
            if (inviteCode == null)
            {
                return;
            }

            IsBusy = true;
            BotShareInfo request = null!;
            // The token is decoded locally first; any failure there is reported as an invalid
            // token without calling the service.
            try
            {
                 request = BotShareInfo.FromToken(inviteCode);
            }
            catch (Exception)
            {
                AlertThenForget("Share Token ไม่ถูกต้อง กรุณาลองใหม่อีกครั้ง");
                IsBusy = false;
                return;
            }

            // Gatekeeper errors show the service's own message, and other errors show a generic
            // one. On success the joined bot is opened through the botId in the response.
            try
            {
                var result = await AskMeXGateKeeperClient.Instance.PostJsonAsync("/api/askmegatekeeper_botnoy_joinbot", request,
                APP_ID, _currentUserSessionId);
                await SelectBot((string)result["botId"]);
            }
            catch (AskMeXGateKeeperClient.GateKeeperException ex)
            {
                AlertThenForget($"ไม่สามารถเข้าร่วมบอท {request.bot} ได้ เพราะ {ex.Message} กรุณาลองใหม่อีกครั้ง");
            }
            catch (Exception)
            {
                AlertThenForget($"ไม่สามารถเข้าร่วมบอท {request.bot} ได้ กรุณาลองใหม่อีกครั้ง");
            }
            IsBusy = false;
        }

        async void UnselectBot()
        {
            // AbortCheck returning true means the user declined, so nothing is cleared in that
            // case.
            if (await AbortCheck("Are you sure? Unsaved Changes will be lost")) { return; }
            BotQAList.Clear();

            SelectedBot = null;
            // Dropping the table client and the selection ensures later saves cannot target the
            // former bot.
            _botTable = null!;
            StateHasChanged();
        }

        async Task SelectBot(string bot)
        {

            // Ensure is new session
            APP_ID = "brownieadmin-" + bot;
            // APP_ID and the session are replaced before any request, so the admin call and
            // everything after it carry the per-bot app id and a new session.
            _currentUserSessionId = Guid.NewGuid().ToString();

            IsBusy = true;
            SelectedBot = bot;
            // The selection is rendered first, so the page switches to the bot view while loading
            // continues under the busy flag.
            StateHasChanged();

            // Reset tabs
            if (_tabsRef != null)
            {
                await _tabsRef.ShowFirstTabAsync();
            }

            // Load Bot Settings
            var json = await AskMeXGateKeeperClient.Instance.Get($"/api/askmegatekeeper_botnoy_adminsas?bot={bot}", APP_ID, _currentUserSessionId);

            // Settings come from the response's "settings" object and are normalized by
            // EnsuresSettingsValid; the admin info is read from the whole response.
            BotSettings = (json["settings"] as JObject).ToObject<BrownieSettings>();
            BotSettings.EnsuresSettingsValid();

            BotAdminInfo = json.ToObject<BrownieAdminInfo>();
            _botTable = new TableClient(new Uri(BotAdminInfo.SasUrl));

            // new method
            BrownieInstance = await BrownieBotInstance.GetBot(bot);
            // The workspace from the admin info is set on the instance before its data and
            // documents are read.
            BrownieInstance.BotWorkspace = BotAdminInfo.Workspace;

            // Mirrors the instance's busy flag onto the page and re-renders with the thread-safe
            // variant, since the event can be raised away from the render context.
            BrownieInstance.StateHasChanged += () =>
            {
                IsBusy = BrownieInstance.IsBusy;
                StateHasChangedThreadSafe();
            };

            BrownieComponent.TokenIsRequired = TokenIsRequired;

            // Entry data and the document list load in parallel and are awaited together before
            // the busy flag clears.
            var botDataLoading = BrownieInstance.ReadBotData();

            var pdfList = BrownieInstance.ReadBotDocument(BotAdminInfo.Workspace, false);

            BrownieComponent.Bot = BrownieInstance;

            // Wait for all completed
            await Task.WhenAll(botDataLoading, pdfList);

            IsBusy = false;
            StateHasChanged();
        }

        async Task ReEmbedAll()
        {
            // Runs only when the exact text "CONFIRM!!!" is typed; any other input or a cancel
            // aborts.
            var passcode = await JSPrompt("คุณแน่ใจหรือไม่? กรุณาพิมพ์ CONFIRM!!! เพื่อยืนยัน");
            if (passcode != "CONFIRM!!!") { return; }

            IsBusy = true;
            await ShowProcessModal("Processing...");
            for (var i = 0; i < BotQAList.Count; i++)
            {
                var row = BotQAList[i];
                // Clearing the story forces UpsertEntry to regenerate the story and embedding, and
                // keepOwner leaves the last editor unchanged.
                row.GeneratedStory = null;
                await UpsertEntry(row, showProgress: false, keepOwner: true);

                await UpdateProgress($"Processing {i + 1} of {BotQAList.Count} completed.", (double)i / BotQAList.Count);
            }
            IsBusy = false;
            await HideProcessModal();
        }

        async Task GenerateQuestion(BrownieKnowledgeEntry entry)
        {
            // Entries with an empty answer are skipped.
            if (string.IsNullOrEmpty(entry.Answer)) { return; }


            var promptTemplate = @$"{entry.Answer}

Consider above as answer.
Generate question for the answer, in Thai.
Do not include person names in question.

";
            // The answer is placed at the top of the prompt, followed by instructions to write a
            // Thai question without person names. The reply, sampled at temperature 1 with at most
            // 1000 tokens, overwrites the entry's question.
            entry.Question = await GCOpenAIPlatform.Instance.GetGeminiResponse(promptTemplate, new OpenAIHyperParameter{ Temperature = 1, MaxTokens = 1000});
        }

        /// <summary>
        /// Maps a score onto 0..1 relative to min and max, and a null score gives 0. With min 0.5
        /// and max 1.0: a score of 0.75 gives 0.25/0.5 = 0.5, a score of 0.4 clamps to 0, and a
        /// score of 1.2 clamps to 1.
        /// </summary>
        double Helper_ScaleValue(double? score, double min, double max)
        {
            if (!score.HasValue) { return 0; }

            var range = max - min;

            return Math.Min(Math.Max(score.Value - min, 0) / range, 1);
        }


        /// <summary>
        /// Chat component reference; SelectBot hands it the bot instance and the token callback.
        /// </summary>
        BrownieBot BrownieComponent { get; set; }

        /// <summary>
        /// The setter ignores assignments, so reads always return the current instance's chat
        /// session.
        /// </summary>
        public OpenAIChatSession TestSession { get => BrownieInstance.ChatSession; set { } }

        public async void StartBot()
        {
            // Loads the component with a null argument, then points the component's bot at this
            // bot's workspace.
            await BrownieComponent.LoadBot(null!);
            BrownieComponent.Bot.BotWorkspace = BotAdminInfo.Workspace;
        }

        public string? CurrentPrompt { get; set; }

        void RestartSession()
        {
            BrownieInstance.RestartSession();
        }


        void SubmitPrompt()
        {
            BrownieInstance.SubmitPrompt(CurrentPrompt);
        }

        protected override void OnEnter(bool shift)
        {
            BrownieInstance.SubmitPrompt(CurrentPrompt);
        }

        async Task<string> TokenIsRequired()
        {
            // On a failed refresh the app navigates home with a forced reload and returns an empty
            // string. Otherwise the refreshed token is pushed into both singletons and returned to
            // the caller.
            if (!await RefreshToken())
            {
                NavigationManager.NavigateTo("/", true);
                return String.Empty;
            }

            GCOpenAIPlatform.Instance.UserToken = _AccessToken!.Value;
            AskMeXGateKeeperClient.Instance.AccessToken = _AccessToken!.Value;
            return _AccessToken!.Value;
        }

        public void ClearProgressModal()
        {
            // Used at the end of the upload, delete and process paths to clear the busy flag and
            // the modal together.
            IsBusy = false;
            HideProcessModal();
        }

        async Task<byte[]> GenerateThumbnail(string documentFileName)
        {

            // The thumbnail is rendered by the JavaScript module from the document's workspace
            // URL, so the document must already be uploaded.
            var pdfUrl = BotAdminInfo.Workspace.GetDocumentUrl(documentFileName);

            _pdfScript ??= await JS.InvokeAsync<IJSObjectReference>("import", "/js/pages/consultmeunlimited.js");

            var pdfRef = await _pdfScript.InvokeAsync<IJSObjectReference>("pdfHandling");
            var base64String = await pdfRef.InvokeAsync<string>("generateThumbnail", pdfUrl);

            var base64Prefix = ";base64,";
            // The script returns a data URL, and only the text after ";base64," is decoded. If
            // that marker is missing, IndexOf gives -1, so decoding starts at -1 + 8 = 7.
            var base64StartIndex = base64String.IndexOf(base64Prefix) + base64Prefix.Length;

            var bytes = new byte[0];
            try
            {
                bytes = Convert.FromBase64String(base64String.Substring(base64StartIndex));

            }
            catch (Exception)
            {
                // On a decode failure, an empty byte array is returned, and the start index plus
                // the first 50 characters are logged to Sentry.
                Sentry.SentrySdk.AddBreadcrumb("Cover data", data: Util.GetDict(
                    new { base64StartIndex, base64String = base64String.Substring(0, Math.Min(50, base64String.Length)) }
                    ));
                Sentry.SentrySdk.CaptureMessage("Could not generate cover");
            }

            return bytes;
        }
        async Task<bool> UploadBrownieDocumentToWorkspace(MemoryStream ms, string documentFileName)
        {

            // Runs in two phases, embedded upload and then thumbnail; either failure alerts the
            // user and returns false, and true means both phases succeeded.
            IsBusy = true;
            ShowProcessModal("Preparing...");

            try
            {
                var embeddedResult = await Task.Run(async () =>
                {
                    // The upload and embedding run off the UI thread and report progress through
                    // UpdateProgress, tagged with this page's session.
                    return await DocEmbed.UploadAndEmbedPDFFile(BotAdminInfo.Workspace, ms, documentFileName, "brownie", _currentUserSessionId, UpdateProgress);
                });

            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                AlertThenForget("ไฟล์ PDF นี้ ถูกสร้างขึ้นด้วย Acrobat เวอร์ชั่นเก่าที่วิธีการอ่าน PDF ของเราไม่รองรับ กรุณาเปิดไฟล์ด้วย Acrobat แล้วบันทึกอีกครั้ง เพื่ออัพเกรดไฟล์เป็นเวอร์ชั่นใหม่ และทดลองอีกครั้ง");
                Sentry.SentrySdk.CaptureMessage("User upload PDF with MD5 hash algorithm", Sentry.SentryLevel.Warning);
                return false;
            }
            catch (Exception ex)
            {
                AlertThenForget("ไม่สามารถอัพโหลดไฟล์ได้สำเร็จ กรุณาลองอัพโหลดไฟล์ใหม่อีกครั้ง หน้าจอ Brownie จะเริ่มประมวลผลต่อจากเดิม\r\n\r\n" + ex.Message);
                ClearProgressModal();
                return false;
            }

            try
            {

                var thumbnail = await GenerateThumbnail(documentFileName);

                // Upload to BLob 
                await DocEmbed.UploadThumbnail(BotAdminInfo.Workspace, documentFileName, thumbnail);

            }
            catch (Exception ex)
            {

                AlertThenForget("ไม่สามารถสร้างภาพหน้าปกได้สำเร็จ กรุณาลองอัพโหลดไฟล์ใหม่อีกครั้ง หน้าจอ Brownie จะเริ่มประมวลผลต่อจากเดิม\r\n\r\n" + ex.Message);
                ClearProgressModal();
                return false;
            }

            ClearProgressModal();
            return true;
        }

        async Task UploadPdf((MemoryStream, string) fileData)
        {
            var success = false;

            IsBusy = true;
            await ShowProcessModal("Preparing...");

            // The document list is reloaded with a refresh only when the upload succeeded; the
            // modal is cleared in both cases.
            await Task.Run(async () =>
            {
                success = await UploadBrownieDocumentToWorkspace(fileData.Item1, fileData.Item2);
            });

            if (success)
            {
                await ShowProcessModal("Getting Data...");
                await LoadBrownieDocument(true);
            }

            ClearProgressModal();
        }

        async Task LoadBrownieDocument(bool refresh = false)
        {
            IsBusy = true;
            // With refresh false, as in SelectBot, the instance decides whether to reuse what it
            // has; UploadPdf passes true to force a reload.
            await BrownieInstance.ReadBotDocument(BotAdminInfo.Workspace, refresh);
            IsBusy = false;
        }

        void ToggleDeleteMode()
        {
            _IsDeleteMode = !_IsDeleteMode;
            StateHasChanged();
        }

        async Task DeleteBlobPdf(EmbeddedDocument doc)
        {
            if (!await Confirm("Are you sure?")) { return; }
            IsBusy = true;
            await ShowProcessModal("กำลังดำเนินการลบข้อมูล");
            // The embedded document is deleted from the workspace before it is removed from the
            // local list.
            await DocEmbed.DeleteEmbededDocument(BotAdminInfo.Workspace, doc.DocFileName);
            BrownieInstance.BotDocuments.Remove(doc);
            ClearProgressModal();
        }

        public IEnumerable<BrownieKnowledgeEntry> FilteredEntries
        {
            get
            {
                // Three views: the deleted view lists disabled entries of all groups, and no
                // selected group lists ungrouped entries, disabled ones included. A selected group
                // lists only its enabled entries, so a disabled entry in "HR" appears only in the
                // deleted view.
                if (IsSelectDeletedGroup)
                {

                    return BotQAList.Where(row => row.IsDisabled);
                }

                if (string.IsNullOrEmpty(SelectedGroup))
                {

                    return BotQAList.Where(row => string.IsNullOrEmpty(row.QuestionGroup));
                }
                else
                {

                    return BotQAList.Where(row => row.QuestionGroup == SelectedGroup).Where(row => !row.IsDisabled);
                }
            }
        }

        async Task AddEntry()
        {
            // A new GUID row key is assigned on each attempt. Only a successful save adds the item
            // to the list and replaces the form with a fresh entry, so a failed save keeps the
            // form's content.
            NewItem.RowKey = Guid.NewGuid().ToString();
            if (!await UpsertEntry(NewItem)) { return; }
            BotQAList.Add(NewItem);
            NewItem = new BrownieKnowledgeEntry();
            StateHasChanged();
        }

        public async void ToggleDisabled(BrownieKnowledgeEntry entry)
        {
            // The flip is written straight to the table with a full replace and no story
            // regeneration. IsDirty stays true if the write fails, so SaveAllDirty can retry it
            // later.
            entry.IsDisabled = !entry.IsDisabled;
            entry.IsDirty = true;
            try
            {
                await _botTable.UpsertEntityAsync(entry, TableUpdateMode.Replace);
                entry.IsDirty = false;
            }
            catch (Exception ex)
            {

                Alert("Failed to Save Entry. \r\n" + ex.Message);
            }
            StateHasChanged();
        }
        async Task DeleteEntry(BrownieKnowledgeEntry entry)
        {
            if (await AbortCheck("Delete this entry?")) { return; }

            try
            {
                // ETag.All deletes the row whatever its current version.
                await _botTable.DeleteEntityAsync(entry.PartitionKey, entry.RowKey, ETag.All);
            }
            catch (Exception ex)
            {
                Alert("Failed to Delete Entry. \r\n" + ex.Message);
            }

            BotQAList.Remove(entry);
            StateHasChanged();


        }

        /// <summary>
        /// Central save path for entries. It checks for a duplicate RefId, then an empty answer,
        /// then a malformed URL, and stops at the first failure. Then it generates a story and
        /// embedding if needed, stamps the owner, partition and time, and replaces the table row.
        /// It returns true only when the row was written.
        /// </summary>
        async Task<bool> UpsertEntry(BrownieKnowledgeEntry entry, bool showProgress = true, bool keepOwner = false)
        {

            // Compares by reference (entry != b) so that re-saving an entry already in BotQAList
            // does not collide with itself.
            if (!string.IsNullOrEmpty(entry.RefId) && BotQAList.Any(b => b.RefId == entry.RefId && entry != b))
            {
                Alert("Ref# " + entry.RefId + " ถูกใช้งานไปแล้ว");
                return false;
            }

            if (string.IsNullOrEmpty(entry.Answer))
            {
                Alert("ข้อมูลความรู้ ไม่สามารถเป็นช่องว่างได้");
                return false;
            }

            if (!string.IsNullOrEmpty(entry.Url) && !_MatchUrl.IsMatch(entry.Url))
            {
                Alert("รุปแบบของลิงค์แนบ ไม่ถูกต้อง");
                return false;
            }


            // The modal and busy flag are touched only when showProgress is set; bulk callers pass
            // false and manage their own progress.
            if (showProgress)
            {
                await ShowProcessModal("Uploading...");
                IsBusy = true;
            }

            // A story is generated only when none exists and the entry is not in the jargons
            // group. Callers force regeneration by clearing GeneratedStory first.
            if (string.IsNullOrEmpty(entry.GeneratedStory) && entry.QuestionGroup != GROUP_JARGONS)
            {
                // Quadruple braces in this interpolated verbatim string emit {{Question}} and
                // {{Answer}} Handlebars placeholders, which RunHandlebars fills from the entry.
                var storyPT = @$"Question:
{{{{Question}}}}
Answer:
{{{{Answer}}}}";
                var story = PromptTemplateUtil.RunHandlebars(storyPT, entry);
                try
                {

                    var emb = await GenAI.EmbeddingsGenerative(@$"{{{{knowledge}}}}

Carefully consider {{{{knowledge_reference_tag}}}} then Generate a fictional story about {{{{knowledge_reference_tag}}}} in 10 sentences using English.
Do not start with 'Once upon a time'.
Retain all jargons and abbreviations in the {{{{knowledge_reference_tag}}}}.
", new
                    {
                        knowledge = story,
                        knowledge_reference_tag = "Question and Answer"
                    });

                    // The generated chunk is kept as the story, and the embedding is stored as
                    // base64 on the entry.
                    entry.GeneratedStory = emb.Chunk;
                    entry.VectorBase64 = emb.Base64EncodedEmbeddings;
                }
                catch (Exception ex)
                {
                    await HideProcessModal();
                    AlertThenForget(FrontendUtil.GetMessage(ex));
                    IsBusy = false;
                    return false;
                }

                // Decompresses the vector on a background thread after a new embedding is set.
                await Task.Run(entry.EnsuresVectorDecompressed);
            }

            var account = await AuthenticationStateProvider.GetAuthenticationStateAsync();
            // The creator is recorded only once, while the editor is overwritten unless keepOwner
            // is set; "N/A" stands in when the identity has no name.
            if (string.IsNullOrEmpty(entry.CreatorUserEmail))
            {
                entry.CreatorUserEmail = account.User?.Identity?.Name ?? "N/A";
            }
            if (!keepOwner)
            {
                entry.UserEmail = account.User?.Identity?.Name ?? "N/A";
            }
            // The bot name is the partition key, so all of a bot's entries share one partition;
            // the timestamp is set on the client.
            entry.PartitionKey = SelectedBot!;
            entry.Timestamp = DateTimeOffset.UtcNow;
            try
            {
                await _botTable.UpsertEntityAsync(entry, TableUpdateMode.Replace);
            }

            catch (Exception ex)
            {
                Alert("Failed to Add Entry. \r\n" + ex.Message);
                await HideProcessModal();
                if (showProgress)
                {
                    IsBusy = false;
                }
                StateHasChanged();
                return false;
            }
            // Dirty is cleared only after the table write succeeds.
            entry.IsDirty = false;

            if (showProgress)
            {
                IsBusy = false;
                await HideProcessModal();
            }



            return true;
        }

        public async void SetQuestionGroup(BrownieKnowledgeEntry entry, string? groupName)
        {
            // A null group name prompts the user, and an empty or cancelled answer aborts; a given
            // name is applied directly.
            if (groupName == null)
            {
                groupName = await base.JSPrompt("ชื่อกลุ่ม");

                if (string.IsNullOrEmpty(groupName))
                {
                    return;
                }
            }


            IsBusy = true;
            entry.QuestionGroup = groupName;
            // Saved without its own progress modal, and with keepOwner false, so the current user
            // becomes the recorded editor.
            await UpsertEntry(entry, showProgress: false);
            IsBusy = false;
            StateHasChanged();
        }

        public async void SaveAllDirty()
        {
            IsBusy = true;
            await ShowProcessModal("Processing...");
            int count = 0;
            // The count is a double, so the progress fraction is real: after 3 of 4 dirty entries
            // it reports 0.75.
            double dirtyCount = BotQAList.Count(row => row.IsDirty);
            foreach (var item in BotQAList.Where(row => row.IsDirty))
            {
                await UpsertEntry(item, false);

                count++;
                await UpdateProgress($"Uploaded...{count}/{dirtyCount}", count / dirtyCount);
            }

            IsBusy = false;
            HideProcessModal();
            StateHasChanged();
        }

        async Task AddImage(BrownieKnowledgeEntry entry, MemoryStream ms)
        {
            // The image is resized to at most 1024 pixels wide and named after the entry's row
            // key.
            var url = await UploadImageToWorkspace(ms, "attachment-" + entry.RowKey + ".webp", 1024);
            entry.Image = url;

            await UpsertEntry(entry, keepOwner: true);
        }

        async Task DeleteImage(BrownieKnowledgeEntry entry)
        {
            var account = await AuthenticationStateProvider.GetAuthenticationStateAsync();
            var userEmail = account.User?.Identity?.Name ?? "N/A";
            // Only the entry's creator or the bot owner may delete its image.
            if (entry.CreatorUserEmail != userEmail && BotAdminInfo.UserRole != "owner")
            {
                AlertThenForget("คุณไม่สามารถลบไฟล์ได้ กรุณาติดต่อเจ้าของข้อมูล หรือ เจ้าของบอท เพื่อทำการลบไฟล์");
                return;
            }

            if (!await Confirm("ต้องการลบไฟล์หรือไม่? ไฟล์ที่ถูกลบ สามารถกู้คืนได้ภายใน 7 วัน โดยติดต่อผู้ดูแลระบบ TorsaTec"))
            {
                return;
            }

            IsBusy = true;
            await ShowProcessModal("Deleting...");
            // The file is deleted before the entry is saved with no image; keepOwner leaves the
            // editor unchanged.
            await FrontendUtil.DeleteFile(BotAdminInfo.Workspace, entry.Image, AuthenticationStateProvider);
            await HideProcessModal();
            entry.Image = null!;
            await UpsertEntry(entry, keepOwner: true);

            IsBusy = false;
        }

        async Task DeployImage(BrownieKnowledgeEntry entry)
        {
            // Only public bots can deploy images; for other bots the method returns silently.
            if (!BotAdminInfo.IsPublicBot) { return; }
            if (!await Confirm("ต้องการเผยแพร่ภาพนี้หรือไม่ ภาพใหม่จะแสดงผลภายใน 15-30 นาที")) { return; }

            IsBusy = true;
            await ShowProcessModal("Deploying File...");
            try
            {

                // Only the file-name part of the image URL is passed to the deploy call.
                var filename = Path.GetFileName(entry.Image);
                await FrontendUtil.DeployFile(BotAdminInfo.Workspace, filename, APP_ID, _currentUserSessionId);

            }
            catch (Exception ex)
            {

                AlertThenForget(FrontendUtil.GetMessage(ex));
            }

            await HideProcessModal();
            IsBusy = false;
        }

        async Task ImportFAQExcel(Stream stream)
        {
            // Registers the code-page encodings that ExcelDataReader needs for legacy workbook
            // formats.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            var matching = new Dictionary<string, BrownieKnowledgeEntry>();
            var matchingByRef = new Dictionary<string, BrownieKnowledgeEntry>();
            foreach (var item in BotQAList)
            {
                // When two existing entries share a question, the later one wins the key. Entries
                // without a question are matched by RefId only.
                if (item.Question != null)
                {
                    matching[item.Question] = item;
                }
                if (!string.IsNullOrEmpty(item.RefId))
                {
                    matchingByRef[item.RefId] = item;
                }
            }


            // Imported and new rows record the importing user as both creator and editor.
            var account = await AuthenticationStateProvider.GetAuthenticationStateAsync();
            string userEmail = account?.User?.Identity?.Name ?? "N/A";

            await ShowProcessModal("Reading Data...");
            int row = 0;
            try
            {
                // Column 0 is the question, column 1 the answer, and the optional columns 2 and 3
                // are the group and URL. Leading hyphens, spaces and apostrophes are trimmed from
                // every cell.
                using var reader = ExcelReaderFactory.CreateReader(stream);

                await Task.Run(async () =>
                {
                    var count = reader.RowCount;
                    while (reader.Read())
                    {
                        row++;
                        // A row with both question and answer empty needs confirmation. Declining
                        // ends the whole import, though rows already processed stay saved.
                        if (reader.IsDBNull(0) && reader.IsDBNull(1))
                        {
                            if (!await Confirm($"ข้อมูลทั้งคำถามและคำตอบ ใน Row {row} เป็นค่าว่าง คุณต้องการดำเนินการต่อหรือไม่ ?"))
                            {
                                IsBusy = false;
                                StateHasChanged();
                                return;
                            }
                            continue;
                        }
                        var entry = new BrownieKnowledgeEntry
                        {
                            Question = reader.IsDBNull(0) ? string.Empty : reader.GetString(0).TrimStart('-', ' ', '\''),
                            Answer = reader.IsDBNull(1) ? string.Empty : reader.GetString(1).TrimStart('-', ' ', '\''),
                            QuestionGroup = (reader.FieldCount >= 3 && !reader.IsDBNull(2)) ? reader.GetString(2).TrimStart('-', ' ', '\'') : string.Empty,
                            Url = (reader.FieldCount >= 4 && !reader.IsDBNull(3)) ? reader.GetString(3).TrimStart('-', ' ', '\'') : string.Empty,
                            UserEmail = userEmail,
                            CreatorUserEmail = userEmail
                        };

                        // A question over 1000 characters or an answer over 10000 stops the
                        // import; the catch below reports the row number.
                        if (entry.Question?.Length > 1000 || entry.Answer?.Length > 10000)
                        {
                            var errorDetail = new ErrorDetail();
                            errorDetail.Message = "คำถาม ยาวได้ไม่เกิน 1,000 ตัวอักษร และความยาวคำตอบ ได้ไม่เกิน 10,000 ตัวอักษร";
                            throw new ExceptionWithErrorDetail(errorDetail);
                        }

                        await UpdateProgress($"กำลังบันทึก: {entry.Question} {row}/{count}...", (double)row / count);

                        // The question is tried first, then RefId when the row has one.
                        if (entry.Question is not null && (matching.TryGetValue(entry.Question, out var oldEntry) || (entry.RefId != null && matchingByRef.TryGetValue(entry.RefId, out oldEntry))))
                        {
                            // Update
                            if (oldEntry.Answer != entry.Answer)
                            {
                                // A changed answer clears the story, so UpsertEntry re-embeds the
                                // entry; an unchanged answer keeps its existing vector.
                                oldEntry.GeneratedStory = null;
                                oldEntry.Answer = entry.Answer;
                            }

                            // The URL is always taken from the sheet, so a blank or missing URL
                            // cell clears the old link.
                            oldEntry.Url = entry.Url;
                            oldEntry.Image = entry.Image ?? oldEntry.Image;
                            oldEntry.RefId = entry.RefId ?? oldEntry.RefId;
                            oldEntry.IsDirty = true;
                        }
                        else
                        {
                            // A row that matches no existing entry is appended to the list and
                            // then saved like an update.
                            BotQAList.Add(entry);
                            oldEntry = entry;
                        }

                        // Every row is written to the table as soon as it is read, without a
                        // progress modal per row.
                        await UpsertEntry(oldEntry, false);
                    }
                });

            }
            catch (ExceptionWithErrorDetail ex)
            {
                // Length-limit errors show their detail message, and other errors show a generic
                // message with the row number and are sent to Sentry.
                AlertThenForget($"ไม่สามารถอ่านข้อมูลจาก Row: {row} ได้ เพราะ {ex.Message} กรุณาแก้ไขไฟล์ และลองอีกครั้ง");
            }
            catch (Exception ex)
            {
                AlertThenForget($"ไม่สามารถอ่านข้อมูลจาก Row: {row} ได้ กรุณาตรวจสอบอีกครั้ง");
                Sentry.SentrySdk.CaptureException(ex);
            }

            await HideProcessModal();
            IsBusy = false;
            StateHasChanged();
        }

        #region Settings
        public PersonaPrompt Settings_SelectedPersonaPrompt { get; set; }
        public void Settings_PromptEngineerTab()
        {
            // Selects the first persona when the prompt tab opens.
            Settings_SelectedPersonaPrompt = BotSettings.Prompt_PersonaList[0];
        }

        public void Settings_AddPersona()
        {
            // Appends a copy of the default persona prompt and selects it, so the user can edit it
            // right away.
            BotSettings.Prompt_PersonaList.Add(new PersonaPrompt
            {
                Prompt = @"Assistant is a professional and friendly customer support chatbot.
System is providing <knowledge> from internal company knowledge base.
User is an employee of the company.
Assistant must refer to <knowledge> provided by system to answer user question.
Be concise and only answer the user question.
If Assistant does not know the answer, assistant must answer I don't know.
If <knowledge> contains content in bracket, such as [Person Name <AA-BB-CC/0123>] - retain that format.

At the end of assistant answer, cite all knowledge ids used in this format: [REF-1], [REF-2]...",
                Title = "Copy of Default Persona",
                Description = "Use this persona as template and start customizing your prompt"
            });

            Settings_SelectedPersonaPrompt = BotSettings.Prompt_PersonaList.Last();
        }

        public async void Settings_RemoveSelectedPersona()
        {
            if (!await Confirm("Remove Persona: " + Settings_SelectedPersonaPrompt.Title + " ?")) { return; }

            BotSettings.Prompt_PersonaList.Remove(Settings_SelectedPersonaPrompt);

            // When the last persona is removed, a default copy is added, so a selected persona
            // always exists.
            if (BotSettings.Prompt_PersonaList.Count == 0)
            {
                Settings_AddPersona();
            }
            else
            {
                Settings_SelectedPersonaPrompt = BotSettings.Prompt_PersonaList.Last();
            }

            StateHasChanged();
        }
        public async void SaveSettings()
        {
            // A non-null message from the validity check means the prompts are invalid; it is
            // shown and nothing is sent.
            var validity = BotSettings.EnsurePromptsAreValid();
            if (validity != null)
            {
                AlertThenForget(validity);
                return;
            }
            IsBusy = true;
            await ShowProcessModal("Processing...");

            try
            {
                // Posts the bot name with the whole settings object; a failure shows the error,
                // and the modal still closes.
                var result = await AskMeXGateKeeperClient.Instance.PostJsonAsync("/api/askmegatekeeper_botnoy_savesettings", new
                {
                    bot = SelectedBot,
                    Settings = BotSettings
                }, APP_ID, _currentUserSessionId);
            }
            catch (Exception ex)
            {
                Alert("Cannot Save: " + ex.Message);
            }



            await HideProcessModal();

            IsBusy = false;
            StateHasChanged();
        }
        #endregion

        async Task UploadIcon(MemoryStream ms)
        {
            // The icon is resized to 256 pixels wide with a fixed name; only the settings object
            // changes here, so it is stored by the next SaveSettings.
            var url = await UploadImageToWorkspace(ms, "icon.webp", 256);
            BotSettings.Icon = url;
            StateHasChanged();
        }

        async Task<string> UploadImageToWorkspace(MemoryStream ms, string fileName, int maxWidth)
        {
            IsBusy = true;
            ShowProcessModal("Uploading");

            UpdateProgress("Resizing Image");
            // The image is resized to maxWidth before it is saved as webp, and the returned file
            // URL is what callers store.
            ms = FrontendUtil.EnsureImageSize(ms, maxWidth);

            UpdateProgress("Uploading Image");
            var url = await FrontendUtil.SaveFile(BotAdminInfo.Workspace, ms, "image/webp", fileName, AuthenticationStateProvider, _currentUserSessionId);

            IsBusy = false;
            HideProcessModal();
            return url;
        }

        async Task UploadFileToWorkspace(MemoryStream ms, string contentType, string fileName)
        {

            IsBusy = true;
            ShowProcessModal("Uploading PDF");

            // Saves the stream to the workspace with the given content type and name; the returned
            // URL is not used.
            await FrontendUtil.SaveFile(BotAdminInfo.Workspace, ms, contentType, fileName, AuthenticationStateProvider, _currentUserSessionId);

            IsBusy = false;
            HideProcessModal();
        }

        async Task ReRunGroup(string? oldGroup) {

            // Requires the exact text "CONFIRM!"; the prompt warns that the run is long and that
            // nobody else should edit the same group meanwhile.
            var confirmed = await JSPrompt("พิมพ์ CONFIRM! เพื่อยืนยัน การทำงานอาจใช้เวลาหลายนาที โปรดมั่นใจว่าไม่มีผู้ใช้งานท่านอื่น กำลังแก้ไขกลุ่มเดียวกัน");
            if (confirmed != "CONFIRM!") { return; }

            IsBusy = true;
            // Every entry whose group equals oldGroup gets its story cleared and is re-embedded. A
            // null oldGroup matches only entries whose group is null, not ones with an empty
            // string.
            foreach (var item in BotQAList.Where(row => row.QuestionGroup == oldGroup))
            {
                item.GeneratedStory = null;
                await UpsertEntry(item, showProgress: false, keepOwner: true);

                StateHasChanged();
            }
            IsBusy = false;
        }

        async Task RenameGroup(string oldGroup)
        {
            var newGroupName = await base.JSPrompt("ชื่อใหม่ของ " + oldGroup);

            if (string.IsNullOrEmpty(newGroupName)) { return; }

            // Names that differ only in case or outer spaces count as unchanged, so renaming "HR "
            // to "hr" does nothing.
            if (newGroupName.Trim().ToLowerInvariant() == oldGroup.Trim().ToLowerInvariant()) { return; }
            // The new name is selected first, so the view follows the entries as they move.
            this.SelectedGroup = newGroupName;

            IsBusy = true;
            // Each entry of the old group is rewritten with the new name and an unchanged owner.
            // Its story is kept, so it is not re-embedded, except that an entry moved out of the
            // jargons group has no story and gets one generated.
            foreach (var item in BotQAList.Where(row => row.QuestionGroup == oldGroup))
            {
                item.QuestionGroup = newGroupName;
                await UpsertEntry(item, showProgress: false, keepOwner: true);

                StateHasChanged();
            }
            IsBusy = false;
        }
    }
}
