// Stand-in for the game server's engine types: entities and their components (Unity.Entities),
// native collections and fixed strings (Unity.Collections), coroutine waits (UnityEngine), the
// IL2CPP Guid (Il2CppSystem) and Stunlock.Core. Entities live in memory, keyed by component type.
using System.Collections;
using Unity.Collections;

namespace Unity.Entities
{
    public readonly record struct Entity(int Index)
    {
        public static readonly Entity Null = default;
    }

    /// <summary>A buffer component: a list of elements on one entity.</summary>
    public class DynamicBuffer<T> : IEnumerable<T>
    {
        private readonly List<T> items = [];

        public int Length => items.Count;

        public T this[int index]
        {
            get => items[index];
            set => items[index] = value;
        }

        public void Add(T item) => items.Add(item);

        public void RemoveAt(int index) => items.RemoveAt(index);

        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class EntityManager
    {
        private readonly Dictionary<Entity, Dictionary<Type, object>> entities = new();
        private int last;

        /// <summary>Components are stored under their own type; a buffer under DynamicBuffer&lt;T&gt;.</summary>
        public Entity CreateEntity(params object[] components)
        {
            Entity entity = new(++last);
            entities[entity] = components.ToDictionary(c => c.GetType());
            return entity;
        }

        public bool Exists(Entity entity) => entities.ContainsKey(entity);

        public void DestroyEntity(Entity entity) => entities.Remove(entity);

        public bool HasComponent<T>(Entity entity) => entities.TryGetValue(entity, out var components) && components.ContainsKey(typeof(T));

        public T GetComponentData<T>(Entity entity) => (T)entities[entity][typeof(T)];

        public void SetComponentData<T>(Entity entity, T component) => entities[entity][typeof(T)] = component;

        public DynamicBuffer<T> GetBuffer<T>(Entity entity) => GetComponentData<DynamicBuffer<T>>(entity);

        public EntityQuery CreateEntityQuery(params Type[] componentTypes) => new(this, componentTypes);

        internal Entity[] With(Type[] componentTypes) =>
            entities.Where(e => componentTypes.All(e.Value.ContainsKey)).Select(e => e.Key).ToArray();
    }

    /// <summary>The entities holding all of the given component types; a default query matches none.</summary>
    public readonly struct EntityQuery(EntityManager entityManager, Type[] componentTypes)
    {
        public NativeArray<Entity> ToEntityArray(Allocator allocator) => new(entityManager?.With(componentTypes) ?? []);
    }
}

namespace Unity.Collections
{
    public enum Allocator { Temp }

    public readonly struct NativeArray<T>(T[] items) : IEnumerable<T>, IDisposable
    {
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose() { }
    }

    public readonly record struct FixedString64Bytes(string Value)
    {
        public static implicit operator FixedString64Bytes(string value) => new(value);

        public override string ToString() => Value;
    }

    public readonly record struct FixedString512Bytes(string Value)
    {
        public static implicit operator FixedString512Bytes(string value) => new(value);

        public override string ToString() => Value;
    }
}

namespace UnityEngine
{
    /// <summary>Yielded by a coroutine: it resumes once the seconds have passed.</summary>
    public class WaitForSeconds(float seconds)
    {
        public DateTime Due { get; } = DateTime.Now.AddSeconds(seconds);
    }
}

namespace Il2CppSystem
{
    public readonly record struct Guid(System.Guid Value)
    {
        public Guid(string value) : this(System.Guid.Parse(value)) { }

        public override string ToString() => Value.ToString();
    }
}

namespace Stunlock.Core
{
    /// <summary>The game's prefab id; the plugin only imports its namespace.</summary>
    public readonly record struct PrefabGUID(int GuidHash);
}
