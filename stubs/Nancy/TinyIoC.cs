// Stand-in for Nancy's TinyIoC: registrations, child containers and constructor injection (greediest resolvable constructor).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Nancy.TinyIoc
{
    public class TinyIoCContainer
    {
        private readonly Dictionary<Type, Func<object>> registrations = new Dictionary<Type, Func<object>>();
        private readonly TinyIoCContainer parent;

        public TinyIoCContainer()
        {
        }

        private TinyIoCContainer(TinyIoCContainer parent)
        {
            this.parent = parent;
        }

        public void Register<TInterface, TImplementation>() where TImplementation : TInterface
        {
            Register(typeof(TInterface), typeof(TImplementation));
        }

        public void Register<T>(T instance)
        {
            registrations[typeof(T)] = () => instance;
        }

        public void Register(Type registerType, Type implementationType)
        {
            var instance = new Lazy<object>(() => Construct(implementationType));
            registrations[registerType] = () => instance.Value;
        }

        public T Resolve<T>()
        {
            return (T)Resolve(typeof(T));
        }

        public object Resolve(Type type)
        {
            var factory = Find(type);
            return factory != null ? factory() : Construct(type);
        }

        public TinyIoCContainer GetChildContainer()
        {
            return new TinyIoCContainer(this);
        }

        private Func<object> Find(Type type)
        {
            Func<object> factory;
            return registrations.TryGetValue(type, out factory) ? factory : parent?.Find(type);
        }

        private bool CanResolve(Type type)
        {
            return Find(type) != null || (type.IsClass && !type.IsAbstract && type != typeof(string)
                && type.GetConstructors().Any(x => x.GetParameters().All(p => CanResolve(p.ParameterType))));
        }

        private object Construct(Type type)
        {
            var constructor = type.IsAbstract ? null : type.GetConstructors().OrderByDescending(x => x.GetParameters().Length)
                .FirstOrDefault(x => x.GetParameters().All(p => CanResolve(p.ParameterType)));
            if (constructor == null)
            {
                throw new InvalidOperationException("Unable to resolve type: " + type.FullName);
            }
            return constructor.Invoke(constructor.GetParameters().Select(x => Resolve(x.ParameterType)).ToArray());
        }
    }
}
