// Stand-in for outside code (Mythetech.Agents components): click listener for AgentLinkInterceptor.
export function listen(dotnet) {
    const handler = e => {
        if (e.defaultPrevented || e.button !== 0) return;
        const link = e.target.closest && e.target.closest('a[href]');
        if (!link) return;
        const url = new URL(link.getAttribute('href'), document.baseURI);
        if (!/^(https?|mailto):$/.test(url.protocol) || url.origin === location.origin) return;
        e.preventDefault();
        dotnet.invokeMethodAsync('OpenLink', url.href);
    };
    document.addEventListener('click', handler);
    return { dispose: () => document.removeEventListener('click', handler) };
}
