/*
 * Three theme choices: System, Light and Dark.
 */
namespace ClickForge.Services;

public enum AppTheme
{
    System,
    Light,
    Dark
}
