/*
 * Abstracts the platform checks and input needed to paste into a remembered target window.
 */
namespace Buffer.Windows;

public interface IPastePlatform
{
    bool ValidateTarget(WindowIdentity target);
    bool ModifiersReleased();
    bool RestoreForeground(WindowIdentity target);
    bool IsForeground(WindowIdentity target);
    uint SendPaste();
}
