/*
 * The order of the gallery's pictures, saved as AppSettings.Sort: by natural name order first,
 * then by date, size or type.
 */
namespace GalleRex.App.Services;

public enum SortMode { Name, Date, Size, Type }
