/*
 * Loads the settings once when the controller is built and saves each edited config whole.
 */
using ScreenShh.Core.Config;

namespace ScreenShh.Abstraction;

public interface IConfigProvider
{
    AppConfig Load();
    void Save(AppConfig config);
}
