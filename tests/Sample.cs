using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DynamoBIMCookbook;
using Orient.Client;
using Xunit;

// The database folder is a process-wide setting, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DynamoBIMCookbook.Tests
{
    /// <summary>
    /// A copy of the sample cookbook database in a temporary folder, and the steps a graph takes on it.
    /// </summary>
    internal static class Sample
    {
        internal const string BookName = "SELLEVEL Cookbook";

        /// <summary>
        /// Copies the sample into a new temporary folder, points the database setting at it and opens
        /// the book.
        /// </summary>
        internal static Book Open(out string Folder)
        {
            Folder = Path.Combine(Path.GetTempPath(), "cookbook-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "BIM_Cookbook.json"), Path.Combine(Folder, "BIM_Cookbook.json"));
            Environment.SetEnvironmentVariable(ODatabase.FolderSetting, Folder);
            return Book.ByName(BookName, "localhost", 2424, "root", "", "RVT");
        }

        internal static Book Open() => Open(out _);

        internal static List<ODocument> Records(Book Book, string Class) => Book.Database.Select().From(Class).ToList();

        internal static List<ODocument> EdgesFrom(Book Book, string EdgeClass, ORID From) =>
            Book.Database.Select().From(EdgeClass).Where("out").Equals(From).ToList();

        /// <summary>
        /// Logs a model with one object a row against the recipe of that matching value; each row
        /// holds Length, Height and Level, keyed as RevitParameter.SharedIdByRecipe gives them.
        /// </summary>
        internal static ProcessedModel LogModel(Book Book, string MatchingValue, params (string Length, string Height, string Level)[] Objects)
        {
            var model = ProcessedModel.ByRevitModel(Book, Guid.NewGuid().ToString(), "Office.rvt");
            var recipe = Recipe.ByCode(Book, MatchingValue);
            var parameters = RevitParameter.SharedIdByRecipe(recipe);
            string Key(string NameInDb) => parameters.Values.First(p => p.NameInDb == NameInDb).SharedGuid;
            int id = 1000;
            foreach (var (length, height, level) in Objects)
            {
                var pObject = ProcessedObject.ByRevitModel(model, new List<Recipe> { recipe }, "Design", Guid.NewGuid().ToString(), DateTime.Now, "tester", (++id).ToString());
                ProcessedParameter.ByRevitParametersAndValues(pObject, parameters, new Dictionary<string, string>
                {
                    [Key("RecipeParam")] = MatchingValue, [Key("Length")] = length, [Key("Height")] = height, [Key("Level")] = level
                });
            }
            return model;
        }

        /// <summary>
        /// Logs one object against the recipes, with every parameter of the first recipe set to "2".
        /// </summary>
        internal static void LogObject(ProcessedModel Model, string ObjectId, params Recipe[] Recipes)
        {
            var parameters = RevitParameter.SharedIdByRecipe(Recipes[0]);
            var pObject = ProcessedObject.ByRevitModel(Model, Recipes.ToList(), "Design", "v1", DateTime.Now, "tester", ObjectId);
            ProcessedParameter.ByRevitParametersAndValues(pObject, parameters, parameters.Keys.ToDictionary(k => k, k => "2"));
        }

        /// <summary>
        /// The stored processed ingredients' values by estimate code, in the order stored.
        /// </summary>
        internal static Dictionary<string, List<string>> StoredValues(Book Book) =>
            Records(Book, "ProcessedIngredients").GroupBy(r => r["EstimateCode"].ToString())
                .ToDictionary(g => g.Key, g => g.Select(r => r["Value"]?.ToString()).ToList());
    }
}
