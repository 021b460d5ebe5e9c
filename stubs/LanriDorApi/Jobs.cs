// Stand-in for the LanriDor API server: one job at a time, reported as a stream of events.
using System.Text.Json;
using System.Threading.Channels;
using LanriDor.Contracts;
using Microsoft.AspNetCore.Http.Features;

namespace LanriDor.ApiStandIn;

/// <summary>A job under way: what it last reported, and the events its caller has yet to read.</summary>
public sealed class Job(string kind)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly Channel<string> events = Channel.CreateUnbounded<string>();
    private readonly CancellationTokenSource cancellation = new();
    private IJobProgress? last;

    public string Kind { get; } = kind;
    public DateTimeOffset StartedUtc { get; } = DateTimeOffset.UtcNow;
    public CancellationToken Token => cancellation.Token;

    public JobDto Describe() =>
        last is { } progress
            ? new JobDto(Kind, StartedUtc, progress.Done, progress.Total, progress.Current ?? string.Empty, progress.Step)
            : new JobDto(Kind, StartedUtc, 0, 0, string.Empty);

    public void Cancel() => cancellation.Cancel();

    public void Report(IJobProgress progress)
    {
        last = progress;
        Send("progress", progress);
    }

    /// <summary>One event as the player reads it: <c>event: name</c>, <c>data: json</c>, a blank line.</summary>
    public void Send(string name, object data) =>
        events.Writer.TryWrite($"event: {name}\ndata: {JsonSerializer.Serialize(data, data.GetType(), Json)}\n\n");

    public void Complete() => events.Writer.TryComplete();

    public IAsyncEnumerable<string> Events(CancellationToken cancel) => events.Reader.ReadAllAsync(cancel);
}

/// <summary>
/// Runs at most one job. The job goes on when the caller that started it goes away; api/jobs
/// still shows it, and api/jobs/cancel still stops it.
/// </summary>
public sealed class Jobs(ILogger<Jobs> logger)
{
    private readonly object gate = new();
    private Job? running;

    public Job? Running
    {
        get { lock (gate) return running; }
    }

    /// <summary>Stops the running job, if there is one; its result then says it was cancelled.</summary>
    public void Cancel() => Running?.Cancel();

    /// <summary>
    /// Starts the work and answers its events, or 409 while another job runs. The work reports
    /// progress through the action it is given, and watches the token for a cancel.
    /// </summary>
    public IResult Start<TProgress, TResult>(string kind, Func<Action<TProgress>, CancellationToken, Task<TResult>> work)
        where TProgress : IJobProgress
        where TResult : notnull
    {
        Job job;
        lock (gate)
        {
            if (running is { } busy)
                return Results.Problem(detail: $"{busy.Kind} has been running since {busy.StartedUtc:u}; wait for it, or cancel it first.",
                    statusCode: StatusCodes.Status409Conflict);
            running = job = new Job(kind);
        }
        logger.LogInformation("{Kind} started.", kind);

        _ = Task.Run(async () =>
        {
            string name = "result";
            object outcome;
            try
            {
                outcome = await work(progress => job.Report(progress), job.Token);
            }
            catch (Exception error)
            {
                logger.LogError(error, "{Kind} failed.", kind);
                name = "error";
                outcome = new { message = error.Message, detail = error.Message };
            }
            // Free before the result goes out, so a caller that starts the next job on reading it
            // is not turned away.
            lock (gate) running = null;
            job.Send(name, outcome);
            job.Complete();
            logger.LogInformation("{Kind} ended.", kind);
        });
        return new EventStream(job);
    }

    /// <summary>Writes a job's events as <c>text/event-stream</c>, flushing after each.</summary>
    private sealed class EventStream(Job job) : IResult
    {
        public async Task ExecuteAsync(HttpContext context)
        {
            context.Response.ContentType = "text/event-stream";
            context.Response.Headers.CacheControl = "no-cache";
            context.Features.Get<IHttpResponseBodyFeature>()?.DisableBuffering();
            await context.Response.StartAsync(context.RequestAborted);
            try
            {
                await foreach (var message in job.Events(context.RequestAborted))
                {
                    await context.Response.WriteAsync(message, context.RequestAborted);
                    await context.Response.Body.FlushAsync(context.RequestAborted);
                }
            }
            catch (OperationCanceledException)
            {
                // The caller went away; the job runs on.
            }
        }
    }
}
