using System.Collections.ObjectModel;

namespace CsPcdParser;

/// <summary>
/// Read-only view over a list; the resolvers and adapters return it as IReadOnlyList.
/// </summary>
internal sealed class ReadOnlyListView<T>(List<T> items) : ReadOnlyCollection<T>(items);

/// <summary>
/// Read-only view over an array.
/// </summary>
internal sealed class ReadOnlyArrayView<T>(T[] items) : ReadOnlyCollection<T>(items);
