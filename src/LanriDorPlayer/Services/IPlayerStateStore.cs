/*
 * Current exposes the state, and Update passes it to the caller's action.
 */
namespace LanriDor.Player.Services;

public interface IPlayerStateStore
{
    PlayerState Current { get; }
    void Update(System.Action<PlayerState> change);
}
