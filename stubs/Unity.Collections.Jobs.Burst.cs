// Working replacement for Unity.Collections, Unity.Jobs and Unity.Burst: arrays whose copies share storage,
// jobs that run on this thread, and the attributes the code carries.
using System;

namespace Unity.Collections
{
    public enum Allocator
    {
        TempJob,
    }

    public class ReadOnlyAttribute : Attribute { }

    public class WriteOnlyAttribute : Attribute { }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        T[] m_Buffer;

        public NativeArray(T[] array, Allocator allocator)
        {
            m_Buffer = (T[])array.Clone();
        }

        public NativeArray(int length, Allocator allocator)
        {
            m_Buffer = new T[length];
        }

        public int Length => m_Buffer.Length;

        public T this[int index]
        {
            get => m_Buffer[index];
            set => m_Buffer[index] = value;
        }

        public bool IsCreated => m_Buffer != null;

        public void Dispose() => m_Buffer = null;
    }
}

namespace Unity.Jobs
{
    public interface IJob
    {
        void Execute();
    }

    public static class IJobExtensions
    {
        // Runs the job now, on this thread
        public static void Run<T>(this T jobData) where T : struct, IJob => jobData.Execute();
    }
}

namespace Unity.Burst
{
    public class BurstCompileAttribute : Attribute { }
}
