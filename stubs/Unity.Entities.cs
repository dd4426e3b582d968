// Working replacement for Unity.Entities: worlds that create, update and destroy component systems, and blob assets
// over unmanaged storage.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Unity.Entities
{
    public class DisableAutoCreationAttribute : Attribute { }

    public abstract class ComponentSystem
    {
        protected virtual void OnCreate() { }

        protected virtual void OnDestroy() { }

        protected abstract void OnUpdate();

        /// <summary>
        /// Runs OnUpdate on every call, unlike Unity, which skips it while no entity query of the
        /// system matches.
        /// </summary>
        public void Update() => OnUpdate();

        internal void Create() => OnCreate();

        internal void Destroy() => OnDestroy();
    }

    public class World : IDisposable
    {
        readonly List<ComponentSystem> systems = new List<ComponentSystem>();

        public static World DefaultGameObjectInjectionWorld { get; set; }

        /// <summary>
        /// The name is dropped here; Unity's World keeps it as Name.
        /// </summary>
        public World(string name) { }

        public T GetOrCreateSystem<T>() where T : ComponentSystem, new()
        {
            foreach (ComponentSystem system in systems)
                if (system is T existing)
                    return existing;

            T created = new T();
            systems.Add(created);
            created.Create();
            return created;
        }

        public void Dispose()
        {
            foreach (ComponentSystem system in systems)
                system.Destroy();
            systems.Clear();

            if (DefaultGameObjectInjectionWorld == this)
                DefaultGameObjectInjectionWorld = null;
        }
    }

    public unsafe struct BlobAssetReference<T> : IDisposable where T : unmanaged
    {
        T* m_Ptr;

        public bool IsCreated => m_Ptr != null;

        public ref T Value => ref *m_Ptr;

        public void* GetUnsafePtr() => m_Ptr;

        public static BlobAssetReference<T> Create(T value)
        {
            BlobAssetReference<T> blob = new BlobAssetReference<T> { m_Ptr = (T*)NativeMemory.Alloc((nuint)sizeof(T)) };
            *blob.m_Ptr = value;
            return blob;
        }

        public void Dispose()
        {
            NativeMemory.Free(m_Ptr);
            m_Ptr = null;
        }
    }
}
