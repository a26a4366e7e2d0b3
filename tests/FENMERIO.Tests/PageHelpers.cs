/*
 * Supplies two bUnit helpers for rendering a page. StandInTokens answers every access-token
 * request with one fixed token. BrowserStorage keeps localStorage in a dictionary: its constructor
 * registers two invocation handlers on a BunitJSInterop, and both share that one dictionary.
 * Values the component writes with setItem are therefore read back by getItem, and tests inspect
 * them through Has and the indexer.
 */
using Bunit;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.JSInterop.Infrastructure;

namespace FENMERIO.Tests;

// The web app's token provider, handing out a token of the sign-in stand-in (valid for an hour
// unless told otherwise).
class StandInTokens(string token, DateTimeOffset? expires = null) : IAccessTokenProvider
{
    /// <summary>
    /// Expires is computed again at each call, so a token without an explicit expiry always reports
    /// an hour from the moment it was requested.
    /// </summary>
    public ValueTask<AccessTokenResult> RequestAccessToken() =>
        ValueTask.FromResult(new AccessTokenResult(AccessTokenResultStatus.Success,
            new AccessToken { Value = token, Expires = expires ?? DateTimeOffset.UtcNow.AddHours(1) }, null, null));

    /// <summary>
    /// The options, such as scopes, are ignored, so every request gets the same token.
    /// </summary>
    public ValueTask<AccessTokenResult> RequestAccessToken(AccessTokenRequestOptions options) => RequestAccessToken();
}

/// <summary>
/// The browser's localStorage as Blazored.LocalStorage reaches it, kept in a dictionary.
/// </summary>
sealed class BrowserStorage
{
    /// <summary>
    /// Shared by reference with both handlers and empty for each new instance.
    /// </summary>
    readonly Dictionary<string, string> _items = new();

    public BrowserStorage(BunitJSInterop js)
    {
        // The handlers are added only here, so a BrowserStorage must exist before the component
        // renders for its storage calls to reach the dictionary.
        js.AddInvocationHandler(new Read(_items));
        js.AddInvocationHandler(new Write(_items));
    }

    public bool Has(string key) => _items.ContainsKey(key);

    /// <summary>
    /// Throws KeyNotFoundException for a key never written or since removed, so check Has first.
    /// </summary>
    public string this[string key] => _items[key];

    /// <summary>
    /// The false argument means this is not a catch-all handler, so only getItem calls reach it. A
    /// key never set, or removed, yields null.
    /// </summary>
    sealed class Read(Dictionary<string, string> items)
        : JSRuntimeInvocationHandlerBase<string>(i => i.Identifier == "localStorage.getItem", false)
    {
        protected override Task<string> HandleAsync(JSRuntimeInvocation invocation) =>
            Task.FromResult(items.GetValueOrDefault((string)invocation.Arguments[0]!)!);
    }

    sealed class Write(Dictionary<string, string> items)
        : JSRuntimeInvocationHandlerBase<IJSVoidResult>(i => i.Identifier is "localStorage.setItem" or "localStorage.removeItem", false)
    {
        /// <summary>
        /// Marks the handler as answering void invocations, which is how setItem and removeItem are
        /// invoked.
        /// </summary>
        public override bool IsVoidResultHandler => true;

        protected override Task<IJSVoidResult> HandleAsync(JSRuntimeInvocation invocation)
        {
            var key = (string)invocation.Arguments[0]!;
            if (invocation.Identifier == "localStorage.setItem")
            {
                // Argument 0 is the key and argument 1 the stored string. A second setItem on the
                // same key overwrites the first.
                items[key] = (string)invocation.Arguments[1]!;
            }
            else
            {
                // Removing a key that is not there changes nothing.
                items.Remove(key);
            }
            return Task.FromResult<IJSVoidResult>(null!);
        }
    }
}
