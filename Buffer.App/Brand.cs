/*
 * Defines the product name as one compile-time string constant that other code can reference.
 */
using System.Text.Json;
using Buffer.Core;
using Buffer.Search;
using Buffer.Storage;
using Buffer.Transfer;
using Buffer.App.Services;
namespace Buffer.App;
internal static class Brand
{
    /// <summary>
    /// Название продукта.
    /// </summary>
    public const string Name = "Bufix.Pro";
}
