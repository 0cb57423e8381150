/*
 * The colour picker's own palette: colours the user applied or added, most recent first, kept as
 * a JSON list in the settings. A colour is held once, compared without case.
 */
using System.Text.Json;

namespace ZenneDor.Index;

public sealed class UserColorPalette
{
    private const string Key = "colors.userPalette";
    private readonly SettingsStore _settings;
    private readonly object _sync = new();
    public UserColorPalette(SettingsStore settings) => _settings = settings;

    /// <summary>A missing or malformed setting reads as an empty palette.</summary>
    public IReadOnlyList<string> GetAll()
    {
        try { return JsonSerializer.Deserialize<List<string>>(_settings.Get(Key) ?? "[]") ?? []; }
        catch (JsonException) { return []; }
    }

    public void Remember(string color) => Update(colors => colors.Insert(0, color), color);
    public void Remove(string color) => Update(_ => { }, color);

    private void Update(Action<List<string>> change, string color)
    {
        lock (_sync)
        {
            var colors = GetAll().ToList();
            colors.RemoveAll(c => c.Equals(color, StringComparison.OrdinalIgnoreCase));
            change(colors);
            _settings.Set(Key, JsonSerializer.Serialize(colors));
        }
    }
}
