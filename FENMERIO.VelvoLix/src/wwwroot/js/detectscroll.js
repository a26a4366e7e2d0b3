// Reports the last link above the upper third of the window while the page scrolls: calls
// dotnetRef.methodName(value of the link's attribute) when that link changes.
let listener = null;

export function detectScroll(containerSelector, linkSelector, dotnetRef, methodName, attribute) {
    if (listener) {
        document.removeEventListener('scroll', listener, true);
    }
    let last = null;
    let pending = false;

    listener = () => {
        if (pending) return;
        pending = true;
        requestAnimationFrame(() => {
            pending = false;
            if (!document.querySelector(containerSelector)) return;
            let current = null;
            for (const link of document.querySelectorAll(linkSelector)) {
                const value = link.getAttribute(attribute);
                if (!value?.startsWith('#')) continue;
                if (link.getBoundingClientRect().top > window.innerHeight / 3) break;
                current = value;
            }
            if (current && current !== last) {
                last = current;
                dotnetRef.invokeMethodAsync(methodName, current);
            }
        });
    };
    document.addEventListener('scroll', listener, { capture: true, passive: true });

    return {
        dispose() {
            document.removeEventListener('scroll', listener, true);
        }
    };
}
