// Clicks on in-page links ("#...") that match linkSelector, also those rendered later, call
// dotnetRef.methodName(href) instead of navigating.
const listeners = new Map();

export function hijackLink(linkSelector, dotnetRef, methodName) {
    const key = linkSelector + '|' + methodName;
    if (listeners.has(key)) {
        document.removeEventListener('click', listeners.get(key), true);
    }
    // Capture phase, so this runs before the router's link handling.
    const listener = event => {
        const link = event.target.closest?.(linkSelector);
        const href = link?.getAttribute('href');
        if (!href?.startsWith('#')) return;
        event.preventDefault();
        dotnetRef.invokeMethodAsync(methodName, href);
    };
    listeners.set(key, listener);
    document.addEventListener('click', listener, true);

    return {
        dispose() {
            document.removeEventListener('click', listener, true);
            listeners.delete(key);
        }
    };
}
