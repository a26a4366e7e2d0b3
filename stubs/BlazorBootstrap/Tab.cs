// Stand-in for the NuGet package Blazor.Bootstrap, written from the callers in this project (only the members they use).
using Microsoft.AspNetCore.Components;

namespace BlazorBootstrap;

/// <summary>One tab of a <see cref="Tabs"/>; it renders nothing itself.</summary>
public sealed class Tab : ComponentBase, IDisposable
{
    [CascadingParameter] public Tabs Parent { get; set; } = null!;

    [Parameter] public string? Title { get; set; }
    [Parameter] public RenderFragment? TitleTemplate { get; set; }
    [Parameter] public RenderFragment? Content { get; set; }
    [Parameter] public EventCallback<TabEventArgs> OnClick { get; set; }

    protected override void OnInitialized() => Parent.Add(this);

    protected override void OnParametersSet() => Parent.Refresh();

    public void Dispose() => Parent?.Remove(this);
}

public sealed class TabEventArgs(string? activeTabTitle, string? previousActiveTabTitle) : EventArgs
{
    public string? ActiveTabTitle { get; } = activeTabTitle;
    public string? PreviousActiveTabTitle { get; } = previousActiveTabTitle;
}
