namespace GrepoBot.Engine.Exceptions;

/// <summary>
/// A game response lacks a value at <see cref="Path"/> or holds one of the wrong shape.
/// </summary>
public class JsonDataException(string path, string? expected = null)
    : Exception(expected is null
        ? $"Missing or invalid value at [{path}]."
        : $"Invalid value at [{path}], expected {expected}.")
{
    public string Path { get; } = path;
}
