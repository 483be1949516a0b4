// Stand-in for the game's ICities assembly: the mod interfaces the game calls, written from the mod's
// calls. Not the game's code.
namespace ICities
{
    public interface IUserMod
    {
        string Name { get; }
        string Description { get; }
    }

    public enum LoadMode
    {
        NewGame,
        LoadGame,
        NewGameFromScenario,
        LoadMap
    }

    public abstract class LoadingExtensionBase
    {
        public virtual void OnLevelLoaded(LoadMode mode) { }
    }

    public abstract class ThreadingExtensionBase
    {
        public virtual void OnAfterSimulationTick() { }
    }
}
