/*
 * Exposes a single Initialize call that takes no arguments and returns nothing.
 */
namespace LanriDor.Player.Services;

public interface IFontService
{
    void Initialize();
}
