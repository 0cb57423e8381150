/*
 * How the file view shows its items: a detail list or thumbnail grids of three sizes.
 */
namespace ZenneDor.App;

public enum ViewMode { List, CompactGrid, LargeThumbs, ExtraLargeThumbs }
