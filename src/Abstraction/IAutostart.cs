/*
 * Automatic start switch; AppController sets it only when it differs from the config.
 */
namespace ScreenShh.Abstraction;

public interface IAutostart
{
    bool IsEnabled();
    void SetEnabled(bool enabled);
}
