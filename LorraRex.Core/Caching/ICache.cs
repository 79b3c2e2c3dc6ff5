/*
 * Read-only keyed lookup through an indexer; InprocessCache fills missing entries itself on
 * lookup.
 */
namespace LorraRex.Core.Caching
{
	public interface ICache<TKey, TValue>
	{
		TValue this[TKey key] { get; }
	}
}
