namespace Cyvatra.Libraries.CSharp.Abstractions.Db;

/// <summary>
/// A stored record that can be soft-removed.
/// </summary>
public interface IDataType
{
    bool Deleted { get; set; }

    DateTimeOffset? DeletedAt { get; set; }
}

/// <summary>
/// A stored record keyed by <typeparamref name="TKey"/>.
/// </summary>
public interface IDataType<TKey> : IDataType
{
    TKey Id { get; set; }
}
