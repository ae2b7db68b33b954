namespace Cyvatra.Libraries.CSharp.Updates.Partial.Abstractions;

/// <summary>
/// One update instruction: the name of a property and the value it gets.
/// </summary>
public interface IUpdateContainer
{
    string Name { get; }

    object? Value { get; }
}
