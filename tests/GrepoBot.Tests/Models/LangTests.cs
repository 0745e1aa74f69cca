/*
 * Checks that the Czech resources are complete against the invariant (English) set: every key
 * exists and uses the same placeholders. Then it sets Resources.Culture to cs-CZ and reads one
 * text, restoring the previous culture even if the assertion fails.
 */
using System.Collections;
using System.Globalization;
using System.Resources;
using System.Text.RegularExpressions;
using GrepoBot.Lang;
using Xunit;

namespace GrepoBot.Tests.Models;

/// <summary>
/// Runs apart from the parallel tests: it switches Resources.Culture, which every text reads.
/// </summary>
[CollectionDefinition(nameof(LangTests), DisableParallelization = true)]
[Collection(nameof(LangTests))]
public class LangTests
{
    private static readonly CultureInfo Czech = new("cs-CZ");

    /// <summary>
    /// tryParents is false, so only entries defined for that culture are read. A missing Czech key
    /// is not hidden by the English fallback.
    /// </summary>
    private static Dictionary<string, string> Texts(CultureInfo culture) =>
        Resources.ResourceManager.GetResourceSet(culture, true, false)!.Cast<DictionaryEntry>()
            .ToDictionary(entry => (string)entry.Key, entry => (string)entry.Value!);

    /// <summary>
    /// Collects {n} and {n:format} tokens in sorted order. A translation may move placeholders, but
    /// their count and formats must match.
    /// </summary>
    private static string Placeholders(string text) =>
        string.Join(" ", Regex.Matches(text, @"\{\d+(:[^}]*)?\}").Select(match => match.Value).Order());

    [Fact]
    public void Czech_has_every_key_with_the_same_placeholders_and_is_used_under_cs_CZ()
    {
        Dictionary<string, string> english = Texts(CultureInfo.InvariantCulture), czech = Texts(Czech);

        // An empty list passes; a failure lists each key that is missing or differs.
        Assert.Equal<string>([], english.Keys.Where(key => !czech.TryGetValue(key, out string? text) || Placeholders(text) != Placeholders(english[key])));

        CultureInfo? previous = Resources.Culture;
        try
        {
            Resources.Culture = Czech;
            Assert.Equal("Senát", Resources.Building_Main);
        }
        finally
        {
            // Restores the culture so later tests read the texts they expect.
            Resources.Culture = previous;
        }
    }
}
