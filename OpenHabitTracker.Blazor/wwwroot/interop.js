// The browser calls behind IJsInterop.
window.ohtInterop = {
    saved: null,
    focusElement: element => element?.focus(),
    focusElementById: id => document.getElementById(id)?.focus(),
    focusAndClick: element => { element?.focus(); element?.click(); },
    saveFocus: () => { window.ohtInterop.saved = document.activeElement; },
    restoreFocus: () => window.ohtInterop.saved?.focus(),
    setElementProperty: (element, property, value) => { if (element) element[property] = value; },
    trapFocus: id => {
        const container = document.getElementById(id);
        if (!container || container.dataset.trapped) return;
        container.dataset.trapped = "true";
        container.addEventListener("keydown", e => {
            if (e.key !== "Tab") return;
            const items = [...container.querySelectorAll("button, input, select, textarea, [tabindex]:not([tabindex='-1'])")];
            if (items.length === 0) return;
            const first = items[0], last = items[items.length - 1];
            if (e.shiftKey && document.activeElement === first) { last.focus(); e.preventDefault(); }
            else if (!e.shiftKey && document.activeElement === last) { first.focus(); e.preventDefault(); }
        });
    }
};
