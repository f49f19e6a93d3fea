using System.Text.Json;
using System.Text.RegularExpressions;

namespace GarleDex.Tests.App;

/// <summary>
/// The app's assembly needs the Windows desktop runtime, so these read its string files and sources
/// as text: every key the C# or the XAML uses must have text in English and in Vietnamese, because
/// LocalizationManager shows a missing key as the bare key and the language toggle switches files.
/// </summary>
public class LocalizationKeysTests
{
    private static readonly string Root = FindRoot();
    private static readonly string AppSrc = Path.Combine(Root, "004_GarleDexApp", "src");

    /// <summary>Keys built as prefix + value: the values each prefix takes (enum members or fixed texts).</summary>
    private static readonly Dictionary<string, string[]> PrefixValues = new()
    {
        ["BlockCat_"] = EnumMembers("BlocklistCategory"),
        ["ConnStatus_"] = EnumMembers("ConnectionDisplayStatus"),
        ["Diag_Cat_"] = EnumMembers("DiagnosticTestCategory"),
        ["Diag_Outcome_"] = EnumMembers("DiagnosticStepOutcome"),
        ["FilteringCap_"] = EnumMembers("DnsFilteringCapability"),
        ["Resolvers_Scan_Outcome_"] = ["Online", "Timeout", "Offline"],
        ["RoutingMatch_"] = EnumMembers("RoutingMatchKind"),
        ["Trust_"] = EnumMembers("ProcessTrustLevel"),
    };

    [Fact]
    public void Every_key_the_app_uses_has_english_and_vietnamese_text()
    {
        var used = UsedKeys();
        Assert.Contains("Nav_Dashboard", used);

        foreach (var language in new[] { "en", "vi" })
        {
            var strings = LoadStrings(language);
            var missing = used.Where(k => !strings.ContainsKey(k) || string.IsNullOrWhiteSpace(strings[k])).Order(StringComparer.Ordinal);
            Assert.True(!missing.Any(), $"{language}.json lacks: {string.Join(", ", missing)}");
        }
    }

    [Fact]
    public void Both_languages_have_the_same_keys_and_placeholders()
    {
        var en = LoadStrings("en");
        var vi = LoadStrings("vi");
        Assert.Equal(en.Keys.Order(StringComparer.Ordinal), vi.Keys.Order(StringComparer.Ordinal));
        // Format passes the same arguments whatever the language, so a placeholder only one side
        // has would throw or drop a value.
        foreach (var (key, text) in en)
        {
            Assert.True(Placeholders(text).SetEquals(Placeholders(vi[key])), $"{key}: placeholders differ between en and vi");
        }
    }

    private static HashSet<string> UsedKeys()
    {
        var used = new HashSet<string>(StringComparer.Ordinal);
        var literal = new Regex("\"([A-Z][a-z][A-Za-z0-9]*_[A-Za-z0-9_]*)\"");
        // ResolverValidator's error keys are shown by the Resolvers page.
        var sources = Directory.EnumerateFiles(AppSrc, "*.cs", SearchOption.AllDirectories)
            .Append(Path.Combine(Root, "001_GarleDexCore", "src", "Models", "ResolverValidator.cs"));
        foreach (var file in sources)
        {
            foreach (var line in File.ReadLines(file).Where(l => !l.TrimStart().StartsWith("//", StringComparison.Ordinal)))
            {
                foreach (Match m in literal.Matches(line))
                {
                    var key = m.Groups[1].Value;
                    if (!key.EndsWith('_'))
                    {
                        used.Add(key);
                    }
                }
            }

            // A prefix the code builds keys from must be known here, or its keys go unchecked.
            foreach (Match m in Regex.Matches(File.ReadAllText(file), "\\$?\"([A-Z][a-z][A-Za-z0-9]*_[A-Za-z0-9_]*_)(?:\"|\\{)"))
            {
                Assert.True(PrefixValues.ContainsKey(m.Groups[1].Value), $"{Path.GetFileName(file)} builds keys from unknown prefix {m.Groups[1].Value}");
            }
        }

        foreach (var (prefix, values) in PrefixValues)
        {
            used.UnionWith(values.Select(v => prefix + v));
        }

        // XAML takes text as {loc:Loc Key} or as a binding to LocalizationManager's indexer, [Key].
        var markup = new Regex(@"\{\s*\w+:Loc(?:Extension)?\s+(?:Key\s*=\s*)?([A-Za-z0-9_]+)\s*\}|\[([A-Z][a-z][A-Za-z0-9]*_[A-Za-z0-9_]*)\]");
        foreach (var file in Directory.EnumerateFiles(AppSrc, "*.xaml", SearchOption.AllDirectories))
        {
            used.UnionWith(markup.Matches(File.ReadAllText(file)).Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value));
        }

        return used;
    }

    private static string[] EnumMembers(string name)
    {
        var pattern = new Regex(@"enum\s+" + name + @"\b[^{]*\{([^}]*)\}");
        var body = Directory.EnumerateFiles(Path.Combine(Root, "001_GarleDexCore", "src"), "*.cs", SearchOption.AllDirectories)
            .Select(f => pattern.Match(File.ReadAllText(f)))
            .First(m => m.Success).Groups[1].Value;
        body = Regex.Replace(body, @"//.*|/\*[\s\S]*?\*/|\[[^\]]*\]", string.Empty);
        return body.Split(',').Select(p => p.Split('=')[0].Trim()).Where(p => p.Length > 0).ToArray();
    }

    private static Dictionary<string, string> LoadStrings(string language) =>
        JsonSerializer.Deserialize<Dictionary<string, string>>(
            File.ReadAllText(Path.Combine(AppSrc, "Localization", "Strings", language + ".json")))!;

    private static HashSet<string> Placeholders(string text) =>
        Regex.Matches(text, @"\{(\d+)").Select(m => m.Groups[1].Value).ToHashSet();

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "GarleDex.sln")))
        {
            dir = dir.Parent;
        }

        return dir?.FullName ?? throw new DirectoryNotFoundException("GarleDex.sln not found above the test output.");
    }
}
