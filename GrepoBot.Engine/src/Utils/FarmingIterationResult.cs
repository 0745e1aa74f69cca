namespace GrepoBot.Engine.Utils;

public class FarmingIterationResult
{
    public bool IsError { get; }
    public string? Message { get; }
    public bool ShouldContinue { get; }
    public TimeSpan WaitTime { get; }

    private FarmingIterationResult(bool shouldContinue, TimeSpan waitTime, bool isError, string? message)
    {
        ShouldContinue = shouldContinue;
        WaitTime = waitTime;
        IsError = isError;
        Message = message;
    }

    public static FarmingIterationResult Stop(string message)
        => new(false, TimeSpan.Zero, false, message);
    
    public static FarmingIterationResult StopWithError(string errorMessage)
        => new(false, TimeSpan.Zero, true, errorMessage);

    public static FarmingIterationResult Wait(TimeSpan time, string? message = null)
        => new(true, time, false, message);
}
