/*
 * Reads every public static string property of Resources by reflection and fails, naming the
 * property, when any of them yields null or an empty string.
 */
using System.Reflection;
using OblaRo.Properties;

namespace OblaRo.Tests.Core;

public class ResourcesTests
{
    [Fact]
    public void EveryStringTheCoreReadsIsFoundAtRunTime()
    {
        var strings = typeof(Resources).GetProperties(BindingFlags.Public | BindingFlags.Static)
            .Where(p => p.PropertyType == typeof(string))
            .ToArray();

        Assert.NotEmpty(strings);
        Assert.All(strings, p => Assert.False(string.IsNullOrEmpty((string?)p.GetValue(null)), p.Name));
    }
}
