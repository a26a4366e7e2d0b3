using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.JSInterop;

namespace FENMERIO.TorsaTec.BlazorCore
{
    /// <summary>
    /// Base of the app pages. After the first render: a page that requires sign-in sends a
    /// signed-out user to the sign-in page; otherwise the token is refreshed, OnPageLoading runs,
    /// the queued JS modules are imported, OnPageLoaded runs and the page renders again.
    /// Modals and dialogs use the global JS functions showModal(selector), hideModal(selector),
    /// prompt, confirm and alert.
    /// </summary>
    public abstract class BaseBlazorPage : ComponentBase, IDisposable, IAsyncDisposable
    {
        /// <summary>
        /// The element of the common progress modal.
        /// </summary>
        public const string ProcessModalSelector = "#processModal";

        [Inject]
        public NavigationManager NavigationManager { get; set; }

        [Inject]
        public IJSRuntime JS { get; set; }

        [Inject]
        public AuthenticationStateProvider AuthenticationStateProvider { get; set; }

        [Inject]
        public IAccessTokenProvider AccessTokenProvider { get; set; }

        protected AccessToken _AccessToken = new AccessToken();
        protected JSModuleCollection _JSModules = new JSModuleCollection();
        protected List<IDisposable> _Disposables = new List<IDisposable>();
        protected List<IAsyncDisposable> _DisposablesAsync = new List<IAsyncDisposable>();

        public bool IsBusy { get; set; }

        public ProgressReport ProgressReport { get; set; } = new ProgressReport();

        protected virtual bool RequireSignIn => true;

        /// <summary>
        /// Runs after the first render, before the queued JS modules are imported.
        /// </summary>
        protected virtual Task OnPageLoading() => Task.CompletedTask;

        /// <summary>
        /// Runs once the queued JS modules are imported.
        /// </summary>
        protected virtual Task OnPageLoaded() => Task.CompletedTask;

        protected virtual void OnEnter(bool shift)
        {
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (!firstRender)
            {
                return;
            }

            if (RequireSignIn)
            {
                var state = await AuthenticationStateProvider.GetAuthenticationStateAsync();
                if (state.User?.Identity?.IsAuthenticated != true)
                {
                    NavigationManager.NavigateToLogin("authentication/login");
                    return;
                }
            }

            await RefreshToken();
            await OnPageLoading();

            foreach (var path in _JSModules.Where(m => m.Value == null).Select(m => m.Key).ToList())
            {
                _JSModules[path] = await JS.InvokeAsync<IJSObjectReference>("import", path);
            }

            await OnPageLoaded();
            StateHasChanged();
        }

        /// <summary>
        /// Gets the user's access token and hands it to both API clients. Without force, a stored
        /// token that is still valid for a minute is kept. False when no token can be had (e.g.
        /// signed out); the clients then keep what they had.
        /// </summary>
        public async Task<bool> RefreshToken(bool force = false)
        {
            if (force || string.IsNullOrEmpty(_AccessToken?.Value) || _AccessToken.Expires < DateTimeOffset.UtcNow.AddMinutes(1))
            {
                var result = await AccessTokenProvider.RequestAccessToken();
                if (!result.TryGetToken(out var token))
                {
                    return false;
                }
                _AccessToken = token;
            }

            GCOpenAIPlatform.Instance.UserToken = _AccessToken.Value;
            AskMeXGateKeeperClient.Instance.AccessToken = _AccessToken.Value;
            return true;
        }

        #region Progress
        public async Task ShowProcessModal(string message)
        {
            ProgressReport.Message = message;
            ProgressReport.Progress = null;
            ProgressReport.IsError = false;
            ProgressReport.IsDone = false;
            await StateHasChangedThreadSafe();
            await JS.InvokeVoidAsync("showModal", ProcessModalSelector);
        }

        public async Task HideProcessModal()
        {
            await JS.InvokeVoidAsync("hideModal", ProcessModalSelector);
        }

        /// <summary>
        /// Fits GCOpenAIPlatform.ProgressUpdateCallback. A progress above 1 is read as a percentage.
        /// </summary>
        public async Task UpdateProgress(string message, double? progress = null, bool isError = false, bool isDone = false)
        {
            ProgressReport.Message = message;
            ProgressReport.Progress = progress > 1 ? progress / 100 : progress;
            ProgressReport.IsError = isError;
            ProgressReport.IsDone = isDone;
            await StateHasChangedThreadSafe();
        }
        #endregion

        #region Dialogs
        /// <summary>
        /// Shows a Bootstrap modal; "shareModal" and "#shareModal" both name the element with id
        /// shareModal.
        /// </summary>
        public async Task ShowModal(string id)
        {
            await JS.InvokeVoidAsync("showModal", "#" + id.TrimStart('#'));
        }

        /// <summary>
        /// The text the user typed, or null when the prompt was cancelled.
        /// </summary>
        public async Task<string> JSPrompt(string message)
        {
            return await JS.InvokeAsync<string>("prompt", message);
        }

        public async Task<bool> Confirm(string message)
        {
            return await JS.InvokeAsync<bool>("confirm", message);
        }

        /// <summary>
        /// True when the user declines, so the caller should stop.
        /// </summary>
        public async Task<bool> AbortCheck(string message)
        {
            return !await Confirm(message);
        }

        public async Task Alert(string message)
        {
            await JS.InvokeVoidAsync("alert", message);
        }

        public void AlertThenForget(string message)
        {
            _ = Alert(message);
        }
        #endregion

        public Task StateHasChangedThreadSafe()
        {
            return InvokeAsync(StateHasChanged);
        }

        #region CSS helpers
        public string Helper_ShowIf(bool condition) => Helper.ShowIf(condition);

        public string Helper_HideIf(bool condition) => Helper.HideIf(condition);

        public string Helper_DisableIf(bool condition) => Helper.DisableIf(condition);

        public string Helper_IsDirty(bool isDirty) => isDirty ? "table-warning" : string.Empty;

        public string Helper_ShowIfBusy => Helper.ShowIf(IsBusy);

        public string Helper_DisableIfBusy => Helper.DisableIf(IsBusy);
        #endregion

        public void Dispose()
        {
            foreach (var disposable in _Disposables)
            {
                disposable?.Dispose();
            }
            _Disposables.Clear();
        }

        public async ValueTask DisposeAsync()
        {
            foreach (var disposable in _DisposablesAsync)
            {
                if (disposable != null)
                {
                    await disposable.DisposeAsync();
                }
            }
            _DisposablesAsync.Clear();

            foreach (var module in _JSModules.Values.Where(m => m != null))
            {
                await module.DisposeAsync();
            }
            _JSModules.Clear();

            Dispose();
        }
    }
}
