/*
 * Holds a dark-mode flag that starts true and raises DarkModeChanged with the new value only on
 * real changes.
 */
namespace Cerberus.Components.Theme;

public sealed class CerberusAppState
{
    private bool _isDarkMode = true;
    
    public bool IsDarkMode
    {
        get => _isDarkMode;
        set
        {
            if (_isDarkMode == value) return;
            _isDarkMode = value;
            DarkModeChanged?.Invoke(value);
        }
    }

    public event Action<bool>? DarkModeChanged;
}
