// Stand-in for outside code (Hermes title bar): reports the window's focus (the browser tab's) to the host.
export function watchFocus(dotnet) {
    const focus = () => dotnet.invokeMethodAsync('OnWindowFocus', true);
    const blur = () => dotnet.invokeMethodAsync('OnWindowFocus', false);
    window.addEventListener('focus', focus);
    window.addEventListener('blur', blur);
    dotnet.invokeMethodAsync('OnWindowFocus', document.hasFocus());
    return { dispose: () => { window.removeEventListener('focus', focus); window.removeEventListener('blur', blur); } };
}

// The menu's accelerators work as the window's menu keys do: ahead of the page and inside text fields.
export function watchKeys(dotnet, accelerators) {
    const parse = a => {
        const parts = a.toLowerCase().split('+');
        return { a, key: parts.pop(), mod: parts.some(p => p === 'ctrl' || p === 'cmd' || p === 'cmdorctrl'),
                 shift: parts.includes('shift'), alt: parts.includes('alt') };
    };
    let chords = accelerators.map(parse);
    const handler = e => {
        const chord = chords.find(c => c.key === e.key.toLowerCase() && c.mod === (e.ctrlKey || e.metaKey)
            && c.shift === e.shiftKey && c.alt === e.altKey);
        if (!chord) return;
        e.preventDefault();
        e.stopPropagation();
        dotnet.invokeMethodAsync('OnAccelerator', chord.a);
    };
    window.addEventListener('keydown', handler, true);
    return { update: list => { chords = list.map(parse); }, dispose: () => window.removeEventListener('keydown', handler, true) };
}
