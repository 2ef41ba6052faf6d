/*
 * Reads budgets.json from the test output folder the way the app reads its limits, deserialises
 * the "limits" object into ResourceLimits, runs Validate, and requires exactly one JSON member per
 * public ResourceLimits property.
 */
using System.Text.Json;
using Buffer.Core;

namespace Buffer.Tests;

public sealed class BudgetsTests
{
    [Fact]
    public void BundledBudgets_NameEveryLimitAndPassValidation()
    {
        // Read as AppHost.ReadLimits reads it: exact member names, every required one present.
        using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "budgets.json")));
        var limits = document.RootElement.GetProperty("limits").Deserialize<ResourceLimits>()!;

        limits.Validate();
        Assert.Equal(typeof(ResourceLimits).GetProperties().Length, document.RootElement.GetProperty("limits").EnumerateObject().Count());
    }
}
