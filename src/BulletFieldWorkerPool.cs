using System;
using System.Threading.Tasks;

/// <summary>
/// Runs BulletField's data-parallel passes (motion ranges, animated-mesh jobs) on the .NET thread
/// pool, leaving one core to the main thread.
/// </summary>
public sealed class BulletFieldWorkerPool
{
    private readonly ParallelOptions _options = new()
    {
        MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1),
    };

    public void RunItems(int count, Action<int> work)
    {
        Parallel.For(0, count, _options, work);
    }

    /// <summary>Splits [0, count) into contiguous ranges, a few per worker, and runs work(start, end) on each.</summary>
    public void RunRange(int count, Action<int, int> work)
    {
        if (count <= 0) return;
        int chunks = Math.Min(count, _options.MaxDegreeOfParallelism * 4);
        Parallel.For(0, chunks, _options, chunk =>
            work((int)((long)chunk * count / chunks), (int)((long)(chunk + 1) * count / chunks)));
    }
}
