// Stand-in for outside code (Mythetech.Framework components): keydown listener for MtKeyBindings.
export function listen(dotnet, chords) {
    const handler = e => {
        const chord = chords.find(c => c.code === e.code && c.ctrl === e.ctrlKey && c.meta === e.metaKey
            && c.alt === e.altKey && c.shift === e.shiftKey);
        if (!chord) return;
        const t = e.target;
        if (t && (t.isContentEditable || /^(INPUT|TEXTAREA|SELECT)$/.test(t.tagName))) return;
        e.preventDefault();
        e.stopPropagation();
        dotnet.invokeMethodAsync('OnChord', chord.id);
    };
    document.addEventListener('keydown', handler, true);
    return { dispose: () => document.removeEventListener('keydown', handler, true) };
}
