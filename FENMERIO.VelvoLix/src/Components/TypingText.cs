/*
 * Shows DisplayText in a pre-wrap paragraph, with a blinking cursor while IsTyping is set, and
 * appends pushed tokens one at a time for a typing effect. PushToken queues each token and starts
 * a background loop if none is running. The loop drains the queue, re-rendering after each token.
 * After the first render the component adds itself to Tracker.Refs, so code holding the tracker
 * can push tokens or call Notify.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Collections.Concurrent;
using FENMERIO.TorsaTec.BlazorCore;

namespace FENMERIO.VelvoLix.Components
{
    public class TypingText : ComponentBase
    {
        private ConcurrentQueue<string> _tokenQueue = new ();
        private Task? _throttleTask;

        [Parameter]
        public string DisplayText { get; set; }

        [Parameter]
        public RefTracker<TypingText> Tracker { get; set; }

        [Parameter]
        public bool IsTyping { get; set; }

        [Parameter]
        public int TypingDelay { get; set; } = 50;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "p");
            builder.AddAttribute(1, "style", "white-space: pre-wrap");
            builder.AddContent(2, DisplayText);
            if (IsTyping)
            {
                builder.AddMarkupContent(3, "<span class=\"blinking-cursor\">|</span>");
            }
            builder.CloseElement();
        }

        protected override void OnAfterRender(bool firstRender)
        {
            if (firstRender && Tracker!=null)
            {
                // Added only once, after the first render.
                Tracker.Refs.Add(this);
            }
           
        }

        public void PushToken(string token)
        {
            _tokenQueue.Enqueue(token);
            // The loop clears _throttleTask when the queue is empty; tokens pushed while it runs
            // are picked up by the same loop.
            if (_throttleTask == null)
            {
                _throttleTask = Task.Run(async () =>
                {
                    while (_tokenQueue.TryDequeue(out var itm))
                    {
                        DisplayText += itm;
                        // Each token waits TypingDelay milliseconds before rendering, so 20 tokens
                        // at the default of 50 take about one second.
                        await Task.Delay(TypingDelay);
                        // The loop runs on the thread pool, so the render is marshalled through
                        // InvokeAsync.
                        await InvokeAsync(StateHasChanged);
                    }

                    _throttleTask = null;
                });
            }
        }

        public void Notify()
        {
            StateHasChanged();
        }
    }
}
