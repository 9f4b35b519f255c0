// xterm.js views for HostedTerminalView. An ES module, imported by the component as
// "./_content/Cerberus.Components/terminal.js"; the page loads xterm.js (global Terminal)
// and its fit addon (global FitAddon) itself.
const terminals = new Map();

export function create(elementId, dotnetRef, readOnly) {
    const element = document.getElementById(elementId);
    if (!element) return null;
    dispose(elementId);
    const term = new Terminal({ convertEol: true, cursorBlink: !readOnly, disableStdin: !!readOnly, scrollback: 10000, fontSize: 13 });
    const Fit = window.FitAddon?.FitAddon ?? window.FitAddon;
    const fitAddon = new Fit();
    term.loadAddon(fitAddon);
    term.open(element);
    const entry = { term, fitAddon, subscriptions: [] };
    entry.subscriptions.push(term.onData(data => dotnetRef.invokeMethodAsync('Input', data)));
    entry.subscriptions.push(term.onResize(size => dotnetRef.invokeMethodAsync('Resized', size.cols, size.rows)));
    entry.observer = new ResizeObserver(() => fit(elementId));
    entry.observer.observe(element);
    terminals.set(elementId, entry);
    fit(elementId);
    return { cols: term.cols, rows: term.rows };
}

export function write(id, data) {
    terminals.get(id)?.term.write(data);
}

export function clear(id) {
    terminals.get(id)?.term.reset();
}

export function fit(id) {
    const entry = terminals.get(id);
    // A hidden element has no size; fitting it would shrink the terminal to nothing.
    if (!entry || entry.term.element?.offsetParent === null) return;
    try { entry.fitAddon.fit(); } catch { }
}

export function dispose(id) {
    const entry = terminals.get(id);
    if (!entry) return;
    terminals.delete(id);
    entry.observer.disconnect();
    entry.subscriptions.forEach(s => s.dispose());
    entry.term.dispose();
}
