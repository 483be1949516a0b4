// Stand-in for the game's ColossalManaged assembly: only what the mod names. Not the game's code.
namespace ColossalFramework
{
    public static class Singleton<T> where T : class, new()
    {
        private static T s_instance;

        public static T instance
        {
            get
            {
                if (s_instance == null) s_instance = new T();
                return s_instance;
            }
        }
    }
}
