// Stand-in for Windows.Foundation (WinRT) and the interop extensions of System.Runtime.WindowsRuntime that turn its
// asynchronous operations into tasks and byte arrays into buffers.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncOperation<TResult>
    {
        TResult GetResults();
    }

    /// <summary>An operation that has already ended with its result.</summary>
    internal sealed class CompletedOperation<TResult> : IAsyncOperation<TResult>
    {
        private readonly TResult _result;

        public CompletedOperation(TResult result) => _result = result;

        public TResult GetResults() => _result;
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal sealed class ByteBuffer : IBuffer
    {
        public ByteBuffer(byte[] bytes) => Bytes = bytes;

        public byte[] Bytes { get; }

        public uint Length => (uint)Bytes.Length;
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source) => Task.Run(() => source.GetResults());

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source) => source.AsTask().GetAwaiter();
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source) => new ByteBuffer(source);

        public static byte[] ToArray(this IBuffer source) => ((ByteBuffer)source).Bytes.ToArray();
    }
}
