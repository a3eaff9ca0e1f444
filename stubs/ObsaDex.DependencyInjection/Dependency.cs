// Stand-in for the missing outside assembly ObsaDex.DependencyInjection: the shared container and
// its Unity adapter, with only the members that ObsaDex.KeyValidation calls.
using Unity;

namespace ObsaDex.DependencyInjection
{
    public interface IDependencyContainer
    {
        T Resolve<T>();
        void RegisterType<TFrom, TTo>() where TTo : TFrom;
        void RegisterInstance<T>(T instance);
    }

    /// <summary>
    /// The container that the whole program shares; null until someone sets it.
    /// </summary>
    public static class Dependency
    {
        public static IDependencyContainer DependencyContainer { get; set; }
    }

    /// <summary>
    /// Resolving what was never registered throws Unity's ResolutionFailedException.
    /// </summary>
    public class UnityContainerAdapter : IDependencyContainer
    {
        private readonly IUnityContainer _container = new UnityContainer();

        public T Resolve<T>()
        {
            return _container.Resolve<T>();
        }

        public void RegisterType<TFrom, TTo>() where TTo : TFrom
        {
            _container.RegisterType<TFrom, TTo>();
        }

        public void RegisterInstance<T>(T instance)
        {
            _container.RegisterInstance<T>(instance);
        }
    }
}
