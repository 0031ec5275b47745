/*
 * Enumerates three change kinds: Add, Update and Remove, valued 0, 1 and 2.
 */
namespace MalowaneJajca;

public enum CatalogChangeKind
{
    Add,
    Update,
    Remove
}
