/*
 * Lists the matching modes a search query can use.
 */
namespace ZenneDor.Core.Search;

public enum SearchMode { Contains, Extension, Wildcard }
