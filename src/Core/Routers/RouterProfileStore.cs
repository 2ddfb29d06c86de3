/*
 * Reads router profiles from every .json file in a folder and special profiles from its special
 * subfolder, one object per file, and finds either kind by exact, case-sensitive Id. The store can
 * only be built through Load. A missing folder yields an empty list. When two files share an Id,
 * the file that sorts first by path is the one found.
 */
using System.Text.Json;

namespace DSLStatsNg.Core.Routers;

public sealed class RouterProfile
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? Model { get; set; }
    public string? DefaultHost { get; set; }
    public string? DefaultUser { get; set; }
    public string? DefaultPassword { get; set; }
    public string? ShellCommand { get; set; }
    public string? CommandPrefix { get; set; }
}

/// <summary>
/// Extra commands sent after login, and after the shell command, before the DSL commands, for
/// routers that need them.
/// </summary>
public sealed class SpecialProfile
{
    public string Id { get; set; } = "";
    public List<string> Commands { get; set; } = new();
}

public sealed class RouterProfileStore
{
    private readonly IReadOnlyList<SpecialProfile> _specials;

    private RouterProfileStore(IReadOnlyList<RouterProfile> routers, IReadOnlyList<SpecialProfile> specials)
    {
        Routers = routers;
        _specials = specials;
    }

    public IReadOnlyList<RouterProfile> Routers { get; }

    public static RouterProfileStore Load(string folder) =>
        new(ReadAll<RouterProfile>(folder), ReadAll<SpecialProfile>(Path.Combine(folder, "special")));

    public RouterProfile? FindById(string? id) => Routers.FirstOrDefault(profile => profile.Id == id);

    public SpecialProfile? FindSpecialById(string? id) => _specials.FirstOrDefault(profile => profile.Id == id);

    /// <summary>
    /// Each file is read with System.Text.Json defaults, so property names must match in case. A
    /// file that is not valid JSON makes Load throw.
    /// </summary>
    private static List<T> ReadAll<T>(string folder) =>
        Directory.Exists(folder)
            ? Directory.GetFiles(folder, "*.json").Order()
                .Select(file => JsonSerializer.Deserialize<T>(File.ReadAllText(file))!).ToList()
            : new List<T>();
}
