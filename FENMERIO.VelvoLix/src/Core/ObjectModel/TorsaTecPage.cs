using Blazored.LocalStorage;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using FENMERIO.TorsaTec;
using FENMERIO.TorsaTec.BlazorCore;
using FENMERIO.TorsaTec.OpenAI;
using FENMERIO.TorsaTec.OpenAI.Types;
using FENMERIO.VelvoLix.Core.Types;
using Newtonsoft.Json.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FENMERIO.VelvoLix.Core.ObjectModel;

/// <summary>
/// Base of the chat pages. Sessions live in the browser's local storage: the list under
/// SessionKind, each session under SessionKind/SessionId. The page opens the session that the
/// SessionId route parameter names, or a new one.
/// </summary>
public abstract class TorsaTecPage<T> : BaseBlazorPage where T : OpenAIChatSession
{
    [Inject]
    public ILocalStorageService LocalStorage { get; set; }

    [Parameter]
    public string SessionId { get; set; }

    public T ChatSession { get; set; }

    public string CurrentUserPrompt { get; set; }

    public ProgressReport CurrentProgress { get => ProgressReport; set => ProgressReport = value; }

    public List<SessionListItem> AvailableSession { get; set; } = new();

    public abstract string SessionKind { get; }

    public abstract string UrlPrefix { get; }

    public string Helper_ShowIfNewSession => Helper_ShowIf(!ChatSession.ChatPrompts.Any(p => p.Role == ChatPromptRoles.User));

    private bool _IsPageLoaded;

    protected abstract Task<T> OnSessionCreating();

    protected virtual Task OnSessionLoaded() => Task.CompletedTask;

    protected abstract Task OnSubmittingPrompt(string userPrompt);

    private string SessionStorageKey(string id) => $"{SessionKind}/{id}";

    /// <summary>
    /// Sessions are stored as System.Text.Json text. References keep their source document as a
    /// JObject, which System.Text.Json cannot read back without this converter.
    /// </summary>
    private static readonly JsonSerializerOptions SessionJson = new() { Converters = { new JObjectConverter() } };

    private sealed class JObjectConverter : JsonConverter<JObject>
    {
        public override JObject Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            using var document = JsonDocument.ParseValue(ref reader);
            return JObject.Parse(document.RootElement.GetRawText());
        }

        public override void Write(Utf8JsonWriter writer, JObject value, JsonSerializerOptions options) =>
            writer.WriteRawValue(value.ToString(Newtonsoft.Json.Formatting.None));
    }

    protected override async Task OnParametersSetAsync()
    {
        if (ChatSession != null && (SessionId == null || SessionId == ChatSession.SessionId))
        {
            return;
        }

        // A new session stands until the saved one is read, so the page always has a session to draw.
        ChatSession = await OnSessionCreating();
        if (SessionId != null)
        {
            var json = await LocalStorage.GetItemAsStringAsync(SessionStorageKey(SessionId));
            var saved = json == null ? null : JsonSerializer.Deserialize<T>(json, SessionJson);
            if (saved != null)
            {
                saved.Client = GCOpenAIPlatform.Instance;
                saved.ChatPrompts.ForEach(p => p.Session = saved);
                ChatSession = saved;
            }
        }
        AvailableSession = await LocalStorage.GetItemAsync<List<SessionListItem>>(SessionKind) ?? new();
        await OnSessionLoaded();
        // Handlers that OnPageLoaded attached belong to the session that was replaced.
        if (_IsPageLoaded)
        {
            await OnPageLoaded();
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);
        _IsPageLoaded |= firstRender;
    }

    public void NewSession()
    {
        NavigationManager.NavigateTo(UrlPrefix, false);
        SessionId = null;
        ChatSession = null;
        _ = OnParametersSetAsync().ContinueWith(_ => StateHasChangedThreadSafe());
    }

    public async Task SaveSession()
    {
        var title = ChatSession.ChatPrompts.FirstOrDefault(p => p.Role == ChatPromptRoles.User)?.Content ?? ChatSession.SessionName;
        await LocalStorage.SetItemAsStringAsync(SessionStorageKey(ChatSession.SessionId), JsonSerializer.Serialize(ChatSession, SessionJson));
        AvailableSession.RemoveAll(s => s.Id == ChatSession.SessionId);
        AvailableSession.Insert(0, new SessionListItem { Id = ChatSession.SessionId, Title = title.Length > 60 ? title[..60] : title, Updated = DateTime.Now });
        await LocalStorage.SetItemAsync(SessionKind, AvailableSession);
        if (SessionId != ChatSession.SessionId)
        {
            SessionId = ChatSession.SessionId;
            NavigationManager.NavigateTo($"{UrlPrefix}/{SessionId}", false);
        }
    }

    public async Task DeleteSession(SessionListItem item)
    {
        if (!await Confirm($"Delete \"{item.Title}\"?")) return;
        await LocalStorage.RemoveItemAsync(SessionStorageKey(item.Id));
        AvailableSession.RemoveAll(s => s.Id == item.Id);
        await LocalStorage.SetItemAsync(SessionKind, AvailableSession);
        if (item.Id == ChatSession.SessionId)
        {
            NewSession();
        }
    }

    public Task SubmitPrompt() => SubmitPrompt(CurrentUserPrompt);

    public async Task SubmitPrompt(string prompt)
    {
        if (IsBusy || string.IsNullOrWhiteSpace(prompt)) return;
        IsBusy = true;
        CurrentUserPrompt = string.Empty;
        StateHasChanged();
        try
        {
            await RefreshToken();
            await OnSubmittingPrompt(prompt);
            await SaveSession();
        }
        catch (Exception ex)
        {
            AlertThenForget(FrontendUtil.GetMessage(ex));
        }
        finally
        {
            IsBusy = false;
            await StateHasChangedThreadSafe();
        }
    }

    /// <summary>
    /// Enter sends the prompt; Shift+Enter starts a new line. Leaving the text box first makes a
    /// binding that updates on change hand its text to CurrentUserPrompt.
    /// </summary>
    public async Task HandleEnter(KeyboardEventArgs e)
    {
        OnEnter(e.ShiftKey);
        if ((e.Key == "Enter" || e.Code == "NumpadEnter") && !e.ShiftKey)
        {
            await JS.InvokeVoidAsync("eval", "document.activeElement.blur()");
            await SubmitPrompt();
        }
    }

    public bool DetectPowerpointSummaryFormat(OpenAIChatMessage message) => message.Content?.TrimStart().StartsWith("<!--powerpoint-->") == true;

    public bool DetectEssay(OpenAIChatMessage message) => message.Content?.TrimStart().StartsWith("<!--essay-->") == true;

    public Task GeneratePowerPoint(OpenAIChatMessage message) => SaveToBrowser("presentation.pptx", OfficeFiles.BuildPresentation(message.Content));

    public Task GenerateDocx(OpenAIChatMessage message) => SaveToBrowser("document.docx", OfficeFiles.BuildDocument(message.Content));

    private async Task SaveToBrowser(string fileName, byte[] content)
    {
        await using var module = await JS.InvokeAsync<IJSObjectReference>("import", "/js/savefile.js");
        await module.InvokeVoidAsync("saveFile", fileName, Convert.ToBase64String(content));
    }
}
