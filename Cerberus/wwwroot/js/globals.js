// The libraries' readiness, as the startup smoke check looks for it.
window.xterm = window.Terminal;
window.easymde = window.EasyMDE;
