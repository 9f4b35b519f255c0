// Stand-in for outside code (Hermes title bar): reports the window's focus (the browser tab's) to the host.
export function watchFocus(dotnet) {
    const focus = () => dotnet.invokeMethodAsync('OnWindowFocus', true);
    const blur = () => dotnet.invokeMethodAsync('OnWindowFocus', false);
    window.addEventListener('focus', focus);
    window.addEventListener('blur', blur);
    dotnet.invokeMethodAsync('OnWindowFocus', document.hasFocus());
    return { dispose: () => { window.removeEventListener('focus', focus); window.removeEventListener('blur', blur); } };
}
