// Global functions that the pages and components call through IJSRuntime.

window.finishRender = function () {
    document.body.classList.add('rendered');
};

window.scrollToSelector = function (selector) {
    document.querySelector(selector)?.scrollIntoView({ behavior: 'smooth' });
};

// The component that last registered receives callDotNet calls and #callDotNet links.
window.setDotNetHelper = function (helper) {
    window.dotNetHelper = helper;
};

window.callDotNet = function (method, parameter) {
    return window.dotNetHelper.invokeMethodAsync(method, parameter);
};

window.renderMarkdown = function (text) {
    return marked.parse(text ?? '');
};

// Turns links "#callDotNet/Method/argument" inside the selected elements into calls of Method(argument).
window.hijacklink = function (selector) {
    document.querySelectorAll(selector + ' a[href^="#callDotNet/"]').forEach(link => {
        link.onclick = event => {
            event.preventDefault();
            const [, method, ...argument] = link.getAttribute('href').split('/');
            window.callDotNet(method, decodeURIComponent(argument.join('/')));
        };
    });
};

window.b5toast = {
    show: function (message, color) {
        let container = document.getElementById('b5toast-container');
        if (!container) {
            container = document.createElement('div');
            container.id = 'b5toast-container';
            container.className = 'toast-container position-fixed bottom-0 end-0 p-3';
            document.body.appendChild(container);
        }
        const toast = document.createElement('div');
        toast.className = `toast align-items-center text-bg-${color} border-0`;
        toast.setAttribute('role', 'alert');
        toast.innerHTML = '<div class="d-flex"><div class="toast-body"></div><button type="button" class="btn-close btn-close-white me-2 m-auto" data-bs-dismiss="toast"></button></div>';
        toast.querySelector('.toast-body').textContent = message;
        container.appendChild(toast);
        toast.addEventListener('hidden.bs.toast', () => toast.remove());
        bootstrap.Toast.getOrCreateInstance(toast).show();
    },
    success: function (message) { this.show(message, 'success'); },
    error: function (message) { this.show(message, 'danger'); }
};

// Bootstrap ignores show() and hide() while the modal is still fading in or out (a quick job hides the
// progress modal before it is fully shown), and a fade-out goes on with the backdrop after the modal
// stops transitioning. A call made before the fade has ended (shown or hidden) waits for it; only the
// last such call is made then, so the modal ends in the state that was asked for last.
function whenModalSettled(selector, action) {
    const element = document.querySelector(selector);
    const modal = bootstrap.Modal.getOrCreateInstance(element);
    if (!element.modalFadeTracked) {
        element.modalFadeTracked = true;
        const fading = () => element.modalFading = true;
        const settled = () => {
            element.modalFading = false;
            const pending = element.modalPending;
            element.modalPending = null;
            if (pending) whenModalSettled(selector, pending);
        };
        element.addEventListener('show.bs.modal', fading);
        element.addEventListener('hide.bs.modal', fading);
        element.addEventListener('shown.bs.modal', settled);
        element.addEventListener('hidden.bs.modal', settled);
    }
    if (element.modalFading || modal._isTransitioning) {
        element.modalPending = action;
        return;
    }
    modal[action]();
}

window.showModal = function (selector) {
    whenModalSettled(selector, 'show');
};

window.hideModal = function (selector) {
    whenModalSettled(selector, 'hide');
};
